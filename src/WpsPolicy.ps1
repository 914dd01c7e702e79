<#
  Removes WPS Office for the machine and for each user, then applies an AppLocker policy that
  blocks installing or running it again. WpsControl runs it as administrator and reads what it
  prints:
    WPS_REMOVAL_EXIT=<code>   0 when WPS was removed or was absent
    WPS_POLICY_CONFIGURED:    the policy is applied and Application Identity starts by itself
    EXISTING_POLICY:          another AppLocker policy is in force; nothing was changed
    WPS_DEFERRED:             WPS programs are open and -ForceCloseApplications wasn't given
  The exit code is 0 only when removal and policy both succeeded.
#>
param([switch]$ForceCloseApplications)

$ErrorActionPreference = 'Stop'
$here = Split-Path -Parent $MyInvocation.MyCommand.Path
$ruleTag = 'PrileVo WPS block'
$backupPath = Join-Path $here 'AppLocker-before.xml'
$processNames = 'wps', 'wpp', 'et', 'wpspdf', 'wpscloudsvr', 'wpscenter', 'wpsupdate', 'ksolaunch'

# 1. A policy with rules that aren't this tool's is left for an admin to merge by hand.
$before = [xml](Get-AppLockerPolicy -Local -Xml)
$foreign = @($before.SelectNodes('//RuleCollection/*') | Where-Object { -not $_.GetAttribute('Name').StartsWith($ruleTag) })
if ($foreign.Count -gt 0) {
    Write-Output "EXISTING_POLICY: may da co $($foreign.Count) rule AppLocker khac; Admin gop bang tay."
    exit 2
}

# 2. Open WPS documents are closed only once the user has said they are saved.
$open = @(Get-Process -Name $processNames -ErrorAction SilentlyContinue)
if ($open.Count -gt 0) {
    if (-not $ForceCloseApplications) {
        Write-Output "WPS_DEFERRED: WPS dang mo ($(($open.Name | Sort-Object -Unique) -join ', ')); luu tai lieu roi chay lai."
        exit 3
    }
    $open | Stop-Process -Force
    Start-Sleep -Seconds 2
}

# 3. Removal: machine installs through their own uninstaller, per-user installs through
#    wps_remediation.ps1, run as each user by a scheduled task.
$removalExit = 0
$uninstallKeys = 'HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\*',
    'HKLM:\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\*'
$entries = Get-ItemProperty $uninstallKeys -ErrorAction SilentlyContinue |
    Where-Object { $_.DisplayName -like '*WPS Office*' -and $_.UninstallString }
foreach ($entry in $entries) {
    $process = Start-Process cmd.exe -ArgumentList '/c', "$($entry.UninstallString) /S" -Wait -PassThru -WindowStyle Hidden
    Write-Output "Go $($entry.DisplayName) cho may: ExitCode=$($process.ExitCode)"
    if ($process.ExitCode -ne 0) { $removalExit = $process.ExitCode }
}

$remediation = Join-Path $here 'wps_remediation.ps1'
foreach ($profile in Get-CimInstance Win32_UserProfile | Where-Object { -not $_.Special }) {
    $folder = Join-Path $profile.LocalPath 'AppData\Local\Kingsoft\WPS Office'
    if (-not (Test-Path $folder)) { continue }
    $user = (New-Object System.Security.Principal.SecurityIdentifier($profile.SID)).Translate(
        [System.Security.Principal.NTAccount]).Value
    $taskName = 'WpsRemediation-' + $profile.SID
    $action = New-ScheduledTaskAction -Execute 'powershell.exe' `
        -Argument "-NoProfile -NonInteractive -ExecutionPolicy Bypass -WindowStyle Hidden -File `"$remediation`""
    $principal = New-ScheduledTaskPrincipal -UserId $user -LogonType Interactive
    Register-ScheduledTask -TaskPath '\PrileVo\' -TaskName $taskName -Action $action -Principal $principal `
        -Trigger (New-ScheduledTaskTrigger -AtLogOn -User $user) -Force | Out-Null
    if ($profile.Loaded) {
        Start-ScheduledTask -TaskPath '\PrileVo\' -TaskName $taskName
        for ($i = 0; $i -lt 120 -and (Get-ScheduledTask -TaskPath '\PrileVo\' -TaskName $taskName).State -eq 'Running'; $i++) {
            Start-Sleep -Seconds 5
        }
    }
    if (Test-Path $folder) {
        Write-Output "WPS cua $user chua go; task se go khi user dang nhap."
        $removalExit = 1
    } else {
        Unregister-ScheduledTask -TaskPath '\PrileVo\' -TaskName $taskName -Confirm:$false
        Write-Output "Da go WPS cua $user."
    }
}
Write-Output "WPS_REMOVAL_EXIT=$removalExit "

# 4. Policy: everything may run but what Kingsoft signs, installers included. The policy in
#    force before the first run is kept for Restore-WpsPolicy.ps1.
if (-not (Test-Path $backupPath)) { $before.Save($backupPath) }
function New-Rule($kind, $action, $name, $condition) {
    "<$kind Id=`"$([guid]::NewGuid())`" Name=`"$ruleTag - $name`" Description=`"`" UserOrGroupSid=`"S-1-1-0`" Action=`"$action`"><Conditions>$condition</Conditions></$kind>"
}
$kingsoft = '<FilePublisherCondition PublisherName="O=ZHUHAI KINGSOFT OFFICE SOFTWARE CO.,LTD., L=ZHUHAI, S=GUANGDONG, C=CN" ProductName="*" BinaryName="*"><BinaryVersionRange LowSection="*" HighSection="*" /></FilePublisherCondition>'
$collections = foreach ($type in 'Exe', 'Msi') {
    "<RuleCollection Type=`"$type`" EnforcementMode=`"Enabled`">" +
        (New-Rule FilePathRule Allow 'all' '<FilePathCondition Path="*" />') +
        (New-Rule FilePublisherRule Deny 'Kingsoft' $kingsoft) + '</RuleCollection>'
}
$policyPath = Join-Path $here 'WpsPolicy.xml'
Set-Content -Path $policyPath -Value "<AppLockerPolicy Version=`"1`">$($collections -join '')</AppLockerPolicy>" -Encoding UTF8
Set-AppLockerPolicy -XmlPolicy $policyPath
& sc.exe config AppIDSvc start= auto | Out-Null
if ($LASTEXITCODE -ne 0) { throw "Khong dat duoc AppIDSvc tu khoi dong (ExitCode=$LASTEXITCODE)." }
Start-Service AppIDSvc
Write-Output "WPS_POLICY_CONFIGURED: AppLocker chan WPS (Exe, Msi); AppIDSvc tu khoi dong."

if ($removalExit -ne 0) { exit 1 }
exit 0
