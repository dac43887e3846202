# Dot-sourced by every script of Engine\Scripts. The program hands its root and the chosen data
# folder over in ABK_ROOT and ABK_DATA; this file is also the marker Paths.Root looks for.
$ProgramRoot = if ($env:ABK_ROOT) { $env:ABK_ROOT } else { Split-Path -Parent $PSScriptRoot }
$DataRoot = if ($env:ABK_DATA) { $env:ABK_DATA } else { '' }

# A path inside the data folder.
function Join-Data([string] $Relative) { Join-Path $DataRoot $Relative }
