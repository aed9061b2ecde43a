#!/usr/bin/env bash
# Starts the program on this sample: builds it and the packing tool stand-in, lays out a scratch
# working folder (the X: drive holding the pack mpSample and the packing tool, project.xml and an
# empty stand-in depot) and runs the program there with -nopause and the arguments given.
set -e
repo=$(cd "$(dirname "$0")/../.." && pwd)
dotnet build "$repo/src" -nologo -v q
dotnet build "$repo/stubs/ragebuilder" -nologo -v q
work=$(mktemp -d)
mkdir -p "$work/depot" "$work/X:/gta5/Logs/ragebuilder" "$work/X:/tools/bin" "$work/X:/gta5_dlc/mpPacks" "$work/X:/gta5_dlc/spPacks" "$work/X:/gta5_dlc/patchPacks"
cp "$repo/stubs/sample/project.xml" "$work/"
cp -r "$repo/stubs/sample/mpSample" "$work/X:/gta5_dlc/mpPacks/"
cp "$repo/stubs/ragebuilder/bin/Debug/net48/ragebuilder.exe" "$work/X:/tools/bin/"
echo "Working folder: $work"
cd "$work"
RS_TOOLSROOT="$work" P4PORT="$work/depot" P4USER=sample P4CLIENT=sample \
  mono "$repo/src/bin/Debug/net48/DLCCompilerCLI.exe" -nopause "$@"
