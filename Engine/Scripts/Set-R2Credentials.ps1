# R2 CREDS: the key pair from ABK_R2_ID / ABK_R2_SECRET goes under its profile into the credentials
# file rclone.conf's r2 remote reads (before RCLONE.CONF: the data folder's config/rclone/r2.credentials,
# profile r2). The values are never printed.
param([switch] $Describe)
. "$PSScriptRoot/../DataRoot.ps1"
$ErrorActionPreference = 'Stop'
$conf = Join-Path $DataRoot config rclone rclone.conf
$path = Join-Path $DataRoot config rclone r2.credentials
$name = 'r2'
$in = $false
foreach ($line in @(if (Test-Path $conf) { Get-Content $conf })) {
    if ($line -match '^\s*\[(.+)\]') { $in = $Matches[1] -eq 'r2' }
    elseif ($in -and $line -match '^\s*profile\s*=\s*(.+?)\s*$') { $name = $Matches[1] }
    elseif ($in -and $line -match '^\s*shared_credentials_file\s*=\s*(.+?)\s*$') { $path = $Matches[1] }
}
if ($Describe) { [ordered]@{ path = $path; profile = $name; exists = Test-Path $path } | ConvertTo-Json -Compress; exit 0 }

if (-not $env:ABK_R2_ID -or -not $env:ABK_R2_SECRET) { Write-Output '[ключи] R2: пусто - ничего не записано'; exit 1 }
# Other profiles of the file stay; this one is written anew.
$keep = @(); $in = $false
foreach ($line in @(if (Test-Path $path) { Get-Content $path })) {
    if ($line -match '^\s*\[(.+)\]') { $in = $Matches[1].Trim() -eq $name }
    if (-not $in) { $keep += $line }
}
New-Item -ItemType Directory -Force (Split-Path $path) | Out-Null
Set-Content -LiteralPath $path -Value ($keep + "[$name]", "aws_access_key_id = $env:ABK_R2_ID", "aws_secret_access_key = $env:ABK_R2_SECRET")
Write-Output "[ключи] R2: пара записана в $path, профиль $name"
