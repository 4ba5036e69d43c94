# Demo user configuration: writes the user's profile settings file that the catalog's detection finds.
$dir = Join-Path $HOME '.welvora-demo'
New-Item -ItemType Directory -Force -Path $dir | Out-Null
Write-Output "Configuring Demo Profile for $([Environment]::UserName)..."
$trace = Join-Path $dir 'profile.txt'
Set-Content -Path $trace -Value 'theme=dark'
Write-Output "Wrote $trace"
Write-Output 'Demo Profile configured.'
exit 0
