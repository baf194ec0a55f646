/*
 * STAND-IN for Windows' reg.exe, so that the backup and restore of RegistryCleanerEngine work
 * where no reg.exe exists (Mono on Linux, whose registry lives in files). Only the two forms that
 * the engine sends are served:
 *   reg export "HKLM\path" "file" /y [/reg:32|/reg:64]   writes the key tree as a UTF-16 .reg file
 *   reg import "file"                                     writes every key and value of it back
 * Exit code 0 on success, 1 otherwise. The /reg views are accepted and ignored, since Mono has only
 * one view.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Microsoft.Win32;

namespace RegStub
{
    internal static class Program
    {
        private const string Header = "Windows Registry Editor Version 5.00";

        private static int Main(string[] args)
        {
            try
            {
                if (args.Length >= 3 && args[0].Equals("export", StringComparison.OrdinalIgnoreCase)) return Export(args[1], args[2]);
                if (args.Length >= 2 && args[0].Equals("import", StringComparison.OrdinalIgnoreCase)) return Import(args[1]);
                Console.Error.WriteLine("FEHLER: Ungültige Syntax. Unterstützt: export SCHLÜSSEL DATEI /y, import DATEI");
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("FEHLER: " + ex.Message);
            }
            return 1;
        }

        /// <summary>
        /// Splits "HKLM\path" or "HKEY_CURRENT_USER\path" into the open root key, its long name and
        /// the subkey path; null for any other root.
        /// </summary>
        private static RegistryKey Root(string fullPath, out string rootName, out string subPath)
        {
            int slash = fullPath.IndexOf('\\');
            string root = (slash < 0 ? fullPath : fullPath.Substring(0, slash)).ToUpperInvariant();
            subPath = slash < 0 ? "" : fullPath.Substring(slash + 1);
            rootName = root == "HKLM" || root == "HKEY_LOCAL_MACHINE" ? "HKEY_LOCAL_MACHINE"
                : root == "HKCU" || root == "HKEY_CURRENT_USER" ? "HKEY_CURRENT_USER" : null;
            if (rootName == null) return null;
            return rootName == "HKEY_LOCAL_MACHINE" ? Registry.LocalMachine : Registry.CurrentUser;
        }

        private static int Export(string keyPath, string file)
        {
            string rootName, subPath;
            RegistryKey root = Root(keyPath, out rootName, out subPath);
            using (RegistryKey key = root == null ? null : root.OpenSubKey(subPath, false))
            {
                if (key == null)
                {
                    Console.Error.WriteLine("FEHLER: Der angegebene Registrierungsschlüssel bzw. Wert wurde nicht gefunden.");
                    return 1;
                }
                var sb = new StringBuilder();
                sb.Append(Header).Append("\r\n\r\n");
                WriteKey(sb, key, rootName + "\\" + subPath);
                File.WriteAllText(file, sb.ToString(), Encoding.Unicode);
            }
            return 0;
        }

        /// <summary>
        /// One section a key: its values, then its subkeys depth first.
        /// </summary>
        private static void WriteKey(StringBuilder sb, RegistryKey key, string name)
        {
            sb.Append('[').Append(name).Append("]\r\n");
            foreach (string valueName in key.GetValueNames())
            {
                sb.Append(string.IsNullOrEmpty(valueName) ? "@" : Quote(valueName)).Append('=');
                object v = key.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                switch (key.GetValueKind(valueName))
                {
                    case RegistryValueKind.String: sb.Append(Quote((string)v)); break;
                    case RegistryValueKind.DWord: sb.Append("dword:").Append(((int)v).ToString("x8")); break;
                    case RegistryValueKind.QWord: sb.Append(Hex("hex(b):", BitConverter.GetBytes((long)v))); break;
                    case RegistryValueKind.ExpandString: sb.Append(Hex("hex(2):", Encoding.Unicode.GetBytes((string)v + "\0"))); break;
                    case RegistryValueKind.MultiString: sb.Append(Hex("hex(7):", Encoding.Unicode.GetBytes(string.Join("\0", (string[])v) + "\0\0"))); break;
                    default: sb.Append(Hex("hex:", v as byte[] ?? new byte[0])); break;
                }
                sb.Append("\r\n");
            }
            sb.Append("\r\n");
            foreach (string sub in key.GetSubKeyNames())
            {
                using (RegistryKey child = key.OpenSubKey(sub, false))
                {
                    if (child != null) WriteKey(sb, child, name + "\\" + sub);
                }
            }
        }

        private static string Quote(string s)
        {
            return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        private static string Hex(string prefix, byte[] data)
        {
            var parts = new string[data.Length];
            for (int i = 0; i < data.Length; i++) parts[i] = data[i].ToString("x2");
            return prefix + string.Join(",", parts);
        }

        private static int Import(string file)
        {
            if (!File.Exists(file))
            {
                Console.Error.WriteLine("FEHLER: Datei nicht gefunden: " + file);
                return 1;
            }
            // Lines ending in a backslash go on in the next line, as in reg.exe's wrapped hex data.
            var lines = new List<string>();
            string pending = "";
            foreach (string raw in File.ReadAllLines(file))
            {
                string line = pending + raw.Trim();
                if (line.EndsWith("\\") && !line.StartsWith("[")) { pending = line.Substring(0, line.Length - 1); continue; }
                pending = "";
                lines.Add(line);
            }
            if (lines.Count == 0 || lines[0] != Header)
            {
                Console.Error.WriteLine("FEHLER: Keine gültige Registrierungsdatei: " + file);
                return 1;
            }

            RegistryKey current = null;
            try
            {
                foreach (string line in lines)
                {
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        if (current != null) current.Close();
                        string rootName, subPath;
                        RegistryKey root = Root(line.Substring(1, line.Length - 2), out rootName, out subPath);
                        if (root == null) throw new InvalidDataException("Unbekannter Stammschlüssel: " + line);
                        current = root.CreateSubKey(subPath);
                    }
                    else if (current != null && (line.StartsWith("@=") || line.StartsWith("\"")))
                    {
                        SetValue(current, line);
                    }
                }
            }
            finally
            {
                if (current != null) current.Close();
            }
            return 0;
        }

        /// <summary>
        /// Parses one value line: @ or a quoted name, then a quoted string, dword:, hex(2):,
        /// hex(7):, hex(b): or hex: data.
        /// </summary>
        private static void SetValue(RegistryKey key, string line)
        {
            int pos = 0;
            string name = line[0] == '@' ? "" : ReadQuoted(line, ref pos);
            // pos stands on the closing quote of the name, or on the @; the = follows it.
            string data = line.Substring(pos + 2);
            if (data.StartsWith("\""))
            {
                int p = 0;
                key.SetValue(name, ReadQuoted(data, ref p), RegistryValueKind.String);
            }
            else if (data.StartsWith("dword:"))
            {
                key.SetValue(name, unchecked((int)uint.Parse(data.Substring(6), NumberStyles.HexNumber)), RegistryValueKind.DWord);
            }
            else if (data.StartsWith("hex(2):"))
            {
                key.SetValue(name, Encoding.Unicode.GetString(Bytes(data.Substring(7))).TrimEnd('\0'), RegistryValueKind.ExpandString);
            }
            else if (data.StartsWith("hex(7):"))
            {
                string all = Encoding.Unicode.GetString(Bytes(data.Substring(7))).TrimEnd('\0');
                key.SetValue(name, all.Length == 0 ? new string[0] : all.Split('\0'), RegistryValueKind.MultiString);
            }
            else if (data.StartsWith("hex(b):"))
            {
                key.SetValue(name, BitConverter.ToInt64(Bytes(data.Substring(7)), 0), RegistryValueKind.QWord);
            }
            else if (data.StartsWith("hex:"))
            {
                key.SetValue(name, Bytes(data.Substring(4)), RegistryValueKind.Binary);
            }
            else
            {
                throw new InvalidDataException("Unbekanntes Werteformat: " + line);
            }
        }

        /// <summary>
        /// Reads a quoted .reg string starting at pos, undoing the \\ and \" escapes, and leaves pos
        /// on the closing quote.
        /// </summary>
        private static string ReadQuoted(string s, ref int pos)
        {
            var sb = new StringBuilder();
            for (pos = 1; pos < s.Length && s[pos] != '"'; pos++)
            {
                if (s[pos] == '\\' && pos + 1 < s.Length) pos++;
                sb.Append(s[pos]);
            }
            if (pos >= s.Length) throw new InvalidDataException("Fehlendes Anführungszeichen: " + s);
            return sb.ToString();
        }

        private static byte[] Bytes(string hexList)
        {
            string[] parts = hexList.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            var bytes = new byte[parts.Length];
            for (int i = 0; i < parts.Length; i++) bytes[i] = byte.Parse(parts[i].Trim(), NumberStyles.HexNumber);
            return bytes;
        }
    }
}
