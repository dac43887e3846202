# Fetches the newest rclone, cloudflared, Windows Terminal, PeaZip, Microsoft Edit and micro into the
# places Updates.Installed reads (Tools\..., Tunnel\Bin), writing the number beside the carried ones.
# Says what came and what did not; ends with code 1 when anything did not come (no network, no build).
# -NoPause: no "Enter" at the end (the program passes it; a hand start from Explorer keeps the window).
param([switch] $NoPause)
. (Join-Path (Split-Path -Parent $PSScriptRoot) 'DataRoot.ps1')
$ErrorActionPreference = 'Stop'
$ProgressPreference = 'SilentlyContinue'
$arm = [Runtime.InteropServices.RuntimeInformation]::OSArchitecture -eq 'Arm64'
$rcloneZip = "https://downloads.rclone.org/rclone-current-windows-$(if ($arm) { 'arm64' } else { 'amd64' }).zip"

# Name, GitHub repo ('' = rclone's own site), asset name pattern, folder under the root,
# the one file kept ('' = the whole archive), the file the number is written to ('' = none).
$tools = @(
    @('rclone', '', '', 'Tools/rclone', 'rclone.exe', ''),
    @('cloudflared', 'cloudflare/cloudflared', '^cloudflared-windows-amd64\.exe$', 'Tunnel/Bin', 'cloudflared.exe', ''),
    @('Windows Terminal', 'microsoft/terminal', "^Microsoft\.WindowsTerminal_[\d.]+_$(if ($arm) { 'arm64' } else { 'x64' })\.zip$", 'Tools/terminal', '', '.version'),
    @('PeaZip', 'peazip/PeaZip', '^peazip_portable-[\d.]+\.WIN64\.zip$', 'Tools/PeaZip', '', 'version.txt'),
    @('Microsoft Edit', 'microsoft/edit', "$(if ($arm) { 'aarch64' } else { 'x86_64' })-windows\.zip$", 'Tools/edit', '', 'version.txt'),
    @('micro', 'micro-editor/micro', "-win$(if ($arm) { '-arm64' } else { '64' })\.zip$", 'Tools/micro', '', 'version.txt')
)

'Обновление инструментов: ' + $ProgramRoot
$got = @(); $missed = @(); $silent = 0
foreach ($tool in $tools) {
    $name, $repo, $pattern, $folder, $keep, $mark = $tool
    $work = Join-Path ([IO.Path]::GetTempPath()) ('dalmevia-tools-' + [guid]::NewGuid().ToString('N'))
    try {
        if ($repo) {
            $release = Invoke-RestMethod "https://api.github.com/repos/$repo/releases/latest" -TimeoutSec 20 -Headers @{ 'User-Agent' = 'DalmeVia' }
            $version = $release.tag_name -replace '^[^\d]*', ''
            $url = ($release.assets | Where-Object { $_.name -match $pattern } | Select-Object -First 1).browser_download_url
        } else {
            $version = ([string](Invoke-RestMethod 'https://downloads.rclone.org/version.txt' -TimeoutSec 20)).Trim() -replace '^[^\d]*', ''
            $url = $rcloneZip
        }
        # The builds are Windows ones; elsewhere the system's own tools stand in (run.sh links rclone).
        if (-not $IsWindows) { throw "свежая $version, но сборка под Windows: здесь не ставится" }
        if (-not $url) { throw "в выпуске $version нет сборки под эту машину" }
        $target = Join-Path $ProgramRoot $folder
        New-Item -ItemType Directory -Force $work, $target | Out-Null
        $file = Join-Path $work (Split-Path $url -Leaf)
        Invoke-WebRequest $url -OutFile $file -TimeoutSec 600
        if ($file -like '*.zip') {
            $out = Join-Path $work 'x'
            [IO.Compression.ZipFile]::ExtractToDirectory($file, $out)
            # An archive holding one folder is that folder's contents.
            $top = @(Get-ChildItem $out)
            if ($top.Count -eq 1 -and $top[0].PSIsContainer) { $out = $top[0].FullName }
            if ($keep) { Copy-Item (Get-ChildItem $out -Recurse -Filter $keep | Select-Object -First 1).FullName (Join-Path $target $keep) -Force }
            else { Copy-Item (Join-Path $out '*') $target -Recurse -Force }
        } else { Copy-Item $file (Join-Path $target $keep) -Force }
        if ($mark) { Set-Content (Join-Path $target $mark) $version -Encoding utf8 }
        "  $name $version - поставлен в $folder"
        $got += $name
    } catch {
        $problem = $_.Exception
        if ($problem -is [System.Net.Http.HttpRequestException] -or $problem -is [TimeoutException] -or $problem -is [Threading.Tasks.TaskCanceledException]) {
            $silent++
            "  $name - не скачан: источник не ответил ($($problem.Message))"
        } else { "  $name - не скачан: $($problem.Message)" }
        $missed += $name
    } finally { Remove-Item $work -Recurse -Force -ErrorAction SilentlyContinue }
}

''
if ($got) { 'Скачано: ' + ($got -join ', ') }
if ($silent -eq $tools.Count) { 'Сети нет: ни один источник не ответил.' }
if ($missed) { 'Не скачалось: ' + ($missed -join ', ') } else { 'Все инструменты скачаны.' }
if (-not $NoPause) { Read-Host 'Enter - закрыть' | Out-Null }
exit $(if ($missed) { 1 } else { 0 })
