# The SETUP lights: one JSON line with this machine's state, read from the data folder, ~/.ssh,
# rclone.conf and the services. A card is ok, warn (begun, not finished) or idle (not done).
param([string] $Root = '', [string] $ClientName = '', [string] $ArchiveRoot = '')
. (Join-Path $PSScriptRoot '..' 'DataRoot.ps1')
if ($Root) { $DataRoot = $Root }
if (-not $DataRoot) { Write-Error 'no data folder'; exit 2 }

function Light([bool] $Done, [bool] $Begun) { if ($Done) { 'ok' } elseif ($Begun) { 'warn' } else { 'idle' } }

# The machines of targets.json (routers aside) that have an address, with their ssh port.
$machines = @()
$targets = Join-Data 'Tunnel/RemoteDesktop/config/targets.json'
$hasTargets = Test-Path -LiteralPath $targets
if ($hasTargets) {
    try { $all = Get-Content -LiteralPath $targets -Raw | ConvertFrom-Json -AsHashtable } catch { $all = @{} }
    foreach ($key in $all.Keys) {
        $one = $all[$key]
        if ($key -like '_*' -or $key -like 'router-*' -or $one -isnot [System.Collections.IDictionary]) { continue }
        $address = if ($one.lan) { $one.lan } else { $one.host }
        if ($address) { $machines += , @($address, $(if ($one.sshPort) { $one.sshPort } else { 22 })) }
    }
}

# Host keys: how many of those machines the known_hosts of SSH-KEYSCAN knows (ssh-keygen -F also reads hashed lines).
$known = 0
$knownFile = Get-KnownHostsFile
if (Test-Path -LiteralPath $knownFile) {
    foreach ($m in $machines) {
        $name = if ($m[1] -eq 22) { $m[0] } else { "[$($m[0])]:$($m[1])" }
        try { & ssh-keygen -F $name -f $knownFile *> $null; if ($LASTEXITCODE -eq 0) { $known++ } } catch { }
    }
}

# This machine's key in the profile, and its public half in the data folder's store (clients/<name>.pub).
$store = Join-Data 'Tunnel/SSH'
$key = if ($ClientName) { Join-Path $SshProfile "${ClientName}_ed25519" } else { '' }
$hasKey = [bool]$key -and (Test-Path -LiteralPath $key)
$stored = [bool]$ClientName -and [bool](Get-ChildItem -LiteralPath $store -Recurse -File -Filter "$ClientName.pub" -ErrorAction Ignore)

# rclone.conf: a remote for one of the machines makes it built.
$conf = Join-Data 'config/rclone/rclone.conf'
$remotes = @(if (Test-Path -LiteralPath $conf) {
    Select-String -LiteralPath $conf -Pattern '^\s*\[(.+)\]' | ForEach-Object { $_.Matches[0].Groups[1].Value } })
$machineRemotes = @($remotes | Where-Object { $_ -in 'base', 'laptop', 'work', 'home', 'dad', 'server', 'second' })

# The step scripts say themselves what they keep: R2 keys, router passwords.
$r2 = Get-Answer 'Set-R2Credentials.ps1' @{ Describe = $true }
$routers = @((Get-Answer 'Set-RouterSecret.ps1' @{ Describe = $true }).routers | Where-Object { $_ })
$saved = @($routers | Where-Object { $_.saved }).Count

# A tunnel client: its version where Windows installs it, else its path on PATH.
function Client([string] $Folder, [string] $Exe) {
    $path = if ($env:ProgramFiles) { Join-Path $env:ProgramFiles $Folder $Exe } else { '' }
    if ($path -and (Test-Path -LiteralPath $path)) {
        $version = (Get-Item -LiteralPath $path).VersionInfo.ProductVersion
        return $(if ($version) { $version } else { $path })
    }
    $found = Get-Command $Exe -ErrorAction Ignore | Select-Object -First 1
    if ($found) { $found.Source } else { '' }
}

# The WireGuard tunnel to BASE is the service WireGuardTunnel$base.
$tunnel = Get-ServiceState 'WireGuardTunnel$base'

[ordered]@{
    client    = $ClientName
    sshd      = Get-SshdState
    wireguard = Client 'WireGuard' 'wireguard.exe'
    awg       = Client 'AmneziaWG' 'amneziawg.exe'
    vpn       = [ordered]@{
        installed = $tunnel -ne 'none'
        conf      = Test-Path -LiteralPath (Join-Data 'Tunnel/WireGuard/base.conf')
        name      = if ($tunnel -ne 'none') { 'WireGuardTunnel$base' } else { '' }
        power     = switch ($tunnel) { 'none' { 'none' } 'running' { 'on' } default { 'off' } }
    }
    targets   = Light ($machines.Count -gt 0) $hasTargets
    newKey    = Light $hasKey ([bool]$ClientName)
    keys      = Light $stored $hasKey
    store     = Light ([bool](Get-ChildItem -LiteralPath $store -Recurse -File -ErrorAction Ignore | Select-Object -First 1)) $false
    hosts     = Light ($known -gt 0 -and $known -eq $machines.Count) ($known -gt 0)
    transport = Light ($machineRemotes.Count -gt 0) ($remotes.Count -gt 0)
    r2        = Light ([bool]$r2.exists) $false
    router    = Light ($routers.Count -gt 0 -and $saved -eq $routers.Count) ($saved -gt 0)
    archive   = Light ([bool]$ArchiveRoot -and (Test-Path -LiteralPath $ArchiveRoot)) ([bool]$ArchiveRoot)
} | ConvertTo-Json -Compress
