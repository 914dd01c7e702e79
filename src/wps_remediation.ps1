<#
  Removes the per-user WPS Office install of the user it runs as and says what it did.
  WpsPolicy.ps1 runs it for each user through a scheduled task.
#>
$ErrorActionPreference = 'Stop'
$found = $false
$entries = Get-ItemProperty 'HKCU:\Software\Microsoft\Windows\CurrentVersion\Uninstall\*' -ErrorAction SilentlyContinue |
    Where-Object { $_.DisplayName -like '*WPS Office*' -and $_.UninstallString }
foreach ($entry in $entries) {
    $process = Start-Process cmd.exe -ArgumentList '/c', "$($entry.UninstallString) /S" -Wait -PassThru -WindowStyle Hidden
    Write-Output "Go $($entry.DisplayName) cho $env:USERNAME`: ExitCode=$($process.ExitCode)"
    $found = $true
}
$folder = Join-Path $env:LOCALAPPDATA 'Kingsoft\WPS Office'
if (Test-Path $folder) {
    Remove-Item $folder -Recurse -Force
    Write-Output "Da xoa $folder"
    $found = $true
}
if (-not $found) { Write-Output "Khong co WPS cua $env:USERNAME." }
