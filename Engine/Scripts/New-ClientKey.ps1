# SSH-KEYGEN: this machine's key. -Describe: user, computer, the names already in the data folder's
# clients store (Tunnel/SSH/clients/<name>.pub) and a guessed name; -Fix: whether a name is valid and
# its fixed form; -Name: makes ~/.ssh/<name>_ed25519 with ssh-keygen (an existing one is kept) and
# puts its .pub into the clients store.
param([switch] $Describe, [string] $Fix, [string] $Name)
. "$PSScriptRoot/../DataRoot.ps1"
$ErrorActionPreference = 'Stop'
$clients = Join-Path $DataRoot Tunnel SSH clients

# A name is lower-case Latin, digits, dash and underscore, and does not start with a dash.
function Test-Name([string] $Text) { $Text -cmatch '^[a-z0-9_][a-z0-9_-]*$' }
# Lower case, Cyrillic spelt in Latin, anything else a dash; no dashes doubled or at the ends.
function Get-Fixed([string] $Text) {
    $ru = 'абвгдеёжзийклмнопрстуфхцчшщъыьэюя'
    $en = 'a,b,v,g,d,e,e,zh,z,i,y,k,l,m,n,o,p,r,s,t,u,f,h,ts,ch,sh,sch,,y,,e,yu,ya' -split ','
    $out = foreach ($c in $Text.Trim().ToLowerInvariant().ToCharArray()) {
        $at = $ru.IndexOf($c)
        if ($at -ge 0) { $en[$at] } elseif ("$c" -cmatch '[a-z0-9_-]') { $c } else { '-' }
    }
    (($out -join '') -replace '-{2,}', '-').Trim('-')
}

if ($Describe) {
    [ordered]@{
        user = [Environment]::UserName; computer = [Environment]::MachineName
        known = @(if (Test-Path $clients) { Get-ChildItem $clients -Filter *.pub | ForEach-Object BaseName })
        guess = Get-Fixed ([Environment]::MachineName)
    } | ConvertTo-Json -Compress
    exit 0
}
if ($PSBoundParameters.ContainsKey('Fix')) {
    $fixed = Get-Fixed $Fix
    [ordered]@{ valid = Test-Name $Fix; fixed = $fixed; fixedValid = Test-Name $fixed } | ConvertTo-Json -Compress
    exit 0
}
if (-not (Test-Name $Name)) { Write-Output "[ключи] имя не годится: $Name"; exit 1 }
$ssh = Join-Path ([Environment]::GetFolderPath('UserProfile')) .ssh
$key = Join-Path $ssh "${Name}_ed25519"
New-Item -ItemType Directory -Force $ssh, $clients | Out-Null
if (Test-Path "$key.pub") { Write-Output "[ключи] ключ уже есть, он и остаётся: $key" }
else {
    & ssh-keygen -q -t ed25519 -N '' -C $Name -f $key
    if ($LASTEXITCODE -ne 0) { Write-Output "[ключи] ssh-keygen не смог: код $LASTEXITCODE"; exit 1 }
    Write-Output "[ключи] заведён ключ: $key"
}
Copy-Item -LiteralPath "$key.pub" (Join-Path $clients "$Name.pub") -Force
Write-Output "[ключи] публичный ключ в наборе: $(Join-Path $clients "$Name.pub")"
