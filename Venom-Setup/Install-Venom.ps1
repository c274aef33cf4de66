# Installs Venom Amt from this folder with a Start menu entry. Failures: standard error, exit code 1.
param([switch]$Update)
$ErrorActionPreference = 'Stop'
$target = "$env:LOCALAPPDATA/Programs/Venom Amt"
$exe = "$target/Venom-Amt.exe"
function Version($path) { [version](Get-Item -LiteralPath $path).VersionInfo.FileVersion }
if ((Test-Path -LiteralPath $exe) -and (Version $exe) -gt (Version "$PSScriptRoot/Venom-Amt.exe")) {
    [Console]::Error.WriteLine('Eine neuere Version ist bereits installiert.')
    exit 1
}
try {
    New-Item -ItemType Directory -Force -Path $target | Out-Null
    Get-ChildItem -LiteralPath $PSScriptRoot -Exclude 'Install-Venom.ps1' | Copy-Item -Destination $target -Force
} catch {
    [Console]::Error.WriteLine('Venom Amt ist geöffnet. Bitte schließen und die Installation erneut starten.')
    exit 1
}
# An internet shortcut: no COM needed.
$menu = New-Item -ItemType Directory -Force -Path "$env:APPDATA/Microsoft/Windows/Start Menu/Programs"
Set-Content -LiteralPath "$menu/Venom Amt.url" -Value '[InternetShortcut]', "URL=$([uri]::new($exe).AbsoluteUri)", "IconFile=$target/venom.ico"
