# Power of the WireGuard tunnel to BASE (service WireGuardTunnel$base, config
# Tunnel\WireGuard\base.conf in the data folder): a run starts the stopped service and stops the
# running one. It does not start where a network the tunnel leads to overlaps a network this
# machine stands in, unless -Force.
param([switch] $Force)
. "$PSScriptRoot/../DataRoot.ps1"
$Service = 'WireGuardTunnel$base'
$Conf = Join-Data 'Tunnel/WireGuard/base.conf'

function Get-Power {
    switch (Get-ServiceState $Service) { 'none' { 'none' } 'running' { 'on' } default { 'off' } }
}

function ConvertTo-Number([string] $Address) {
    $bytes = [Net.IPAddress]::Parse($Address).GetAddressBytes()
    [long]$bytes[0] * 16777216 + $bytes[1] * 65536 + $bytes[2] * 256 + $bytes[3]
}

# Two IPv4 networks (a.b.c.d/n) share addresses; a default route (/0) leads everywhere and overlaps none.
function Test-Overlap([string] $Tunnel, [string] $Local) {
    $tunnelAddress, $tunnelBits = $Tunnel.Split('/')
    $localAddress, $localBits = $Local.Split('/')
    if ([int]$tunnelBits -eq 0) { return $false }
    $bits = [Math]::Min([int]$tunnelBits, [int]$localBits)
    $mask = (1L -shl 32) - (1L -shl (32 - $bits))
    ((ConvertTo-Number $tunnelAddress) -band $mask) -eq ((ConvertTo-Number $localAddress) -band $mask)
}

# This machine's own IPv4 networks, loopback left out.
function Get-LocalNetworks {
    foreach ($card in [Net.NetworkInformation.NetworkInterface]::GetAllNetworkInterfaces()) {
        if ($card.OperationalStatus -ne 'Up' -or $card.NetworkInterfaceType -eq 'Loopback') { continue }
        foreach ($one in $card.GetIPProperties().UnicastAddresses) {
            if ($one.Address.AddressFamily -eq 'InterNetwork') { "$($one.Address)/$($one.PrefixLength)" }
        }
    }
}

if ($MyInvocation.InvocationName -eq '.') { return }
$power = Get-Power
if ($power -eq 'none') { "[туннель] служба $Service не заведена: сначала туннель до роутера BASE ставится на этой машине"; exit 1 }
if ($power -eq 'on') {
    & sc.exe stop $Service | Out-Null
    if ($LASTEXITCODE) { "[туннель] $Service не остановилась"; exit 1 }
    "[туннель] туннель до BASE выключен"; exit 0
}
$routes = if (Test-Path $Conf) {
    (Get-Content $Conf | Where-Object { $_ -match '^\s*AllowedIPs\s*=' }) -replace '^[^=]*=' -split ',' |
        ForEach-Object { $_.Trim() } | Where-Object { $_ -match '^\d+\.\d+\.\d+\.\d+/\d+$' }
}
$clash = foreach ($route in $routes) { foreach ($local in Get-LocalNetworks) { if (Test-Overlap $route $local) { "$route ~ $local" } } }
if ($clash -and -not $Force) {
    "[туннель] сети пересекаются (туннель ~ здесь): $($clash -join ', ')"
    "[туннель] туннель увёл бы в себя свою же сеть; поднять вопреки - Ctrl+клик по кнопке питания"
    exit 2
}
if ($clash) { "[туннель] сети пересекаются, туннель поднимается вопреки: $($clash -join ', ')" }
& sc.exe start $Service | Out-Null
if ($LASTEXITCODE) { "[туннель] $Service не запустилась"; exit 1 }
"[туннель] туннель до BASE включён"
