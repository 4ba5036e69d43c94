# Demo install of Demo Browser 3.1.0: writes a trace file that the catalog's detection finds.
$dir = Join-Path $HOME '.welvora-demo'
New-Item -ItemType Directory -Force -Path $dir | Out-Null
Write-Output 'Installing Demo Browser 3.1.0...'
$trace = Join-Path $dir 'demo-browser.txt'
Set-Content -Path $trace -Value '3.1.0'
Write-Output "Wrote $trace"
Write-Output 'Demo Browser installed.'
exit 0
