# RCLONE.CONF: writes the data folder's config/rclone/rclone.conf from config/rclone.sample.conf and
# targets.json (the sample's head says what each {{value}} is). -Describe answers what the window
# shows before the build.
param([switch] $Describe, [string] $ClientName = '', [string] $Account = '', [string] $Profile = '')
. "$PSScriptRoot/../DataRoot.ps1"
$ErrorActionPreference = 'Stop'
$sample = Join-Path $ProgramRoot config rclone.sample.conf
$targetsFile = Join-Path $DataRoot Tunnel RemoteDesktop config targets.json
$conf = Join-Path $DataRoot config rclone rclone.conf
$knownHosts = Join-Path $DataRoot Tunnel SSH known_hosts
$targets = if (Test-Path $targetsFile) { Get-Content -Raw $targetsFile | ConvertFrom-Json } else { $null }
$machineKey = if ($ClientName) { "${ClientName}_ed25519" } else { '' }

# The sections of a config: name -> its lines.
function Read-Sections([string] $Path) {
    $all = [ordered]@{}; $name = $null
    if (Test-Path $Path) {
        foreach ($line in Get-Content $Path) {
            if ($line -match '^\s*\[(.+)\]\s*$') { $name = $Matches[1]; $all[$name] = [Collections.Generic.List[string]]::new() }
            if ($null -ne $name) { $all[$name].Add($line) }
        }
    }
    $all
}
$old = Read-Sections $conf
$r2 = "$($old['r2'])"
if (-not $Account -and $r2 -match 'endpoint\s*=\s*(\S+)') { $Account = $Matches[1] -replace '^https://([^.]+)\.r2\.cloudflarestorage\.com/?$', '$1' }
if (-not $Profile) { $Profile = if ($r2 -match 'profile\s*=\s*(\S+)') { $Matches[1] } else { 'r2' } }

# One value of a machine: its address, port, user, key file or a field of targets.json.
function Get-Value([string] $Machine, [string] $Field) {
    $t = $targets.$Machine
    if (-not $t) { return '' }
    switch ($Field) {
        'host' { return @(if ($Machine -eq 'second') { $t.host, $t.lan } else { $t.lan, $t.host }) | Where-Object { $_ } | Select-Object -First 1 }
        'port' { return $(if ($t.sshPort -as [int]) { $t.sshPort } else { 22 }) }
        'user' { return $(if ($t.user) { $t.user } else { [Environment]::UserName }) }
        'keyFile' {
            $own = if ($t.key) { Join-Path $DataRoot Tunnel SSH servers $t.key }
            if ($own -and (Test-Path $own)) { return $own }
            return $(if ($machineKey) { Join-Path ([Environment]::GetFolderPath('UserProfile')) .ssh $machineKey } else { '' })
        }
    }
    "$($t.$Field)"
}

if ($Describe) {
    $serverKey = Get-Value server keyFile
    [ordered]@{
        template = Test-Path $sample; targets = $null -ne $targets
        base = "$(Get-Value base host)"; laptop = "$(Get-Value laptop host)"; server = "$(Get-Value server host)"
        machineKey = $machineKey; serverKey = $(if ($serverKey) { Split-Path -Leaf $serverKey } else { '' })
        account = $Account; profile = $Profile
    } | ConvertTo-Json -Compress
    exit 0
}

if (-not (Test-Path $sample)) { Write-Output "[rclone] нет заготовки $sample"; exit 1 }
if (-not $targets) { Write-Output "[rclone] нет файла $targetsFile - впишите адреса кнопкой АДРЕСА"; exit 1 }
if (-not $machineKey) { Write-Output '[rclone] у машины нет имени - заведите ключ кнопкой SSH-KEYGEN'; exit 1 }
$values = @{
    knownHosts = $knownHosts; profile = $Profile; credentials = Join-Path $DataRoot config rclone r2.credentials
    endpoint = $(if ($Account -match '://') { $Account } elseif ($Account) { "https://$Account.r2.cloudflarestorage.com" } else { '' })
}
$made = @(); $left = @()
$text = @("# Built by Engine/Scripts/Build-Transport.ps1 from config/rclone.sample.conf: RCLONE.CONF writes it again.", '')
$sections = Read-Sections $sample
foreach ($name in $sections.Keys) {
    # An empty value leaves a NUL behind, and the section is left out.
    $lines = $sections[$name] -replace '\{\{(\w+)(?:\.(\w+))?\}\}', {
        $value = if ($_.Groups[2].Success) { Get-Value $_.Groups[1].Value $_.Groups[2].Value } else { $values[$_.Groups[1].Value] }
        if ("$value") { "$value" } else { "`0" }
    }
    if ("$lines".Contains("`0")) { $left += $name; continue }
    $made += $name
    $text += $lines
}
foreach ($name in $old.Keys) { if (-not $sections.Contains($name)) { $text += ''; $text += $old[$name] | Where-Object { $_.Trim() } } }
New-Item -ItemType Directory -Force (Split-Path $conf) | Out-Null
Set-Content -LiteralPath $conf -Value $text
Write-Output "[rclone] записан $conf"
Write-Output "[rclone] дороги: $($made -join ', ')"
if ($left) { Write-Output "[rclone] без адреса, имени или ключа не заведены: $($left -join ', ')" }
if (-not (Test-Path $knownHosts)) { Write-Output '[rclone] ключей хостов ещё нет - нажмите SSH-KEYSCAN' }
