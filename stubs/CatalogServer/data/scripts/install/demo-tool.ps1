# Demo install of Demo Tool 1.2.0: writes a trace file that the catalog's detection finds.
$dir = Join-Path $HOME '.welvora-demo'
New-Item -ItemType Directory -Force -Path $dir | Out-Null
Write-Output 'Installing Demo Tool 1.2.0...'
$trace = Join-Path $dir 'demo-tool.txt'
Set-Content -Path $trace -Value '1.2.0'
Write-Output "Wrote $trace"
Write-Output 'Demo Tool installed.'
exit 0
