# Demo install of Contoso Demo Driver: does nothing real; detection reads HKLM\SOFTWARE\Contoso\Demo (Windows only).
Write-Output 'Installing Contoso Demo Driver 4.0.0...'
Write-Output 'Nothing to do in the demo.'
Write-Output 'Contoso Demo Driver installed.'
exit 0
