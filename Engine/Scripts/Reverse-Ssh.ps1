# SSH TUN of this machine: one outgoing `ssh -N -R <port>:localhost:22` opens <port> on the
# localhost of MAIN VPS or SECOND VPS, and a login there lands on this machine's sshd. Run by the
# Tunnel\reverse-ssh-*.cmd launchers: -Do second (SECOND VPS, MAIN VPS when it does not answer),
# main (MAIN VPS only), check, toggle, remove. -Do hold is the background process that keeps the
# channel; with -Persistent it starts it again whenever it drops. Get-BeaconState.ps1 reads the result.
param(
    [ValidateSet('second', 'main', 'check', 'toggle', 'remove', 'hold')] [string] $Do = 'check',
    [switch] $Persistent
)
. "$PSScriptRoot/Get-BeaconState.ps1"
$Log = Join-Path $Dir "$Name.log"
$FirstPort, $LastPort = 2201, 2299
$Code = 0

# A line for the journal that also marks the run as failed.
function Fail([string] $Text) { $Text; $script:Code = 1 }

# The tunnel port on a VPS: the one this machine had there while no other tunnel key claims it and
# nothing listens on it; else the first port of the range that is neither claimed nor listened on.
function Select-TunnelPort([int[]] $Claimed, [int[]] $Listening, [int] $Kept) {
    foreach ($port in @($Kept | Where-Object { $_ }) + ($FirstPort..$LastPort)) {
        if ($port -notin $Claimed -and $port -notin $Listening) { return $port }
    }
    throw "[ssh tun] свободного порта $FirstPort-$LastPort на VPS нет"
}

# A VPS from targets.json (server = MAIN VPS, second = SECOND VPS) with the key that logs in there:
# a path, or a name in Tunnel\SSH\servers; none means ssh's own defaults.
function Get-Vps([string] $Target) {
    $entry = (Read-Json (Join-Data 'Tunnel/RemoteDesktop/config/targets.json')).$Target
    # АДРЕСА writes MAIN VPS's address into lan, SECOND VPS's into host; either serves, as in Build-Transport.
    $address = @(if ($Target -eq 'second') { $entry.host, $entry.lan } else { $entry.lan, $entry.host }) | Where-Object { $_ } | Select-Object -First 1
    if (-not $address) { return $null }
    $login = if (-not $entry.key) { '' } elseif ([IO.Path]::IsPathRooted($entry.key)) { $entry.key } else { Join-Data "Tunnel/SSH/servers/$($entry.key)" }
    [ordered]@{ target = $Target; host = $address; user = ($entry.user ? $entry.user : 'root')
        sshPort = ($entry.sshPort ? [int]$entry.sshPort : 22); login = $login; port = 0; persistent = $false }
}

function Get-SshArgs($Vps) {
    @('-p', $Vps.sshPort, '-o', 'BatchMode=yes', '-o', 'ConnectTimeout=8', '-o', 'StrictHostKeyChecking=accept-new')
}

# A shell command run on the VPS with its login key; the output lines come back, $LASTEXITCODE says how it went.
function Invoke-Vps($Vps, [string] $Command) {
    $login = if ($Vps.login) { '-i', $Vps.login, '-o', 'IdentitiesOnly=yes' } else { @() }
    & ssh @(Get-SshArgs $Vps) @login "$($Vps.user)@$($Vps.host)" $Command 2>&1 | ForEach-Object { "$_" }
}

$ProbeCommand = 'cat ~/.ssh/authorized_keys 2>/dev/null; echo @@; cat /proc/net/tcp /proc/net/tcp6 2>/dev/null'
$DropCommand = 'f=~/.ssh/authorized_keys; [ -f $f ] || exit 0; grep -v " {0}$" $f > $f.dv; cat $f.dv > $f; rm -f $f.dv'
$PutCommand = 'umask 077; mkdir -p ~/.ssh; f=~/.ssh/authorized_keys; touch $f; grep -v " {0}$" $f > $f.dv; echo ''{1}'' >> $f.dv; cat $f.dv > $f; rm -f $f.dv'

# Tunnel ports other tunnel keys claim (permitlisten) and ports listened on, from the probe's answer.
function Read-Probe([string[]] $Lines) {
    $keys, $net = ($Lines -join "`n") -split '@@', 2
    $claimed = foreach ($line in $keys -split "`n") {
        if ($line -match 'permitlisten="(?:[^"]*:)?(\d+)"' -and $line -notmatch " $Mark$") { [int]$Matches[1] }
    }
    $listening = foreach ($line in $net -split "`n") {
        $field = -split $line
        if ($field.Count -gt 3 -and $field[3] -eq '0A') { [Convert]::ToInt32($field[1].Split(':')[-1], 16) }
    }
    @{ Claimed = @($claimed); Listening = @($listening); Keyed = $keys -match " $Mark\s*(\n|$)" }
}

function Stop-Holder {
    $run = Read-Json $RunFile
    if ($run -and (Test-Alive $run.holder $run.since)) { Stop-Process -Id $run.holder -Force -ErrorAction SilentlyContinue }
    if ($run.ssh -and (Test-Alive $run.ssh 0)) { Stop-Process -Id $run.ssh -Force -ErrorAction SilentlyContinue }
    Remove-Item $RunFile -ErrorAction SilentlyContinue
}

# Starts the background holder, which outlives this job, and waits until the channel is up or gave up.
function Start-Holder {
    Stop-Holder
    $argv = "-NoProfile -NonInteractive -File `"$PSCommandPath`" -Do hold"
    if ($IsWindows) { Start-Process ([Environment]::ProcessPath) $argv -WindowStyle Hidden }
    else { Start-Process ([Environment]::ProcessPath) $argv -RedirectStandardOutput "$Log.out" -RedirectStandardError "$Log.err" }
    $until = (Get-Date).AddSeconds(25)
    do { Start-Sleep -Milliseconds 500; $state = Get-BeaconState } while ((Get-Date) -lt $until -and -not $state.alive -and ($state.starting -or -not $state.holder))
    if ($state.alive) { "[ssh tun] канал держится: порт $($state.port) на $($state.via) ($($state.vps)) ведёт на sshd этой машины"; return }
    Fail ("[ssh tun] канал не поднялся" + $(if ($state.holder) { ', процесс пробует снова' }))
    Get-Content $Log -Tail 5 -ErrorAction SilentlyContinue
}

function Hold {
    $record = Read-Json $RecordFile
    $run = [ordered]@{ holder = $PID; since = (Get-Process -Id $PID).StartTime.ToFileTimeUtc(); phase = 'starting'; ssh = 0 }
    while ($record) {
        $start = [Diagnostics.ProcessStartInfo]::new('ssh')
        foreach ($arg in @('-N', '-v', '-R', "$($record.port):localhost:22", '-i', $Key, '-o', 'IdentitiesOnly=yes',
                '-o', 'ExitOnForwardFailure=yes', '-o', 'ServerAliveInterval=15', '-o', 'ServerAliveCountMax=3') +
                (Get-SshArgs $record) + "$($record.user)@$($record.host)") { $start.ArgumentList.Add($arg) }
        $start.RedirectStandardError = $true
        $ssh = [Diagnostics.Process]::Start($start)
        $run.ssh, $run.phase = $ssh.Id, 'starting'
        $run | ConvertTo-Json -Compress | Set-Content $RunFile
        while ($null -ne ($line = $ssh.StandardError.ReadLine())) {
            if ($line -match 'remote forward success') { $run.phase = 'up'; $run | ConvertTo-Json -Compress | Set-Content $RunFile }
            elseif ($line -notmatch '^debug') { Add-Content $Log "$(Get-Date -Format s) $line" }
        }
        $ssh.WaitForExit()
        if (-not $record.persistent) { break }
        $run.ssh, $run.phase = 0, 'retry'
        $run | ConvertTo-Json -Compress | Set-Content $RunFile
        Start-Sleep 10
    }
    Remove-Item $RunFile -ErrorAction SilentlyContinue
}

# Puts the tunnel key on the first VPS of the list that answers and starts the channel there.
function Open-Beacon([string[]] $Order) {
    if (-not (Test-Path $Key)) {
        New-Item -ItemType Directory -Force $Dir | Out-Null
        ssh-keygen -q -t ed25519 -N '' -C $Mark -f $Key
        if ($LASTEXITCODE) { return Fail "[ssh tun] ключ туннеля не создался" }
        "[ssh tun] ключ туннеля заведён: $Key"
    }
    $old = Read-Json $RecordFile
    Stop-Holder
    Start-Sleep 1
    foreach ($target in $Order) {
        $vps = Get-Vps $target
        if (-not $vps) { "[ssh tun] $(Get-Caption $target): адреса нет в targets.json"; continue }
        $said = Invoke-Vps $vps $ProbeCommand
        if ($LASTEXITCODE) { "[ssh tun] $(Get-Caption $target) ($($vps.host)) не ответил"; $said | Select-Object -Last 2; continue }
        $probe = Read-Probe $said
        $vps.port = Select-TunnelPort $probe.Claimed $probe.Listening $(if ($old.target -eq $target) { $old.port })
        $line = 'restrict,port-forwarding,permitlisten="{0}",command="/bin/false" {1}' -f $vps.port, (Get-Content "$Key.pub").Trim()
        Invoke-Vps $vps ($PutCommand -f $Mark, $line)
        if ($LASTEXITCODE) { "[ssh tun] ключ туннеля не лёг на $(Get-Caption $target)"; continue }
        "[ssh tun] ключ туннеля на $(Get-Caption $target) ($($vps.host)), порт $($vps.port)"
        if ($old -and $old.target -ne $target -and ($was = Get-Vps $old.target)) { Invoke-Vps $was ($DropCommand -f $Mark) | Out-Null }
        $vps.persistent = [bool]$Persistent
        $vps | ConvertTo-Json -Compress | Set-Content $RecordFile
        return Start-Holder
    }
    Fail "[ssh tun] канал поднять не через что"
}

function Show-Beacon {
    $state = Get-BeaconState
    "[ssh tun] машина $Name, ключ туннеля: " + $(if ($state.key) { $Key } else { 'нет' })
    if (-not $state.made) { return "[ssh tun] не заведён" }
    "[ssh tun] $($state.via) ($($state.vps)), порт $($state.port); процесс: " +
        $(if ($state.alive) { 'держит канал' } elseif ($state.starting) { 'поднимает канал' } elseif ($state.holder) { 'канала нет, пробует снова' } else { 'не работает' })
    $record = Read-Json $RecordFile
    $said = Invoke-Vps $record $ProbeCommand
    if ($LASTEXITCODE) { return Fail "[ssh tun] $($state.via) не ответил" }
    $probe = Read-Probe $said
    "[ssh tun] на $($state.via): ключ " + $(if ($probe.Keyed) { 'есть' } else { 'нет' }) +
        ", порт $($state.port) " + $(if ($state.port -in $probe.Listening) { 'слушает' } else { 'не слушает' })
}

if ($MyInvocation.InvocationName -eq '.') { return }
switch ($Do) {
    'second' { Open-Beacon 'second', 'server' }
    'main' { Open-Beacon 'server' }
    'check' { Show-Beacon }
    'hold' { Hold }
    'toggle' {
        if (-not (Read-Json $RecordFile)) { Fail "[ssh tun] не заведён: ПОДНЯТЬ в окне SSH TUN" }
        elseif ((Get-BeaconState).holder) { Stop-Holder; "[ssh tun] канал выключен" }
        else { Start-Holder }
    }
    'remove' {
        Stop-Holder
        if ($record = Read-Json $RecordFile) {
            Invoke-Vps $record ($DropCommand -f $Mark)
            if ($LASTEXITCODE) { Fail "[ssh tun] $(Get-Caption $record.target) не ответил: ключ там остался" }
            Remove-Item $RecordFile
        }
        "[ssh tun] канал удалён; ключ туннеля в данных остаётся"
    }
}
exit $Code
