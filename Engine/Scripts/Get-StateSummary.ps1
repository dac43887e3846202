# СОСТОЯНИЕ: the facts the window writes to the journal, as one JSON line.
param([string] $Root = '')
. (Join-Path $PSScriptRoot '..' 'DataRoot.ps1')
if ($Root) { $DataRoot = $Root }

$conf = Join-Data 'config/rclone/rclone.conf'
$hasConf = Test-Path -LiteralPath $conf
$known = Get-KnownHostsFile

[ordered]@{
    root    = $ProgramRoot
    data    = $DataRoot
    profile = $SshProfile
    # Key pairs of the profile: a private key beside its .pub.
    keys    = @(Get-ChildItem -LiteralPath $SshProfile -Filter '*.pub' -File -ErrorAction Ignore |
        Where-Object { Test-Path -LiteralPath (Join-Path $SshProfile $_.BaseName) } | ForEach-Object BaseName)
    rclone  = if ($hasConf) { $conf } else { '' }
    remotes = @(if ($hasConf) { Select-String -LiteralPath $conf -Pattern '^\s*\[(.+)\]' | ForEach-Object { $_.Matches[0].Groups[1].Value } })
    r2      = [bool](Get-Answer 'Set-R2Credentials.ps1' @{ Describe = $true }).exists
    hosts   = if (Test-Path -LiteralPath $known) { @(Get-Content -LiteralPath $known | Where-Object { $_.Trim() -and -not $_.StartsWith('#') }).Count } else { 0 }
    sshd    = Get-SshdState
} | ConvertTo-Json -Compress
