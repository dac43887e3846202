#!/bin/bash
# Starts DalmeVia on Linux: the Windows names the code calls (ssh.exe, 7z.exe, cmd.exe, …) resolve
# through stubs/bin, and Tools/rclone/rclone.exe is Debian's rclone. `./run.sh test` builds and runs
# the tests in the same setting.
set -e
cd "$(dirname "$0")"
mkdir -p Tools/rclone
ln -sf "$(command -v rclone)" Tools/rclone/rclone.exe
export PATH="$PWD/stubs/bin:$PATH"
[ "${1:-}" = test ] && exec dotnet test DalmeVia.sln
exec dotnet run --project 001_DalmeVia/src/DalmeVia.csproj -- "$@"
