# SSH-KEYSCAN: the host keys of every machine of targets.json with an address go into the known_hosts
# file rclone.conf names (before RCLONE.CONF: the data folder's Tunnel/SSH/known_hosts, where it will
# point). Hosts already there are skipped unless -Force scans them again. Routers are not ssh roads.
param([switch] $Force, [switch] $NoPause)
. "$PSScriptRoot/../DataRoot.ps1"
$ErrorActionPreference = 'Stop'
$targetsFile = Join-Path $DataRoot Tunnel RemoteDesktop config targets.json
$file = Get-KnownHostsFile
if (-not (Test-Path $targetsFile)) { Write-Output "[ключи] нет файла $targetsFile - впишите адреса кнопкой АДРЕСА"; exit 1 }
$targets = Get-Content -Raw $targetsFile | ConvertFrom-Json
$lines = [Collections.Generic.List[string]]@(if (Test-Path $file) { Get-Content $file })
$failed = 0

foreach ($t in $targets.PSObject.Properties) {
    if ($t.Name -like '_*' -or $t.Name -like 'router-*' -or $t.Value -isnot [Management.Automation.PSCustomObject]) { continue }
    $port = if ($t.Value.sshPort -as [int]) { [int]$t.Value.sshPort } else { 22 }
    foreach ($address in @($t.Value.lan, $t.Value.host | Where-Object { $_ } | Select-Object -Unique)) {
        # known_hosts names a host on another port as [host]:port.
        $name = if ($port -eq 22) { $address } else { "[$address]:$port" }
        $mine = { ($_ -split '\s')[0] -split ',' -contains $name }
        if (@($lines | Where-Object $mine).Count -gt 0) {
            if (-not $Force) { Write-Output "[ключи] $($t.Name) ($name): уже известен"; continue }
            $lines = [Collections.Generic.List[string]]@($lines | Where-Object { -not (& $mine) })
        }
        $keys = @(& ssh-keyscan -T 5 -p $port $address 2>$null | Where-Object { $_ -and -not $_.StartsWith('#') })
        if ($keys.Count -eq 0) { Write-Output "[ключи] $($t.Name) ($name): не ответил"; $failed++; continue }
        $lines.AddRange([string[]]$keys)
        Write-Output "[ключи] $($t.Name) ($name): ключей $($keys.Count)"
    }
}
New-Item -ItemType Directory -Force (Split-Path $file) | Out-Null
Set-Content -LiteralPath $file -Value $lines
Write-Output "[ключи] записан $file"
# Nothing known at all is a failure; a machine that is off now is only said.
if ($lines.Count -eq 0) { exit 1 }
