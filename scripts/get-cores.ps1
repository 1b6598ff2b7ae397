# Скачивает ядра sing-box и Xray для Windows в папку core рядом с Tunnel.exe.
# Запуск: powershell -ExecutionPolicy Bypass -File scripts\get-cores.ps1
$ErrorActionPreference = 'Stop'
$core = Join-Path (Split-Path $PSScriptRoot -Parent) 'core'
New-Item -ItemType Directory -Force $core | Out-Null
$tmp = Join-Path $env:TEMP 'tunnel-cores'
New-Item -ItemType Directory -Force $tmp | Out-Null
$arch = if ($env:PROCESSOR_ARCHITECTURE -eq 'ARM64') { 'arm64' } else { 'amd64' }

function Latest($repo) { Invoke-RestMethod "https://api.github.com/repos/$repo/releases/latest" -Headers @{ 'User-Agent' = 'Tunnel' } }

$sing = Latest 'SagerNet/sing-box'
$v = $sing.tag_name.TrimStart('v')
$zip = Join-Path $tmp 'sing-box.zip'
Invoke-WebRequest "https://github.com/SagerNet/sing-box/releases/download/v$v/sing-box-$v-windows-$arch.zip" -OutFile $zip
Expand-Archive $zip -DestinationPath $tmp -Force
Copy-Item (Join-Path $tmp "sing-box-$v-windows-$arch\sing-box.exe") $core -Force

$xray = Latest 'XTLS/Xray-core'
$xarch = if ($arch -eq 'arm64') { 'arm64-v8a' } else { '64' }
$zip = Join-Path $tmp 'xray.zip'
Invoke-WebRequest "https://github.com/XTLS/Xray-core/releases/download/$($xray.tag_name)/Xray-windows-$xarch.zip" -OutFile $zip
Expand-Archive $zip -DestinationPath (Join-Path $tmp 'xray') -Force
Copy-Item (Join-Path $tmp 'xray\*') $core -Include 'xray.exe', '*.dat' -Force

Write-Host "Ядра в $core"
