# АДРЕСА: merges the window's answers into the data folder's targets.json and deletes the answer
# file. A row's address goes into lan (into host for second), with user and sshPort; the second and
# server blocks give their fields as they are.
param([Parameter(Mandatory)] [string] $AnswerFile)
. "$PSScriptRoot/../DataRoot.ps1"
$ErrorActionPreference = 'Stop'
try {
    $answer = Get-Content -Raw -LiteralPath $AnswerFile | ConvertFrom-Json
    $file = Join-Path $DataRoot Tunnel RemoteDesktop config targets.json
    $targets = if (Test-Path $file) { Get-Content -Raw $file | ConvertFrom-Json } else { [pscustomobject]@{} }
    function Set-Field($Object, [string] $Name, $Value) { $Object | Add-Member -NotePropertyName $Name -NotePropertyValue $Value -Force }
    function Get-Target([string] $Key) {
        if ($null -eq $targets.$Key) { Set-Field $targets $Key ([pscustomobject]@{}) }
        $targets.$Key
    }
    foreach ($row in $answer.rows.PSObject.Properties) {
        $t = Get-Target $row.Name
        $port = 0
        Set-Field $t $(if ($row.Name -eq 'second') { 'host' } else { 'lan' }) "$($row.Value.address)".Trim()
        Set-Field $t user "$($row.Value.user)".Trim()
        # A port that is no port is ssh's own 22.
        Set-Field $t sshPort $(if ([int]::TryParse("$($row.Value.sshPort)".Trim(), [ref] $port) -and $port -ge 1 -and $port -le 65535) { $port } else { 22 })
    }
    foreach ($part in 'second', 'server') {
        if ($answer.$part) { foreach ($field in $answer.$part.PSObject.Properties) { Set-Field (Get-Target $part) $field.Name "$($field.Value)".Trim() } }
    }
    New-Item -ItemType Directory -Force (Split-Path $file) | Out-Null
    Set-Content -LiteralPath $file -Value ($targets | ConvertTo-Json -Depth 10)
    Write-Output "[адреса] записано: $file"
}
finally { Remove-Item -LiteralPath $AnswerFile -ErrorAction SilentlyContinue }
