# The state of this machine's SSH TUN, which Reverse-Ssh.ps1 keeps in the data folder, as one JSON
# line: made, alive, starting, holder, port, via, name, key, vps. Dot-sourced, it only gives
# Reverse-Ssh.ps1 the same paths and readers.
param([string] $Root)
. "$PSScriptRoot/../DataRoot.ps1"
if ($Root) { $DataRoot = $Root }

$Name = [Environment]::MachineName.ToLowerInvariant()
$Dir = Join-Data 'Tunnel/SSH/beacon'
$Key = Join-Path $Dir "${Name}_tunnel_ed25519"
$RecordFile = Join-Path $Dir "$Name.json"
$RunFile = Join-Path $Dir "$Name.run.json"
$Mark = "dalmevia-tun-$Name"

function Read-Json([string] $File) { if (Test-Path $File) { Get-Content -Raw $File | ConvertFrom-Json } }

function Get-Caption([string] $Target) { @{ server = 'MAIN VPS'; second = 'SECOND VPS' }[$Target] }

# A process of the given id runs; with a start time (file time, UTC) it must be that same process.
function Test-Alive([long] $Id, [long] $Since) {
    $process = if ($Id) { Get-Process -Id $Id -ErrorAction SilentlyContinue }
    [bool]$process -and (-not $Since -or [Math]::Abs($process.StartTime.ToFileTimeUtc() - $Since) -lt 2e7)
}

function Get-BeaconState {
    $record = Read-Json $RecordFile
    $run = Read-Json $RunFile
    $holder = [bool]$run -and (Test-Alive $run.holder $run.since)
    [ordered]@{
        made = [bool]$record
        alive = $holder -and $run.phase -eq 'up' -and (Test-Alive $run.ssh 0)
        starting = $holder -and $run.phase -eq 'starting'
        holder = $holder
        port = [int]$record.port
        via = [string](Get-Caption $record.target)
        name = $Name
        key = Test-Path $Key
        vps = [string]$record.host
    }
}

if ($MyInvocation.InvocationName -ne '.') { Get-BeaconState | ConvertTo-Json -Compress }
