// The main window, built as Program starts it (under Xvfb in the run script).
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace ForgeRegistryCleanerPRO.Tests
{
    public class MainFormTests
    {
        private static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
        }

        [Fact]
        public void MainForm_BuildsTabsCategoriesModesAndBackupList()
        {
            string backup = Path.Combine(RegistryCleanerEngine.GetBackupDirectory(), "Vorhanden_" + Guid.NewGuid().ToString("N") + ".reg");
            File.WriteAllText(backup, "x");
            try
            {
                using (var form = new MainForm())
                {
                    Assert.Equal(3, Field<TabControl>(form, "_tabs").TabPages.Count);
                    Assert.Equal(9, Field<IDictionary>(form, "_categoryChecks").Count);
                    ComboBox modes = Field<ComboBox>(form, "_cmbCleanMode");
                    Assert.Equal(5, modes.Items.Count);
                    Assert.Equal(RegistryCleanModeHelper.GetDisplayName(RegistryCleanMode.Forensic3Pass), modes.SelectedItem);
                    Assert.Contains(Field<ListView>(form, "_lvBackups").Items.Cast<ListViewItem>(), i => i.Text == Path.GetFileName(backup));
                }
            }
            finally
            {
                File.Delete(backup);
            }
        }
    }
}
