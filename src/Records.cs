namespace MelnoZo {
    // One row of the store list in data.enc.
    sealed class StoreRecord {
        public string DateExp { get; set; }
        public string Id { get; set; }
        public string StoreName { get; set; }
        public string AllowedIp { get; set; }
        public string PcName { get; set; }
    }

    sealed class WpsControlResult {
        public string Status { get; set; }
        public bool Complete { get; set; }
    }

    sealed class HardwareSupportCheck {
        public string CpuName { get; set; }
        public string CpuStatus { get; set; } = "UNKNOWN";
        public string MainName { get; set; }
        public string MainStatus { get; set; } = "UNKNOWN";
    }

    sealed class SystemDiskCheck {
        public int Number { get; set; }
        public string PartitionStyle { get; set; } = "UNKNOWN";
        public string Mbr2GptStatus { get; set; } = "UNKNOWN";
    }

    sealed class ZaloUserData {
        public string UserName { get; set; }
        public long SizeBytes { get; set; }
    }

    sealed class JunkInfo {
        public long WindowsUpdateCache { get; set; }
        public long WindowsTemp { get; set; }
        public long UserTemp { get; set; }
        public long ErrorReports { get; set; }
        public long CrashDumps { get; set; }
        public long WindowsOld { get; set; }
        public long Total { get; set; }
    }
}
