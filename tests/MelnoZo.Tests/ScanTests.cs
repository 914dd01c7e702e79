using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using Xunit;

namespace MelnoZo.Tests
{
    public class ScanTests
    {
        private const string WindowsKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";

        [Fact]
        public void FullScanForAPickedStoreSendsTheReportToTheForm()
        {
            string stubs = Path.Combine(WebStub.Repo(), "stubs");
            string tasks = Path.GetTempFileName();
            File.Copy(Path.Combine(stubs, "tasks.txt"), tasks, true);
            string path = Environment.GetEnvironmentVariable("PATH");
            // Mono keeps HKLM in a folder of its own; a Windows 11 Pro build is written there.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(WindowsKey))
            {
                key.SetValue("ProductName", "Windows 10 Pro");
                key.SetValue("DisplayVersion", "23H2");
                key.SetValue("CurrentBuildNumber", "22631");
                key.SetValue("EditionID", "Professional");
            }
            using (WebStub web = new WebStub(new Dictionary<string, string> { { "/ip", "127.0.0.1" } }))
            {
                try
                {
                    Environment.SetEnvironmentVariable("PUBLIC_IP_URL", web.Url + "ip");
                    Environment.SetEnvironmentVariable("REPORT_FORM_URL", web.Url + "formResponse");
                    Environment.SetEnvironmentVariable("SCHTASKS_FILE", tasks);
                    Environment.SetEnvironmentVariable("PATH", stubs + ":" + path);
                    ReadinessEngine engine = new ReadinessEngine();
                    engine.SetCustomStoreInfo("CH001", "PrileVo Quận 1", "PRLQ1", 2);

                    engine.RunFullScan();
                    engine.SubmitGoogleForm();

                    Dictionary<string, string> report = engine.GetReport();
                    Assert.Equal("Windows 11 Pro 23H2 (Build 22631)", report["Windows hien tai"]);
                    Assert.Equal("PRLQ102", report["Ten may theo file data"]);
                    Assert.Equal("ALREADY_WIN11", report["Kha nang nang cap Win 11"]);
                    Assert.Equal("READY_ACTIVATE", report["Kha nang active Key Retail"]);
                    // OK for Windows, but WPS could not be removed and blocked here.
                    Assert.Equal("NEEDS_ACTION", report["Trang thai tong"]);
                    Assert.Equal(new[] { @"\Microsoft\Windows\DiskCleanup\SilentCleanup" }, File.ReadAllLines(tasks));
                    string form = Assert.Single(web.Posts);
                    Assert.Contains("entry.278307493=CH001&entry.144758766=PrileVo Quận 1&", form);
                    Assert.Contains("entry.2038414976=ALREADY_WIN11&", form);
                    Assert.Contains("entry.216191075=NEEDS_ACTION&", form);
                    Assert.Contains(@"Da huy lich tu xoa bo cai cu: \PrileVo\Readiness-v20-Cleanup", form);
                    Assert.Contains("=== KIEM TRA HOAN TAT ===", form);
                }
                finally
                {
                    foreach (string name in new[] { "PUBLIC_IP_URL", "REPORT_FORM_URL", "SCHTASKS_FILE" })
                        Environment.SetEnvironmentVariable(name, null);
                    Environment.SetEnvironmentVariable("PATH", path);
                    Registry.LocalMachine.DeleteSubKeyTree(WindowsKey);
                    File.Delete(tasks);
                }
            }
        }

        [Theory]
        [InlineData("READY", "LOW_DISK_SPACE", "NEEDS_ACTION")]
        [InlineData("NOT_SUPPORTED_CPU", "UNSUPPORTED_HARDWARE_LEGACY", "BLOCKED")]
        [InlineData("NOT_SUPPORTED", "HARDWARE_INSUFFICIENT", "BLOCKED")]
        public void AWindows10PcUnder30GbFreeIsToldToCleanUpOnlyWhenItsHardwareIsNotBlocked(string hardware, string verdict, string overall)
        {
            ReadinessEngine engine = new ReadinessEngine();
            MethodInfo setReport = typeof(ReadinessEngine).GetMethod("SetReport", BindingFlags.Instance | BindingFlags.NonPublic);
            setReport.Invoke(engine, new object[] { "Windows hien tai", "Windows 10 Pro 22H2 (Build 19045)" });
            setReport.Invoke(engine, new object[] { "Windows Edition ID", "Professional" });
            setReport.Invoke(engine, new object[] { "O C con trong (GB)", "20.0 GB" });

            typeof(ReadinessEngine).GetMethod("DetermineVerdicts", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(engine, new object[] { hardware });

            Assert.Equal(verdict, engine.GetReport()["Kha nang nang cap Win 11"]);
            Assert.Equal(overall, engine.GetReport()["Trang thai tong"]);
        }
    }
}
