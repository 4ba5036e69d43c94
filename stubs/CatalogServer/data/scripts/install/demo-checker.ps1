# Demo install of Demo Checker 2.0.1: writes a trace file that the catalog's detection finds.
$dir = Join-Path $HOME '.welvora-demo'
New-Item -ItemType Directory -Force -Path $dir | Out-Null
Write-Output 'Installing Demo Checker 2.0.1...'
$trace = Join-Path $dir 'demo-checker.txt'
Set-Content -Path $trace -Value '2.0.1'
Write-Output "Wrote $trace"
Write-Output 'Demo Checker installed.'
exit 0
