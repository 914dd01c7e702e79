using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceProcess;
using System.Text;

namespace MelnoZo {
    // Writes and checks the Zabbix Agent 2 config that ReadinessEngine.ConfigureZabbixAgent
    // builds, and keeps the agent's service running.
    static class ZabbixConfiguration {
        // Besides Hostname, the settings that tie the agent to the store's server.
        private static readonly string[][] ServerSettings = {
            new[] { "Server", "zabbix.store.example" },
            new[] { "ServerActive", "zabbix.store.example:10051" },
            new[] { "HostMetadata", "store-windows" }
        };

        // Returns the path of the copy kept of the replaced file, or "" when there was none.
        public static string Write(string confPath, string hostName, string config) {
            string backupPath = "";
            if (File.Exists(confPath)) {
                backupPath = confPath + "." + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".bak";
                File.Copy(confPath, backupPath, true);
            }
            File.WriteAllText(confPath, config, new UTF8Encoding(false));
            return backupPath;
        }

        public static bool Matches(string confPath, string expectedHostName) {
            if (!File.Exists(confPath)) return false;
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string line in File.ReadAllLines(confPath)) {
                string trimmed = line.Trim();
                int idx = trimmed.IndexOf('=');
                if (idx <= 0 || trimmed.StartsWith("#", StringComparison.Ordinal)) continue;
                values[trimmed.Substring(0, idx).Trim()] = trimmed.Substring(idx + 1).Trim();
            }
            string value;
            if (!values.TryGetValue("Hostname", out value) || value != expectedHostName) return false;
            foreach (string[] setting in ServerSettings) {
                if (!values.TryGetValue(setting[0], out value) || value != setting[1]) return false;
            }
            return true;
        }

        public static void EnsureRunning(string serviceName, bool restart) {
            TimeSpan wait = TimeSpan.FromSeconds(30);
            using (ServiceController service = new ServiceController(serviceName)) {
                if (restart && service.Status != ServiceControllerStatus.Stopped) {
                    service.Stop();
                    service.WaitForStatus(ServiceControllerStatus.Stopped, wait);
                }
                if (service.Status != ServiceControllerStatus.Running) {
                    service.Start();
                    service.WaitForStatus(ServiceControllerStatus.Running, wait);
                }
            }
        }
    }
}
