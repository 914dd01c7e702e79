using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace MelnoZo.Tests
{
    public class WpsControlTests
    {
        private static WpsControlResult Apply(string root, int code, string output, bool forceClose, List<string> calls)
        {
            return WpsControl.Apply(root, (script, force, log) =>
            {
                calls.Add(script + " force=" + force);
                foreach (string line in output.Split('\n')) log(line);
                return code;
            }, line => { }, forceClose);
        }

        [Fact]
        public void RemovedAndConfiguredRunIsCompleteAndLeavesScriptsAndLog()
        {
            string root = Path.Combine(Path.GetTempPath(), "wps-" + Guid.NewGuid().ToString("N"));
            List<string> calls = new List<string>();
            try
            {
                WpsControlResult result = Apply(root, 0, "WPS_REMOVAL_EXIT=0 \nWPS_POLICY_CONFIGURED: ok", true, calls);

                Assert.True(result.Complete);
                Assert.Equal("REMOVED_OR_ABSENT | APPLOCKER_CONFIGURED | PILOT_TEST_REQUIRED", result.Status);
                Assert.Equal(new[] { Path.Combine(root, "WpsPolicy.ps1") + " force=True" }, calls);
                foreach (string name in new[] { "WpsPolicy.ps1", "wps_remediation.ps1", "Restore-WpsPolicy.ps1" })
                    Assert.True(new FileInfo(Path.Combine(root, name)).Length > 0, name);
                string lastLog = File.ReadAllText(Path.Combine(root, "wps-policy-last.log"));
                Assert.Contains(" ExitCode=0", lastLog);
                Assert.Contains("WPS_POLICY_CONFIGURED: ok", lastLog);
            }
            finally { Directory.Delete(root, true); }
        }

        [Theory]
        [InlineData(1, "WPS_REMOVAL_EXIT=1 \nWPS_POLICY_CONFIGURED: ok", "APPLOCKER_CONFIGURED | REMOVAL_PENDING")]
        [InlineData(2, "EXISTING_POLICY: 3 rules", "EXISTING_POLICY_MANUAL_MERGE")]
        [InlineData(3, "WPS_DEFERRED: wps open", "WPS_DEFERRED_SAVE_DOCUMENTS")]
        [InlineData(-1, "WPS_REMOVAL_EXIT=0 \nWPS_POLICY_CONFIGURED: ok", "WPS_TIMEOUT_OR_START_FAILED")]
        [InlineData(0, "WPS_REMOVAL_EXIT=01 \nWPS_POLICY_CONFIGURED: ok", "APPLOCKER_CONFIGURED | REMOVAL_PENDING")]
        public void OtherOutcomesAreNotComplete(int code, string output, string status)
        {
            string root = Path.Combine(Path.GetTempPath(), "wps-" + Guid.NewGuid().ToString("N"));
            try
            {
                WpsControlResult result = Apply(root, code, output, false, new List<string>());

                Assert.False(result.Complete);
                Assert.Equal(status, result.Status);
            }
            finally { Directory.Delete(root, true); }
        }
    }
}
