using System;
using System.Collections.Generic;

namespace MelnoZo {
    // Reads "schtasks /Query /FO CSV /NH" output and tells the cleanup tasks that the tool's
    // earlier deployments scheduled, to delete their own installer, from every other task.
    static class VersionPolicyClient {
        // The tool's own folders: Program Files\PrileVo, ProgramData\PrileVoSetup and
        // ProgramData\PrileVoStoreTool. Its tasks stand in a task folder of the same name.
        private static readonly string[] ToolFolders = { "PrileVo", "PrileVoSetup", "PrileVoStoreTool" };

        public static List<string[]> ReadCsvRows(string csv) {
            List<string[]> rows = new List<string[]>();
            foreach (string line in (csv ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)) {
                if (!string.IsNullOrWhiteSpace(line)) rows.Add(ReadinessEngine.ParseCsvLine(line.Trim()));
            }
            return rows;
        }

        // "\PrileVo\...\Cleanup..." is the tool's: the first folder is one of the tool's and the
        // task's own name speaks of cleanup. A task at the root or in any other folder never is.
        public static bool IsLegacyCleanupTaskName(string taskName) {
            string[] parts = (taskName ?? "").Trim().Split('\\');
            if (parts.Length < 3 || parts[0].Length != 0) return false;
            bool toolFolder = Array.Exists(ToolFolders,
                folder => string.Equals(folder, parts[1], StringComparison.OrdinalIgnoreCase));
            return toolFolder && parts[parts.Length - 1].IndexOf("Cleanup", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
