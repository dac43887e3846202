# ROUTER PASS: the admin password from ABK_ROUTER_PASSWORD goes into the data folder's
# Tunnel/Routers/<router>.secret; with -Shared yes (or that answer remembered in
# Tunnel/Routers/shared.txt) into every router's file. -Describe lists the routers of targets.json
# that have an address.
param([switch] $Describe, [string] $Router = '', [ValidateSet('', 'yes', 'no')] [string] $Shared = '')
. "$PSScriptRoot/../DataRoot.ps1"
$ErrorActionPreference = 'Stop'
$store = Join-Path $DataRoot Tunnel Routers
$answer = Join-Path $store shared.txt
$file = Join-Path $DataRoot Tunnel RemoteDesktop config targets.json
$targets = if (Test-Path $file) { Get-Content -Raw $file | ConvertFrom-Json } else { [pscustomobject]@{} }
$routers = @(foreach ($t in $targets.PSObject.Properties) {
    $address = @($t.Value.lan, $t.Value.host | Where-Object { $_ })[0]
    if ($t.Name -like 'router-*' -and $address) {
        [ordered]@{ key = $t.Name; label = $(if ($t.Value.desc) { $t.Value.desc } else { $t.Name.ToUpperInvariant() })
            address = $address; saved = Test-Path (Join-Path $store "$($t.Name).secret") }
    }
})
$remembered = if (Test-Path $answer) { (Get-Content -Raw $answer).Trim() } else { '' }
if ($Describe) {
    [ordered]@{ routers = $routers; shared = $(if ($remembered) { $remembered -eq 'yes' } else { $null }) } | ConvertTo-Json -Compress -Depth 4
    exit 0
}

if (-not $env:ABK_ROUTER_PASSWORD) { Write-Output '[роутер] пароль пуст - ничего не записано'; exit 1 }
if ($Router -notin $routers.key) { Write-Output "[роутер] нет такого роутера с адресом: $Router"; exit 1 }
New-Item -ItemType Directory -Force $store | Out-Null
if ($Shared) { Set-Content -LiteralPath $answer -Value $Shared; $remembered = $Shared }
$keys = if ($remembered -eq 'yes') { $routers.key } else { @($Router) }
foreach ($key in $keys) { Set-Content -LiteralPath (Join-Path $store "$key.secret") -Value $env:ABK_ROUTER_PASSWORD -NoNewline }
Write-Output "[роутер] пароль сохранён: $($keys -join ', ')"
