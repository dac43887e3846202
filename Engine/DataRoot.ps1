# Dot-sourced by every script of Engine\Scripts. The program hands its root and the chosen data
# folder over in ABK_ROOT and ABK_DATA; this file is also the marker Paths.Root looks for.
$ProgramRoot = if ($env:ABK_ROOT) { $env:ABK_ROOT } else { Split-Path -Parent $PSScriptRoot }
$DataRoot = if ($env:ABK_DATA) { $env:ABK_DATA } else { '' }

# A path inside the data folder.
function Join-Data([string] $Relative) { Join-Path $DataRoot $Relative }

# The user's ssh profile folder.
$SshProfile = Join-Path ([Environment]::GetFolderPath('UserProfile')) '.ssh'

# A Windows service's state through sc.exe: running, stopped, ...; 'none' when there is none.
# The labels of sc.exe's answer follow the system's language, the state's name does not.
function Get-ServiceState([string] $Name) {
    try { $said = (& sc.exe query $Name 2>$null) -join "`n" } catch { return 'none' }
    if ($said -match ':\s*\d\s+([A-Z_]+)\b') { return $Matches[1].ToLowerInvariant() }
    'none'
}

# The sshd service; off Windows there is no service table, and a running sshd is the service.
function Get-SshdState {
    $state = Get-ServiceState 'sshd'
    # sshd renames its process line, so it is known by its program file.
    if ($state -eq 'none' -and -not $IsWindows -and (Get-Process | Where-Object Path -like '*/sshd')) { 'running' } else { $state }
}

# The known_hosts file SSH-KEYSCAN writes: the one rclone.conf names in known_hosts_file, else the
# data folder's Tunnel/SSH/known_hosts.
function Get-KnownHostsFile {
    $conf = Join-Data 'config/rclone/rclone.conf'
    $named = if (Test-Path -LiteralPath $conf) { Select-String -LiteralPath $conf -Pattern '^\s*known_hosts_file\s*=\s*(.+?)\s*$' | Select-Object -First 1 }
    if ($named) { $named.Matches[0].Groups[1].Value } else { Join-Data 'Tunnel/SSH/known_hosts' }
}

# The JSON answer (last line starting with '{') of another script of Engine\Scripts; $null without one.
# The arguments go by name (@{ Describe = $true } is the switch -Describe).
function Get-Answer([string] $Script, [hashtable] $Arguments = @{}) {
    $file = Join-Path $ProgramRoot 'Engine' 'Scripts' $Script
    if (-not (Test-Path -LiteralPath $file)) { return $null }
    try {
        $line = & $file @Arguments 2>$null | ForEach-Object { "$_".Trim() } | Where-Object { $_.StartsWith('{') } | Select-Object -Last 1
        if ($line) { $line | ConvertFrom-Json } else { $null }
    } catch { $null }
}
