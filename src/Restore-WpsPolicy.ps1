<#
  Puts back the AppLocker policy that WpsPolicy.ps1 kept before it first changed it (an empty
  policy when there was none). Without that copy it changes nothing.
#>
$ErrorActionPreference = 'Stop'
$backupPath = Join-Path (Split-Path -Parent $MyInvocation.MyCommand.Path) 'AppLocker-before.xml'
if (-not (Test-Path $backupPath)) {
    Write-Output "Khong co ban sao chinh sach cu ($backupPath); khong thay doi gi."
    exit 1
}
Set-AppLockerPolicy -XmlPolicy $backupPath
Write-Output "WPS_POLICY_RESTORED: da dat lai chinh sach AppLocker tu $backupPath"
