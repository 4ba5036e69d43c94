# Demo detection of Demo Checker: exit 0 with the version as the last line when installed, else exit 1.
$trace = Join-Path (Join-Path $HOME '.welvora-demo') 'demo-checker.txt'
if (-not (Test-Path $trace)) {
    Write-Output 'Demo Checker not found.'
    exit 1
}
Write-Output "Found $trace"
$version = "$(Get-Content -Path $trace -TotalCount 1)".Trim()
Write-Output $version
exit 0
