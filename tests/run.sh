#!/usr/bin/env bash
# Builds the solution and runs the tests under Mono: HOME and MONO_REGISTRY_PATH point at a scratch
# folder (so the machine's registry is never touched), the reg.exe stand-in is on PATH and Xvfb
# gives the main window a display. Ends with a plain "N passed, N failed" line.
set -uo pipefail
cd "$(dirname "$0")/.."
dotnet build ForgeRegistryCleanerPRO.sln -nologo -v q || exit 1
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
scratch=$(mktemp -d)
trap 'rm -rf "$scratch"' EXIT
export HOME="$scratch" MONO_REGISTRY_PATH="$scratch/machine" PATH="$PWD/stubs/reg/bin/Debug/net48:$PATH"
unset XDG_DATA_HOME XDG_CONFIG_HOME
xvfb-run -a mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    tests/bin/Debug/net48/ForgeRegistryCleanerPRO.Tests.dll -noappdomain -parallel none | tee "$scratch/out.txt"
rc=$?
read -r total errors failed skipped < <(grep -o 'Total: [0-9]*, Errors: [0-9]*, Failed: [0-9]*, Skipped: [0-9]*' "$scratch/out.txt" | tail -n 1 | tr -dc '0-9 ' | xargs)
echo "$((${total:-0} - ${errors:-0} - ${failed:-0} - ${skipped:-0})) passed, $((${errors:-0} + ${failed:-0})) failed"
[ "${total:-0}" -gt 0 ] || rc=1
exit $rc
