#!/bin/bash
# Starts DalmeVia on Linux: the Windows names the code calls (ssh.exe, 7z.exe, cmd.exe, …) resolve
# through stubs/bin, and Tools/rclone/rclone.exe is Debian's rclone. `./run.sh test` builds and runs
# the tests in the same setting.
set -e
cd "$(dirname "$0")"
mkdir -p Tools/rclone
ln -sf "$(command -v rclone)" Tools/rclone/rclone.exe
export PATH="$PWD/stubs/bin:$PATH"
# Debian's rclone (1.60) cannot load the machine-wide CA bundle this variable names, and then no S3
# remote (R2) answers; rclone finds the system certificates by itself.
unset AWS_CA_BUNDLE
[ "${1:-}" = test ] && exec dotnet test DalmeVia.sln "${@:2}"
exec dotnet run --project Source/DalmeVia/DalmeVia.csproj -- "$@"
