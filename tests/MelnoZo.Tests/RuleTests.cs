using System;
using System.IO;
using Xunit;

namespace MelnoZo.Tests
{
    public class LegacyCleanupTaskTests
    {
        [Theory]
        [InlineData(@"\PrileVo\Readiness-v20-Cleanup", true)]
        [InlineData(@"\PrileVoSetup\Readiness-v19\BoCaiDat-cleanup", true)]
        [InlineData(@"\Microsoft\Windows\DiskCleanup\SilentCleanup", false)]
        [InlineData(@"\PrileVoCleanup", false)]
        [InlineData(@"\Other\PrileVo\Cleanup", false)]
        [InlineData(@"\PrileVo\WpsRemediation-S-1-5-21-1000", false)]
        [InlineData(@"PrileVo\Cleanup", false)]
        [InlineData("", false)]
        public void OnlyTheToolsOwnCleanupTasksAreLegacy(string taskName, bool legacy)
        {
            Assert.Equal(legacy, VersionPolicyClient.IsLegacyCleanupTaskName(taskName));
        }

        [Fact]
        public void CsvRowsKeepQuotedCommasAndSkipBlankLines()
        {
            var rows = VersionPolicyClient.ReadCsvRows("\"\\PrileVo\\Cleanup\",\"12/14/2026 3:00:00 AM\",\"Ready\"\r\n\r\n \"\\A, B\",\"N/A\",\"Disabled\"\n");

            Assert.Equal(2, rows.Count);
            Assert.Equal(new[] { @"\PrileVo\Cleanup", "12/14/2026 3:00:00 AM", "Ready" }, rows[0]);
            Assert.Equal(new[] { @"\A, B", "N/A", "Disabled" }, rows[1]);
        }
    }

    public class ZabbixConfigurationTests
    {
        private const string Config = "Server=zabbix.store.example\r\nServerActive=zabbix.store.example:10051\r\n"
            + "Hostname=Store-A-02\r\nHostMetadata=store-windows\r\nTimeout=30\r\n";

        [Fact]
        public void WriteKeepsACopyOfTheReplacedFileAndMatchesOnlyItsHost()
        {
            string dir = Path.Combine(Path.GetTempPath(), "zbx-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string conf = Path.Combine(dir, "zabbix_agent2.conf");
            try
            {
                Assert.False(ZabbixConfiguration.Matches(conf, "Store-A-02"));
                Assert.Equal("", ZabbixConfiguration.Write(conf, "Store-A-02", Config));
                Assert.True(ZabbixConfiguration.Matches(conf, "Store-A-02"));
                Assert.False(ZabbixConfiguration.Matches(conf, "Store-A-03"));

                string newer = Config.Replace("Store-A-02", "Store-A-03");
                string backup = ZabbixConfiguration.Write(conf, "Store-A-03", newer);

                Assert.Equal(Config, File.ReadAllText(backup));
                Assert.Equal(newer, File.ReadAllText(conf));
                Assert.True(ZabbixConfiguration.Matches(conf, "Store-A-03"));
            }
            finally { Directory.Delete(dir, true); }
        }

        [Theory]
        [InlineData("Server=zabbix.store.example", "Server=zabbix.other.example")]
        [InlineData("HostMetadata=store-windows", "# HostMetadata=store-windows")]
        [InlineData("Hostname=Store-A-02", "# Hostname=Store-A-02")]
        public void ConfigWithoutTheToolsSettingsDoesNotMatch(string setting, string replacement)
        {
            string conf = Path.GetTempFileName();
            try
            {
                File.WriteAllText(conf, Config.Replace(setting, replacement));
                Assert.False(ZabbixConfiguration.Matches(conf, "Store-A-02"));
            }
            finally { File.Delete(conf); }
        }
    }
}
