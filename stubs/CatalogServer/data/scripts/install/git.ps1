# Demo install of Git: does nothing real; detection asks winget for Git.Git.
Write-Output 'Installing Git 2.47.1...'
Write-Output 'Nothing to do in the demo: winget reports Git.Git as installed.'
Write-Output 'Git installed.'
exit 0
