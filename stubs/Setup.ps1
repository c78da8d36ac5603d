# Stand-in for Podcast USB's first-time setup, which fetches the app's Python runtime and ffmpeg.
# Here it uses what this machine has: it links runtime/pythonw.exe to the machine's Python 3
# interpreter and tools/ffmpeg.exe and tools/ffprobe.exe to its ffmpeg and ffprobe, then writes
# desktop-ready.json. It never starts the app, so -NoLaunch changes nothing.
param([switch]$NoLaunch)
$ErrorActionPreference = 'Stop'

function Find-Program([string]$name) {
    $found = Get-Command $name -CommandType Application -ErrorAction SilentlyContinue | Select-Object -First 1
    if (-not $found) {
        Write-Error "Setup could not find $name on this machine." -ErrorAction Continue
        exit 1
    }
    return $found.Source
}

# A pyenv shim fails when started under another name, so the link goes to the real interpreter.
$python = & (Find-Program 'python3') -c 'import sys; print(sys.executable)'
$links = @{ 'runtime/pythonw.exe' = $python; 'tools/ffmpeg.exe' = (Find-Program 'ffmpeg'); 'tools/ffprobe.exe' = (Find-Program 'ffprobe') }
foreach ($link in $links.GetEnumerator()) {
    $path = Join-Path $PSScriptRoot $link.Key
    New-Item -ItemType Directory -Force -Path (Split-Path $path) | Out-Null
    New-Item -ItemType SymbolicLink -Force -Path $path -Target $link.Value | Out-Null
}
Set-Content -Path (Join-Path $PSScriptRoot 'desktop-ready.json') -Value '{"ready": true}'
Write-Output 'Podcast USB setup finished.'
exit 0
