/*
 * Runs one pass of readiness checks on a store Windows PC and writes each finding as a string
 * field in a shared report dictionary, alongside a timestamped log. RunFullScan fixes the order of
 * steps: machine identity, store lookup (which downloads and decrypts a store list and may rename
 * the PC), Windows edition and licence, Windows 11 hardware rules, disk use by chat data and junk,
 * install and configuration of the monitoring agent and remote-access host, WPS removal, and
 * verdicts. Later steps read earlier fields back through GetReport, so reordering the calls
 * changes the results. SubmitGoogleForm then posts the collected fields to a form endpoint.
 * Machine facts come from WMI, the registry and child processes started through RunProcessCapture.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Management;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace MelnoZo {
    // ════════════════════════════════════════════════════
    //  Core engine — NO forms dependency
    // ════════════════════════════════════════════════════
    sealed class ReadinessEngine {
        /// <summary>
        /// Integer release number exposed to callers; the report and the form carry ToolVersion
        /// instead.
        /// </summary>
        public const int ReleaseVersion = 21;

        // ── Constants ──
        public const string ToolVersion = "2026.12.08-readiness-v21";
        /// <summary>
        /// Assignment ID that AssignTeamViewerHost passes to the client's assignment command when
        /// the host has no owner yet.
        /// </summary>
        private const string TeamViewerAssignmentId = "TEAMVIEWER_ASSIGNMENT_ID_PLACEHOLDER";
        /// <summary>
        /// Default form endpoint; a non-null REPORT_FORM_URL environment variable replaces it in
        /// SubmitGoogleForm.
        /// </summary>
        private const string GoogleFormResponseUrl = "https://docs.google.com/forms/d/e/GOOGLE_FORM_ID_PLACEHOLDER/formResponse";
        /// <summary>
        /// Form field keys: SubmitGoogleForm uses each constant as one POST key and pairs it with
        /// one report field, so each key must name the matching field of the target form.
        /// </summary>
        private const string EntryRunId = "entry.807391979";
        private const string EntryToolVersion = "entry.660052027";
        private const string EntryTimestamp = "entry.1351984979";
        private const string EntryStoreId = "entry.278307493";
        private const string EntryStoreName = "entry.144758766";
        private const string EntryPcName = "entry.490080274";
        private const string EntryPublicIp = "entry.2118187350";
        private const string EntryUserName = "entry.504899022";
        private const string EntryIsAdmin = "entry.369464761";
        private const string EntryMoboUuid = "entry.1045767303";
        private const string EntryBiosSerial = "entry.1348399191";
        private const string EntryWindowsCurrent = "entry.567798232";
        private const string EntryEditionId = "entry.1842998713";
        private const string EntryActiveStatus = "entry.1405241540";
        private const string EntryLicenseChannel = "entry.954010881";
        private const string EntryPartialKey = "entry.225212511";
        private const string EntryMachineModel = "entry.64119901";
        private const string EntryCpuModel = "entry.1815745163";
        private const string EntryCpuVerdict = "entry.3650198";
        private const string EntryMainboard = "entry.111213792";
        private const string EntryMainVerdict = "entry.1615640517";
        private const string EntryRamGb = "entry.1994571173";
        private const string EntryFirmware = "entry.1126770468";
        private const string EntrySecureBoot = "entry.1648287483";
        private const string EntryTpm = "entry.889627650";
        private const string EntryDiskFormat = "entry.2112692762";
        private const string EntryMbr2Gpt = "entry.547380176";
        private const string EntryDiskTotalGb = "entry.974677170";
        private const string EntryDiskFreeGb = "entry.701558617";
        private const string EntryZaloDetail = "entry.847198835";
        private const string EntryZaloTotalGb = "entry.506494223";
        private const string EntryJunkGb = "entry.309157032";
        private const string EntryWin11Verdict = "entry.2038414976";
        private const string EntryActivationVerdict = "entry.1183920638";
        private const string EntryActionGuide = "entry.2118798056";
        private const string EntryOverallStatus = "entry.216191075";
        private const string EntryLogSummary = "entry.1585000671";
        private const string EntryZabbixStatus = "entry.1137373098";
        private const string EntryZabbixHostname = "entry.621033878";
        private const string EntryTeamViewerStatus = "entry.533016140";
        private const string EntryTeamViewerId = "entry.540149398";
        private const string EntryTeamViewerAlias = "entry.130303148";
        private const string EntryPcNameAfter = "entry.365358530";
        /// <summary>
        /// The Drive file that holds the encrypted store list; both download URLs below are built
        /// from this one ID.
        /// </summary>
        private const string DriveFileId = "DRIVE_FILE_ID_PLACEHOLDER";
        /// <summary>
        /// Tried second in each round by LoadStoreRecords; the usercontent URL below is tried
        /// first, and both are bypassed when STORE_DATA_URL is set.
        /// </summary>
        private const string CsvUrl = "https://drive.google.com/uc?export=download&id=" + DriveFileId;
        private const string CsvUrlFallback = "https://drive.usercontent.google.com/download?id=" +
            DriveFileId + "&export=download&confirm=t";

        // ── State ──
        private readonly Dictionary<string, string> _report = new Dictionary<string, string>();
        /// <summary>
        /// Every line passed to Log, in order; SubmitGoogleForm joins the whole list into the "Log
        /// tom tat" field.
        /// </summary>
        private readonly List<string> _logLines = new List<string>();
        /// <summary>
        /// Raised synchronously from Log on the thread that logged, once per line, after the line
        /// is stored and printed.
        /// </summary>
        public event Action<string> OnLog;
        /// <summary>
        /// First 12 hex characters of a new GUID, fixed for the life of this engine; it goes into
        /// the report and into the MSI log file name.
        /// </summary>
        private readonly string _runId = Guid.NewGuid().ToString("N").Substring(0, 12);
        /// <summary>
        /// The three custom store values come from SetCustomStoreInfo; an empty ID means look the
        /// store up by public IP, an empty PC name means derive it from the store name.
        /// </summary>
        private string _customStoreId = "";
        private string _customStoreName = "";
        private string _customStorePcName = "";
        /// <summary>
        /// Position of this PC within its store; kept at 1 or more so the rename suffix, the agent
        /// hostname and the remote-access alias treat 1 as a single machine.
        /// </summary>
        private int _pcNumber = 1;
        /// <summary>
        /// Cached result of GetExpectedZabbixHostname so installing and configuring in one run use
        /// the same random suffix; SetCustomStoreInfo clears it.
        /// </summary>
        private string _zabbixHostname = "";
        /// <summary>
        /// Null until RunFullScan reaches the WPS step; DetermineVerdicts checks for null before
        /// using it.
        /// </summary>
        private WpsControlResult _wpsResult;
        /// <summary>
        /// Handed to WpsControl.Apply, so the caller has to set it before calling RunFullScan.
        /// </summary>
        public bool WpsCloseDocumentsConfirmed { get; set; }

        /// <summary>
        /// Native firmware query; CheckWindows11Hardware treats a true return with type 2 as UEFI
        /// and everything else as legacy.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetFirmwareType", SetLastError = true)]
        private static extern bool GetFirmwareType(out uint firmwareType);

        // ════════════════════════════════════════════════════
        //  Public API
        // ════════════════════════════════════════════════════
        public void SetCustomStoreInfo(string storeId, string storeName, string pcNameInDb, int pcNumber) {
            // Null inputs become "" so the IsNullOrEmpty checks in later steps behave the same for
            // null and empty.
            _customStoreId = storeId ?? "";
            _customStoreName = storeName ?? "";
            _customStorePcName = pcNameInDb ?? "";
            // Zero or negative numbers are treated as PC 1, the single-machine case with no
            // suffix.
            _pcNumber = pcNumber > 0 ? pcNumber : 1;
            // Clears the cached agent hostname because it was built from the previous store name
            // and PC number.
            _zabbixHostname = "";
        }

        /// <summary>
        /// An exception thrown by CollectStoreIdentity, when the store list cannot be loaded, is
        /// not caught here, so the scan stops before renaming, installs or verdicts; the later
        /// steps catch their own errors and record them in the report.
        /// </summary>
        public void RunFullScan() {
            Log("=== BAT DAU KIEM TRA CAU HINH ===");
            Log("Tool version: " + ToolVersion);
            Log("Run ID: " + _runId);
            // Runs before anything else so scheduled cleanup tasks left on the machine are removed
            // even if a later step throws.
            CancelLegacyDeploymentCleanup();

            SetReport("Run ID", _runId);
            SetReport("Tool Version", ToolVersion);
            // Local time, no time zone, in a sortable format; it is sent to the form unchanged.
            SetReport("Thoi gian chay", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

            // [1] Machine & store identity + PC rename
            Log("--- [1/6] Dinh danh may, Cua hang & Dong bo Ten PC ---");
            // Must come first: CollectStoreIdentity matches the store by the "Public IP WAN" field
            // this step writes.
            CollectMachineIdentity();
            // Must run before the rename, which builds the target name from the store values held
            // in the fields set by SetCustomStoreInfo.
            CollectStoreIdentity();
            // A successful rename only takes effect after restart, so Environment.MachineName
            // still returns the old name for the rest of this run.
            CheckAndRenameComputerIfNeeded();

            // [2] Windows info
            Log("--- [2/6] Kiem tra He dieu hanh Windows ---");
            // Fills the Windows version, edition and licence fields that DetermineVerdicts reads
            // back.
            CollectWindowsInfo();

            // [3] Hardware
            Log("--- [3/6] Kiem tra Phan cung he thong ---");
            // The hardware verdict stays local and is handed straight to DetermineVerdicts instead
            // of being stored in the report.
            string win11Hardware = CheckWindows11Hardware();

            // [4] Zalo & Junk
            Log("--- [4/6] Quet Dung luong Zalo & Rac o C ---");
            // Writes the free-space, junk and chat-data fields that BuildUpgradeActionPlan uses to
            // size its cleanup steps.
            ScanZaloAndJunk();

            // [5] Management software
            Log("--- [5/6] Kiem tra & Tu dong cai dat Zabbix / TeamViewer ---");
            // Installs or reconfigures the monitoring agent and the remote-access host; each
            // sub-step logs and records its own failures.
            EnsureManagementSoftwareInstalled();

            Log("--- Go WPS va cau hinh chan cai/chay lai ---");
            // The engine's Log is passed as the callback so WPS messages go into the same log list
            // and OnLog stream.
            _wpsResult = WpsControl.Apply(Log, WpsCloseDocumentsConfirmed);
            SetReport("Trang thai WPS", _wpsResult.Status);
            Log("Ket qua WPS: " + _wpsResult.Status);

            // [6] Summary
            Log("--- [6/6] Tong hop danh gia & Huong xu ly ---");
            // Runs last because it reads nearly every earlier report field plus the stored WPS
            // result.
            DetermineVerdicts(win11Hardware);

            Log("=== KIEM TRA HOAN TAT ===");
        }

        /// <summary>
        /// Returns the internal dictionary itself, not a copy, so caller edits show up in later
        /// GetReport calls and in the form submission.
        /// </summary>
        public Dictionary<string, string> GetReport() { return _report; }
        /// <summary>
        /// Returns the live log list; lines added by later Log calls appear in it.
        /// </summary>
        public List<string> GetLogLines() { return _logLines; }

        // ════════════════════════════════════════════════════
        //  1. Machine & store identity
        // ════════════════════════════════════════════════════
        private void CollectMachineIdentity() {
            // Collects the fields that identify the machine: name, user, admin state, public IP,
            // board UUID, BIOS serial and maker/model.
            string pcName = Environment.MachineName;
            SetReport("PC Name", pcName);
            Log("Ten may: " + pcName);

            string userName = Environment.UserName;
            SetReport("User dang dang nhap", userName);
            // Checks the current token's role; without elevation this reports No even for a member
            // of the Administrators group.
            bool isAdmin = IsAdministrator();
            SetReport("Co quyen Admin", isAdmin ? "Yes" : "No");
            Log("Quyen Admin: " + (isAdmin ? "Co" : "Khong"));

            // "UNKNOWN" on any failure, and that text matches no store IP, so the lookup then
            // falls through to the unmapped case.
            string publicIp = GetPublicIP();
            SetReport("Public IP WAN", publicIp);
            Log("IP WAN: " + publicIp);

            // GetWmiValue yields "UNKNOWN" when no instance has a non-blank value, so these fields
            // are never empty.
            string uuid = GetWmiValue("Win32_ComputerSystemProduct", "UUID");
            SetReport("Motherboard UUID", uuid);
            Log("Motherboard UUID: " + uuid);

            string biosSerial = GetWmiValue("Win32_BIOS", "SerialNumber");
            SetReport("BIOS Serial", biosSerial);
            Log("BIOS Serial: " + biosSerial);

            string manufacturer = GetWmiValue("Win32_ComputerSystem", "Manufacturer");
            string model = GetWmiValue("Win32_ComputerSystem", "Model");
            // Trim removes the gap when one part is empty; when both lookups fail the result is
            // "UNKNOWN UNKNOWN".
            string machineModel = (manufacturer + " " + model).Trim();
            SetReport("Hang va Model may", machineModel);
            Log("Hang/Model: " + machineModel);
        }

        private void CollectStoreIdentity() {
            // Reads the IP written by CollectMachineIdentity; empty if that step has not run.
            string publicIp = GetReport("Public IP WAN");
            string storeId = _customStoreId;
            string storeName = _customStoreName;

            // A preset store ID skips the download entirely; a missing ID or the "UNKNOWN"
            // sentinel forces the IP lookup.
            if (string.IsNullOrEmpty(storeId) || storeId == "UNKNOWN") {
                try {
                    List<StoreRecord> records = LoadStoreRecords();
                    foreach (StoreRecord r in records) {
                        // Exact string match after trimming spaces and trailing dots from the
                        // stored IP; the first matching row wins, so duplicate IP rows resolve to
                        // the earlier one.
                        if (NormalizeIp(r.AllowedIp) == publicIp) {
                            storeId = r.Id; storeName = r.StoreName; break;
                        }
                    }
                } catch (Exception ex) {
                    Log("Khong tai duoc du lieu cua hang: " + ex.Message);
                    // Rethrown on purpose so RunFullScan aborts rather than carrying on as an
                    // unmapped store when the list itself could not be read.
                    throw new InvalidOperationException(
                        "Khong the tiep tuc vi khong tai duoc data.enc. Vui long lien he Admin.", ex);
                }
            }

            // Also reached when the list loaded but no row matched; the two sentinel values
            // written here are the ones BuildZabbixHostname and BuildTeamViewerAlias test for.
            if (string.IsNullOrEmpty(storeId)) {
                storeId = "UNKNOWN"; storeName = "Chua map IP cua hang";
                Log("IP chua nam trong danh sach cua hang.");
            } else {
                Log("Cua hang: " + storeId + " - " + storeName +
                    (_pcNumber > 1 ? " (May " + _pcNumber + ")" : ""));
            }
            SetReport("ID Cua hang", storeId);
            SetReport("Ten Cua hang", storeName);
        }

        // ════════════════════════════════════════════════════
        //  Rename PC in C# — WMI Rename idempotent
        // ════════════════════════════════════════════════════
        private static string RemoveDiacritics(string text) {
            // Blank or null input yields "", which CheckAndRenameComputerIfNeeded reads as "no
            // name to apply".
            if (string.IsNullOrWhiteSpace(text)) return "";
            // FormD splits accented letters into a base letter plus combining marks, which the
            // loop drops; e.g. "Hàng" becomes "Hang".
            string normalized = text.Normalize(NormalizationForm.FormD);
            StringBuilder sb = new StringBuilder();
            foreach (char c in normalized) {
                UnicodeCategory uc = CharUnicodeInfo.GetUnicodeCategory(c);
                if (uc != UnicodeCategory.NonSpacingMark) sb.Append(c);
            }
            // FormC recomposes what is left; đ and Đ are separate letters rather than d plus a
            // mark, so they survive the loop and are replaced by hand.
            return sb.ToString().Normalize(NormalizationForm.FormC).Replace("đ", "d").Replace("Đ", "D");
        }

        private void CheckAndRenameComputerIfNeeded() {
            // A PC name from the store data wins; otherwise the name is built from the store name
            // with accents and spaces removed.
            string pcBase = _customStorePcName;
            if (string.IsNullOrWhiteSpace(pcBase)) {
                string clean = RemoveDiacritics(_customStoreName ?? "").Replace(" ", "");
                // Capped at 13 characters so a two-digit PC suffix still fits the 15-character
                // limit; e.g. "CuaHangBenThanhMoi" becomes "CuaHangBenTha".
                pcBase = clean.Length > 13 ? clean.Substring(0, 13) : clean;
            }
            // No data name and no store name means there is nothing to compare with, so the
            // machine keeps its name and no rename fields are written.
            if (string.IsNullOrWhiteSpace(pcBase)) return;
            string targetName = pcBase.Trim();
            // Only PCs numbered 2 and up get a suffix: base "CuaHangA" with PC 3 becomes
            // "CuaHangA03"; a 20-character base is first cut to 13 so "…" plus "03" is 15.
            if (_pcNumber > 1) {
                if (targetName.Length > 13) targetName = targetName.Substring(0, 13);
                targetName = targetName + _pcNumber.ToString("00");
            }
            // Covers a data PC name longer than 15 with PC 1, where no suffix cut was applied.
            if (targetName.Length > 15) targetName = targetName.Substring(0, 15);

            string hostName = Environment.MachineName;
            // Recorded even when invalid so BuildTeamViewerAlias and the form can see the intended
            // name.
            SetReport("Ten may theo file data", targetName);

            // Characters outside A-Z, a-z, 0-9 and hyphen, or an all-digit name, stop the rename
            // here; the current name is reported as the post-rename name.
            if (!IsValidWindowsComputerName(targetName)) {
                Log("Ten may (PC Name): Data khong hop le [" + targetName +
                    "]. Chi chap nhan A-Z, 0-9, dau '-' va toi da 15 ky tu. Bo qua doi ten.");
                SetReport("Doi ten PC", "invalid_data");
                SetReport("Ten may sau khi doi", hostName);
                return;
            }

            // Windows names compare case-insensitively, so "cuahanga" already matches "CUAHANGA"
            // and no rename is attempted.
            if (string.Equals(hostName, targetName, StringComparison.OrdinalIgnoreCase)) {
                Log("Ten may (PC Name): Da dung voi data (" + hostName + "), bo qua buoc doi ten.");
                SetReport("Doi ten PC", "skipped_matched");
                return;
            }

            Log("Ten may (PC Name): Hien tai [" + hostName + "] != Data [" + targetName +
                "] -> Dang tien hanh doi ten...");
            try {
                // The WMI object path quotes the current host name, which passed Windows naming
                // rules so it holds no quote.
                string wmiPath = "Win32_ComputerSystem.Name='" + hostName + "'";
                using (ManagementObject computer = new ManagementObject(wmiPath)) {
                    ManagementBaseObject inParams = computer.GetMethodParameters("Rename");
                    inParams["Name"] = targetName;
                    ManagementBaseObject outParams = computer.InvokeMethod("Rename", inParams, null);
                    // ReturnValue 0 means the rename was accepted; any other code is stored as
                    // "failed_<code>" and the post-rename field is left unset, so the form falls
                    // back to the data name.
                    uint retVal = (uint)outParams.Properties["ReturnValue"].Value;
                    if (retVal == 0) {
                        Log("-> DA DOI TEN MAY THANH CONG SANG: " + targetName +
                            " (Can restart de ap dung).");
                        SetReport("Doi ten PC", "success");
                        // Flags that a restart is still needed before the new name is in effect.
                        SetReport("Can restart", "yes");
                        SetReport("Ten may sau khi doi", targetName);
                    } else {
                        Log("-> Doi ten may that bai. Ma loi WMI: " + retVal);
                        SetReport("Doi ten PC", "failed_" + retVal);
                    }
                }
            } catch (Exception ex) {
                Log("-> Loi khi goi ham doi ten may: " + ex.Message);
                SetReport("Doi ten PC", "failed_exception");
            }
        }

        /// <summary>
        /// Accepts 1–15 letters, digits and hyphens but not all digits: "PC-01" and "A123" pass,
        /// "123" and "PC_01" fail.
        /// </summary>
        private static bool IsValidWindowsComputerName(string value) {
            if (string.IsNullOrWhiteSpace(value) || value.Length > 15) return false;
            if (!Regex.IsMatch(value, @"^[A-Za-z0-9-]+$")) return false;
            return !Regex.IsMatch(value, @"^[0-9]+$");
        }

        // ════════════════════════════════════════════════════
        //  2. Windows info
        // ════════════════════════════════════════════════════
        private void CollectWindowsInfo() {
            // Reads each value independently, so a failure in one lookup leaves that field
            // "Unknown" or empty without affecting the others.
            string win = GetCurrentWindowsVersion();
            SetReport("Windows hien tai", win);
            Log("Windows: " + win);

            string editionId = GetWindowsEditionId();
            SetReport("Windows Edition ID", editionId);

            string activation = GetActivationStatus();
            SetReport("Trang thai Active", activation);

            string licenseChannel = GetLicenseChannel();
            SetReport("Kenh License", licenseChannel);

            string partialKey = GetPartialProductKey();
            SetReport("5 so cuoi Key", partialKey);
        }

        /// <summary>
        /// Builds a label such as "Windows 10 Pro 22H2 (Build 19045.4291)" from the CurrentVersion
        /// registry values; "Unknown" if the key is missing or reading throws.
        /// </summary>
        private string GetCurrentWindowsVersion() {
            try {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(
                        @"SOFTWARE\Microsoft\Windows NT\CurrentVersion")) {
                    if (key == null) return "Unknown";
                    string product = Convert.ToString(key.GetValue("ProductName"));
                    string display = Convert.ToString(key.GetValue("DisplayVersion"));
                    string buildText = Convert.ToString(key.GetValue("CurrentBuildNumber"));
                    string ubr = Convert.ToString(key.GetValue("UBR"));
                    int build = 0;
                    // A missing or non-numeric build leaves build at 0, so no Windows 11 rewrite
                    // happens.
                    Int32.TryParse(buildText, out build);
                    string result = product;
                    // Build 22000 or later is relabelled because DetermineVerdicts classifies the
                    // OS by searching this text for "Windows 10" or "Windows 11": "Windows 10 Pro"
                    // at build 22631 becomes "Windows 11 Pro".
                    if (build >= 22000) {
                        result = result.Replace("Windows 10", "Windows 11");
                    }
                    if (!string.IsNullOrEmpty(display)) result = result + " " + display;
                    if (!string.IsNullOrEmpty(buildText)) {
                        result = result + " (Build " + buildText;
                        // UBR is appended as the revision after a dot; when CurrentBuildNumber is
                        // absent neither is shown.
                        if (!string.IsNullOrEmpty(ubr)) result = result + "." + ubr;
                        result = result + ")";
                    }
                    return result;
                }
            } catch { return "Unknown"; }
        }

        private string GetWindowsEditionId() {
            try {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(
                        @"SOFTWARE\Microsoft\Windows NT\CurrentVersion")) {
                    // EditionID is the short edition code such as "Professional" or "Core";
                    // DetermineVerdicts and BuildUpgradeActionPlan match on it.
                    return key == null ? "" : Convert.ToString(key.GetValue("EditionID"));
                }
            } catch { return ""; }
        }

        // Activation: Licensed / Unlicensed / Unknown
        private string GetActivationStatus() {
            // Takes the first Windows licensing product that has a partial key, which is how the
            // installed product is told apart from the other listed products; LicenseStatus 1 maps
            // to Licensed, any other value to Unlicensed.
            try {
                using (ManagementObjectSearcher s = new ManagementObjectSearcher(
                        "SELECT LicenseStatus, PartialProductKey FROM SoftwareLicensingProduct WHERE Name LIKE 'Windows%'")) {
                    foreach (ManagementObject mo in s.Get()) {
                        object pk = mo["PartialProductKey"];
                        if (pk != null && !string.IsNullOrWhiteSpace(pk.ToString())) {
                            object status = mo["LicenseStatus"];
                            return (status != null && Convert.ToInt32(status) == 1) ? "Licensed" : "Unlicensed";
                        }
                    }
                }
            } catch { }
            // Reached when no product has a key or the WMI query throws.
            return "Unknown";
        }

        /// <summary>
        /// Maps the installed product's description to a channel name; RETAIL is tested before OEM,
        /// then VOLUME, then MAK, and the first hit decides.
        /// </summary>
        private string GetLicenseChannel() {
            try {
                using (ManagementObjectSearcher s = new ManagementObjectSearcher(
                        "SELECT Description, PartialProductKey FROM SoftwareLicensingProduct WHERE Name LIKE 'Windows%'")) {
                    foreach (ManagementObject mo in s.Get()) {
                        object pk = mo["PartialProductKey"];
                        if (pk != null && !string.IsNullOrWhiteSpace(pk.ToString())) {
                            string desc = Convert.ToString(mo["Description"]);
                            if (desc.IndexOf("RETAIL", StringComparison.OrdinalIgnoreCase) >= 0) return "Retail";
                            if (desc.IndexOf("OEM", StringComparison.OrdinalIgnoreCase) >= 0) return "OEM";
                            if (desc.IndexOf("VOLUME", StringComparison.OrdinalIgnoreCase) >= 0) return "Volume";
                            // Only reached when the text has MAK but not VOLUME, since a
                            // description containing both already returned "Volume".
                            if (desc.IndexOf("MAK", StringComparison.OrdinalIgnoreCase) >= 0) return "Volume_MAK";
                            // An unrecognised description is stored itself, cut to 60 characters.
                            return desc.Length > 60 ? desc.Substring(0, 60) : desc;
                        }
                    }
                }
            } catch { }
            return "Unknown";
        }

        /// <summary>
        /// Returns the first non-blank partial key among Windows products, or "" when none is set
        /// or WMI fails.
        /// </summary>
        private string GetPartialProductKey() {
            try {
                using (ManagementObjectSearcher s = new ManagementObjectSearcher(
                        "SELECT PartialProductKey FROM SoftwareLicensingProduct WHERE Name LIKE 'Windows%'")) {
                    foreach (ManagementObject mo in s.Get()) {
                        string k = Convert.ToString(mo["PartialProductKey"]);
                        if (!string.IsNullOrWhiteSpace(k)) return k;
                    }
                }
            } catch { }
            return "";
        }

        // Win11 hardware check — messages adapted for store staff
        private string CheckWindows11Hardware() {
            // Each check adds a text line to one of three lists; the verdict cascade below and its
            // helper methods classify those lines by their leading words, so editing a message's
            // opening text changes the verdict.
            List<string> failed = new List<string>();
            List<string> passed = new List<string>();
            List<string> warnings = new List<string>();

            // Name and list-based status of CPU and mainboard, used for reporting and later to
            // tell a missing TPM on a PTT-capable board from one on an old board.
            HardwareSupportCheck support = GetHardwareSupportCheck();
            SetReport("Model CPU", support.CpuName);
            SetReport("Danh gia CPU", support.CpuStatus);
            SetReport("Mainboard", support.MainName);
            SetReport("Danh gia Mainboard", support.MainStatus);

            // A CPU matching neither list only adds a warning here; it cannot on its own produce a
            // failure.
            if (support.CpuStatus == "UNKNOWN") {
                warnings.Add("CPU chua nam trong danh sach CPU cua hang; can Admin kiem tra");
            }

            // CPU
            try {
                // Only the first processor instance is judged, hence the break.
                using (ManagementObjectSearcher s = new ManagementObjectSearcher(
                        "SELECT NumberOfCores, MaxClockSpeed, AddressWidth FROM Win32_Processor")) {
                    foreach (ManagementObject mo in s.Get()) {
                        int cores = Convert.ToInt32(mo["NumberOfCores"] ?? 0);
                        int mhz = Convert.ToInt32(mo["MaxClockSpeed"] ?? 0);
                        int width = Convert.ToInt32(mo["AddressWidth"] ?? 0);
                        // Minimums checked: at least 2 cores, 1000 MHz and a 64-bit address width;
                        // e.g. 4 cores, 3000 MHz, 64 passes.
                        if (cores >= 2 && mhz >= 1000 && width >= 64) {
                            passed.Add("CPU " + cores + " cores, " + mhz + " MHz, " + width + "-bit");
                        } else {
                            failed.Add("CPU can >= 2 cores, >= 1 GHz, 64-bit (hien tai: " +
                                cores + "c/" + mhz + "MHz/" + width + "bit)");
                        }
                        break;
                    }
                }
            } catch (Exception ex) { failed.Add("Khong doc duoc CPU: " + ex.Message); }

            // RAM
            try {
                using (ManagementObjectSearcher s = new ManagementObjectSearcher(
                        "SELECT TotalPhysicalMemory FROM Win32_ComputerSystem")) {
                    foreach (ManagementObject mo in s.Get()) {
                        // TotalPhysicalMemory is the usable total reported by Windows and is what
                        // the report shows.
                        ulong bytes = Convert.ToUInt64(mo["TotalPhysicalMemory"] ?? 0UL);
                        string gb = FormatGiB(bytes);
                        SetReport("RAM (GB)", gb);
                        // TotalPhysicalMemory leaves out memory that the firmware reserves, so 4 GB
                        // installed reads a little less; the installed modules decide when they hold more.
                        ulong installed = 0;
                        using (ManagementObjectSearcher m = new ManagementObjectSearcher("SELECT Capacity FROM Win32_PhysicalMemory")) {
                            foreach (ManagementObject module in m.Get()) installed += Convert.ToUInt64(module["Capacity"] ?? 0UL);
                        }
                        // Either figure reaching 4 GiB passes, so 4 GiB installed with 3.8 GiB
                        // usable still passes through the module sum.
                        if (Math.Max(bytes, installed) >= 4UL * 1024 * 1024 * 1024) {
                            passed.Add("RAM " + gb);
                        } else {
                            failed.Add("RAM can >= 4 GB (hien tai: " + gb + ")");
                        }
                        break;
                    }
                }
            } catch (Exception ex) { failed.Add("Khong doc duoc RAM: " + ex.Message); }

            // Storage
            try {
                // Drive of the system directory, e.g. "C:\" trimmed to "C:", which is the DeviceID
                // form Win32_LogicalDisk uses.
                string systemRoot = Path.GetPathRoot(Environment.SystemDirectory).TrimEnd('\\');
                using (ManagementObjectSearcher s = new ManagementObjectSearcher(
                        "SELECT Size, FreeSpace FROM Win32_LogicalDisk WHERE DeviceID='" +
                        systemRoot.Replace("'", "''") + "'")) {
                    foreach (ManagementObject mo in s.Get()) {
                        ulong sizeBytes = Convert.ToUInt64(mo["Size"] ?? 0UL);
                        ulong freeBytes = Convert.ToUInt64(mo["FreeSpace"] ?? 0UL);
                        string sizeGb = FormatGiB(sizeBytes);
                        string freeGb = FormatGiB(freeBytes);
                        SetReport("Tong dung luong O C (GB)", sizeGb);
                        SetReport("O C con trong (GB)", freeGb);
                        Log("O C: Tong=" + sizeGb + ", Trong=" + freeGb);

                        // Capacity under 64 GiB is a hard failure; ContainsHardHardwareFailure
                        // looks for this message's "O he thong can" start.
                        if (sizeBytes < 64UL * 1024 * 1024 * 1024) {
                            failed.Add("O he thong can >= 64 GB (hien tai: " + sizeGb + ")");
                        } else {
                            passed.Add("O he thong " + systemRoot + " " + sizeGb);
                        }

                        // Free space is banded: 40 GB or more passes, 30 to below 40 warns, below
                        // 30 fails; e.g. 35.2 GB warns.
                        double freeGbNum = freeBytes / 1024.0 / 1024 / 1024;
                        if (freeGbNum >= 40) {
                            passed.Add("Dung luong trong " + freeGb + " (>= 40 GB: Dat chuan in-place upgrade)");
                        } else if (freeGbNum >= 30) {
                            warnings.Add("Dung luong trong " + freeGb + " (30-39 GB: Canh bao sat nguong)");
                        } else {
                            // Every free-space message starts with "Dung luong trong", which
                            // OnlyDiskSpaceWarnings and OnlyDiskSpaceFailures use to let the
                            // hardware verdict stay READY on space alone.
                            failed.Add("Dung luong trong " + freeGb + " (< 30 GB: Thieu dung luong de in-place upgrade)");
                        }
                        break;
                    }
                }
            } catch (Exception ex) { failed.Add("Khong doc duoc o dia: " + ex.Message); }

            // Firmware: UEFI vs BIOS
            uint firmwareType;
            // A failed call and any type other than 2 both count as legacy BIOS.
            bool isUefi = GetFirmwareType(out firmwareType) && firmwareType == 2;
            SetReport("Firmware", isUefi ? "UEFI" : "Legacy BIOS");
            if (isUefi) { passed.Add("Firmware UEFI"); }
            else { failed.Add("Can firmware UEFI (hien tai Legacy BIOS hoac khong xac dinh)"); }

            // Secure Boot
            string secureBoot = "Not Capable";
            try {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(
                        @"SYSTEM\CurrentControlSet\Control\SecureBoot\State")) {
                    if (key != null) {
                        object val = key.GetValue("UEFISecureBootEnabled");
                        // A value other than 1 on a UEFI machine means Secure Boot exists but is
                        // off; on a non-UEFI machine the default stays.
                        if (val != null && Convert.ToInt32(val) == 1) secureBoot = "Enabled";
                        else if (isUefi) secureBoot = "Disabled (capable)";
                    }
                }
            } catch { }
            SetReport("Secure Boot", secureBoot);
            // "Disabled (capable)" counts as a pass because it can be switched on in firmware;
            // only "Not Capable" fails, with a message starting "Can firmware UEFI".
            if (secureBoot == "Enabled") { passed.Add("Secure Boot bat"); }
            else if (secureBoot.Contains("capable")) { passed.Add("Secure Boot co the bat (dang tat)"); }
            else { failed.Add("Can firmware UEFI co Secure Boot"); }

            // TPM
            string tpmStatus = GetTpm2Status();
            // READY passes; NOT_READY fails; any unknown result is only a warning.
            SetReport("TPM 2.0", tpmStatus);
            if (tpmStatus == "READY") { passed.Add("TPM 2.0 bat"); }
            else if (tpmStatus == "ABSENT") {
                // Missing TPM is judged by the board: a PTT-capable board warns (turn it on in
                // BIOS), an unlisted board warns, and a listed legacy board fails with the
                // hard-failure text "Khong tim thay TPM 2.0".
                if (support.MainStatus == "SUPPORTED_PTT_ENABLE") {
                    warnings.Add("TPM 2.0 chua bat (Mainboard ho tro Intel PTT / AMD fTPM trong BIOS)");
                } else if (support.MainStatus == "UNKNOWN") {
                    warnings.Add("Khong tim thay TPM 2.0; can kiem tra BIOS");
                } else {
                    failed.Add("Khong tim thay TPM 2.0 (Mainboard doi cu)");
                }
            }
            else if (tpmStatus == "NOT_READY") { failed.Add("TPM 2.0 chua kich hoat"); }
            else { warnings.Add("Khong xac minh duoc TPM 2.0"); }

            // Disk
            SystemDiskCheck disk = GetSystemDiskCheck();
            // mbr2gpt validation only runs for MBR disks, so canMbr2Gpt can be true only when the
            // disk is MBR and validation succeeded.
            bool mbr = string.Equals(disk.PartitionStyle, "MBR", StringComparison.OrdinalIgnoreCase);
            bool canMbr2Gpt = mbr && string.Equals(disk.Mbr2GptStatus, "CAN_CONVERT", StringComparison.OrdinalIgnoreCase);
            SetReport("Dinh dang dia he thong", disk.PartitionStyle);
            SetReport("MBR2GPT", disk.Mbr2GptStatus);
            if (string.Equals(disk.PartitionStyle, "GPT", StringComparison.OrdinalIgnoreCase)) {
                // GPT passes; MBR and an unknown style are only warnings, but they steer the
                // verdict cascade below.
                passed.Add("Disk #" + disk.Number + " GPT");
            } else if (mbr) {
                warnings.Add("Disk #" + disk.Number + " MBR (MBR2GPT=" + disk.Mbr2GptStatus + ")");
            } else {
                warnings.Add("Khong xac minh duoc partition style");
            }

            // Verdict String
            string verdict;
            // First match wins, so the order is the rule: a listed unsupported CPU overrides
            // everything; hard failures come next; then the disk style, then a missing TPM judged
            // by board, then the counts and prefix helpers.
            if (support.CpuStatus == "UNSUPPORTED") {
                verdict = "NOT_SUPPORTED_CPU";
            } else if (ContainsHardHardwareFailure(failed)) {
                verdict = "NOT_SUPPORTED";
            } else if (canMbr2Gpt) {
                verdict = "NEEDS_MBR2GPT";
            } else if (mbr) {
                verdict = "NEEDS_REVIEW";
            } else if (tpmStatus == "ABSENT" && support.MainStatus == "SUPPORTED_PTT_ENABLE") {
                verdict = "NEEDS_BIOS";
            } else if (tpmStatus == "ABSENT" && support.MainStatus == "UNKNOWN") {
                verdict = "NEEDS_REVIEW";
            } else if (failed.Count == 0 && warnings.Count == 0) {
                verdict = "READY";
            } else if (failed.Count == 0 && OnlyDiskSpaceWarnings(warnings)) {
                verdict = "READY";
            } else if (failed.Count == 0) {
                verdict = "NEEDS_REVIEW";
            } else if (OnlyDiskSpaceFailures(failed)) {
                verdict = "READY";
            } else if (OnlyBiosRequirementsFailed(failed)) {
                verdict = "NEEDS_BIOS";
            } else if (OnlyDiagnosticReadFailures(failed)) {
                verdict = "NEEDS_REVIEW";
            } else {
                verdict = "NEEDS_REVIEW";
            }

            // Logged after the verdict so the log shows the itemised reasons next to the result.
            foreach (string p in passed) Log("  DAT: " + p);
            foreach (string f in failed) Log("  CHUA DAT: " + f);
            foreach (string w in warnings) Log("  CAN XEM: " + w);
            Log("Ket qua phan cung Win 11: " + verdict);
            Log("CPU: " + support.CpuStatus + " (" + support.CpuName + ")");
            Log("Main: " + support.MainStatus + " (" + support.MainName + ")");
            return verdict;
        }

        private HardwareSupportCheck GetHardwareSupportCheck() {
            // Fills names from WMI and sets a status only when a list entry matches; without a
            // match the status keeps the value HardwareSupportCheck starts with.
            var check = new HardwareSupportCheck();
            try {
                check.CpuName = GetWmiValue("Win32_Processor", "Name");
                string manuf = GetWmiValue("Win32_BaseBoard", "Manufacturer");
                string prod = GetWmiValue("Win32_BaseBoard", "Product");
                check.MainName = (manuf + " " + prod).Trim();
            } catch (Exception ex) {
                Log("Khong doc duoc CPU/Main: " + ex.Message);
                return check;
            }

            // GetWmiValue returns a trimmed value or "UNKNOWN", so the name is non-null here.
            string cpuUpper = check.CpuName.ToUpperInvariant();
            string[] supportedCpus = {
                "I3-8100","I3-9100","I3-10100","I3-10105","I3-11100","I3-12100","I3-12300","I3-13100","I3-14100",
                "I5-8400","I5-9400","I5-10400","I5-11400","I5-11500","I5-12400","I5-13400","I5-14400",
                "I7-8700","I7-9700","I7-10700","I7-11700","I7-12700","I7-13700","I7-14700"
            };
            string[] unsupportedCpus = {
                "I3-4130","I3-4150","I3-4160","I3-4170","I5-4430","I5-4440","I5-4460","I5-4570","I5-4590",
                "I3-6100","I3-6300","I3-7100","I3-7300","I5-6400","I5-6500","I5-7400","I5-7500",
                "PENTIUM", "CELERON"
            };

            // Supported list first, matched as a substring ignoring case: "Intel(R) Core(TM)
            // i5-10400F CPU" contains "I5-10400" and is SUPPORTED; any name with "Pentium" or
            // "Celeron" not in the supported list is UNSUPPORTED.
            if (ContainsAny(cpuUpper, supportedCpus)) {
                check.CpuStatus = "SUPPORTED";
            } else if (ContainsAny(cpuUpper, unsupportedCpus)) {
                check.CpuStatus = "UNSUPPORTED";
            }

            string mainUpper = check.MainName.ToUpperInvariant();
            string[] ptt = { 
                "B360", "B365", "H310", "H370", "Z370", "Z390", "H410", "B460", "H470", "Z490", "H510", "B560", "H570", "Z590", 
                "H610", "B660", "H670", "Z690", "B760", "H770", "Z790", "A320", "B350", "X370", "B450", "X470", "A520", "B550", "X570", "B650", "X670" 
            };
            string[] legacy = { 
                "H61", "B75", "Z77", "H81", "B85", "H87", "Z87", "H110", "B150", "H170", "Z170", "B250", "Z270" 
            };

            // Board chipsets are matched the same way as CPUs, with the PTT-capable list checked
            // before the legacy one.
            if (ContainsAny(mainUpper, ptt)) {
                check.MainStatus = "SUPPORTED_PTT_ENABLE";
            } else if (ContainsAny(mainUpper, legacy)) {
                check.MainStatus = "LEGACY_NOT_SUPPORTED";
            }
            return check;
        }

        private string GetTpm2Status() {
            try {
                string output;
                // The script prints one of ABSENT, READY or NOT_READY; READY needs the TPM to be
                // present, ready, enabled and activated together.
                int exit = RunProcessCapture("powershell.exe",
                    "-NoProfile -NonInteractive -Command \"$t=Get-Tpm -ErrorAction SilentlyContinue; if($null -eq $t -or -not $t.TpmPresent){'ABSENT'} elseif($t.TpmReady -and $t.TpmEnabled -and $t.TpmActivated){'READY'} else {'NOT_READY'}\"",
                    out output, 30000);
                // A nonzero exit, a timeout (-1 from RunProcessCapture) or unexpected text all map
                // to UNKNOWN, which the caller treats as a warning.
                if (exit != 0) return "UNKNOWN";
                string val = (output ?? "").Trim().ToUpperInvariant();
                return (val == "READY" || val == "ABSENT" || val == "NOT_READY") ? val : "UNKNOWN";
            } catch { return "UNKNOWN"; }
        }

        private SystemDiskCheck GetSystemDiskCheck() {
            // Finds the physical disk holding the system drive and, for MBR disks only, asks
            // mbr2gpt whether it can convert it; fields left unset keep the values SystemDiskCheck
            // starts with.
            SystemDiskCheck check = new SystemDiskCheck();
            try {
                string output;
                int exit = RunProcessCapture("powershell.exe",
                    "-NoProfile -NonInteractive -Command \"$dl=$env:SystemDrive.TrimEnd(':'); $d=(Get-Partition -DriveLetter $dl -ErrorAction SilentlyContinue | Get-Disk -ErrorAction SilentlyContinue); if($d){Write-Output ($d.Number.ToString() + '|' + $d.PartitionStyle.ToString())}\"",
                    out output, 30000);
                if (exit != 0) return check;

                string[] parts = (output ?? "").Trim().Split('|');
                int diskNumber;
                // Anything other than exactly two parts with a numeric disk number leaves the
                // number and style unset.
                if (parts.Length == 2 && int.TryParse(parts[0].Trim(), out diskNumber)) {
                    check.Number = diskNumber;
                    check.PartitionStyle = parts[1].Trim().ToUpperInvariant();
                }
                // GPT or unknown disks skip validation, so mbr2gpt only runs against a confirmed
                // MBR disk.
                if (!string.Equals(check.PartitionStyle, "MBR", StringComparison.OrdinalIgnoreCase)) return check;

                // A fresh directory per run holds mbr2gpt's logs and is deleted in the finally
                // block whether validation passed or not.
                string tempLog = Path.Combine(Path.GetTempPath(), "CC-Mbr2Gpt-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(tempLog);
                int validateExit;
                try {
                    validateExit = RunProcessCapture("mbr2gpt.exe",
                        "/validate /disk:" + check.Number + " /allowFullOS /logs:\"" + tempLog + "\"",
                        out output, 30000);
                    // Exit 0 from /validate means the disk can be converted; any other result,
                    // timeout included, is VALIDATE_FAILED.
                    check.Mbr2GptStatus = validateExit == 0 ? "CAN_CONVERT" : "VALIDATE_FAILED";
                } finally {
                    try { Directory.Delete(tempLog, true); } catch { }
                }
            } catch (Exception ex) {
                Log("Kiem tra disk: " + ex.Message);
            }
            return check;
        }

        private bool OnlyBiosRequirementsFailed(List<string> failed) {
            // An empty list returns false so a run with no failures is never labelled BIOS-only.
            if (failed.Count == 0) return false;
            foreach (string item in failed) {
                // True only when every failure starts with one of these four BIOS-side prefixes;
                // one other failure makes it false.
                if (!item.StartsWith("Can Secure Boot", StringComparison.Ordinal) &&
                    !item.StartsWith("Can firmware UEFI", StringComparison.Ordinal) &&
                    !item.StartsWith("TPM 2.0", StringComparison.Ordinal) &&
                    !item.StartsWith("Can TPM", StringComparison.Ordinal)) {
                    return false;
                }
            }
            return true;
        }

        private static bool OnlyDiskSpaceWarnings(List<string> warnings) {
            // Empty returns false; otherwise each warning has to be a free-space warning.
            if (warnings.Count == 0) return false;
            foreach (string item in warnings) {
                if (!item.StartsWith("Dung luong trong", StringComparison.Ordinal)) return false;
            }
            return true;
        }

        private static bool OnlyDiskSpaceFailures(List<string> failed) {
            // Same rule for failures: each must be a free-space failure and the list must not be
            // empty.
            if (failed.Count == 0) return false;
            foreach (string item in failed) {
                if (!item.StartsWith("Dung luong trong", StringComparison.Ordinal)) return false;
            }
            return true;
        }

        /// <summary>
        /// True when any failure starts with a core hardware prefix (CPU, RAM, system disk size, or
        /// TPM missing on a legacy board); an empty list is false.
        /// </summary>
        private static bool ContainsHardHardwareFailure(List<string> failed) {
            foreach (string item in failed) {
                if (item.StartsWith("CPU can", StringComparison.Ordinal) ||
                    item.StartsWith("RAM can", StringComparison.Ordinal) ||
                    item.StartsWith("O he thong can", StringComparison.Ordinal) ||
                    item.StartsWith("Khong tim thay TPM 2.0", StringComparison.Ordinal)) {
                    return true;
                }
            }
            return false;
        }

        private static bool OnlyDiagnosticReadFailures(List<string> failed) {
            // True only when every failure is a read or verification error, meaning data was
            // missing rather than hardware falling short.
            if (failed.Count == 0) return false;
            foreach (string item in failed) {
                if (!item.StartsWith("Khong doc duoc", StringComparison.Ordinal) &&
                    !item.StartsWith("Khong xac minh", StringComparison.Ordinal)) {
                    return false;
                }
            }
            return true;
        }

        // ════════════════════════════════════════════════════
        //  4. Zalo & Junk scan
        // ════════════════════════════════════════════════════
        private void ScanZaloAndJunk() {
            // Sums chat-app folder sizes per user into the detail text and a total, then measures
            // cleanup candidates separately.
            List<ZaloUserData> zaloAll = ScanZaloAllUsers();
            long zaloTotal = 0;
            StringBuilder zaloDetail = new StringBuilder();
            foreach (ZaloUserData zaloUser in zaloAll) {
                zaloTotal += zaloUser.SizeBytes;
                // Sizes come from summed file lengths and are non-negative, so the ulong cast
                // keeps their value.
                string uGb = FormatGiB((ulong)zaloUser.SizeBytes);
                if (zaloDetail.Length > 0) { zaloDetail.Append(" | "); }
                zaloDetail.Append(zaloUser.UserName + ": " + uGb);
                Log("Zalo [" + zaloUser.UserName + "]: " + uGb);
            }
            // With no user data the detail field reads "Khong co" and the total is "0.0 GB".
            if (zaloAll.Count == 0) { Log("Khong tim thay du lieu Zalo tren may."); zaloDetail.Append("Khong co"); }

            SetReport("Zalo chi tiet theo User", zaloDetail.ToString());
            SetReport("Tong Zalo (GB)", FormatGiB((ulong)zaloTotal));

            JunkInfo junk = CalculateJunkSize();
            // The junk total leaves out Windows.old, which gets its own field.
            SetReport("Rac co the don (GB)", FormatGiB((ulong)junk.Total));
            SetReport("Windows.old (GB)", FormatGiB((ulong)junk.WindowsOld));
            Log("Rac he thong co the don: " + FormatGiB((ulong)junk.Total));
            if (junk.WindowsUpdateCache > 0) Log("  Windows Update cache: " + FormatGiB((ulong)junk.WindowsUpdateCache));
            if (junk.WindowsTemp > 0) Log("  Windows Temp: " + FormatGiB((ulong)junk.WindowsTemp));
            if (junk.UserTemp > 0) Log("  User Temp: " + FormatGiB((ulong)junk.UserTemp));
            if (junk.ErrorReports > 0) Log("  Error Reports: " + FormatGiB((ulong)junk.ErrorReports));
            if (junk.WindowsOld > 0) Log("  Windows.old (khong tinh vao rac an toan vi xoa se mat rollback): " + FormatGiB((ulong)junk.WindowsOld));
        }

        private List<ZaloUserData> ScanZaloAllUsers() {
            // Looks at each profile folder under C:\Users except system profiles, and counts
            // folders whose name contains "Zalo" in AppData\Local, AppData\Roaming and their
            // Programs subfolders.
            List<ZaloUserData> result = new List<ZaloUserData>();
            string usersDir = @"C:\Users";
            if (!Directory.Exists(usersDir)) return result;

            foreach (string userDir in Directory.GetDirectories(usersDir)) {
                string userName = Path.GetFileName(userDir);
                if (IsSystemProfile(userName)) continue;
                long total = 0;
                // Per-user set of folders already counted, so one folder is never added twice for
                // that user.
                HashSet<string> seenZaloDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                string[] searchRoots = {
                    Path.Combine(userDir, @"AppData\Local"),
                    Path.Combine(userDir, @"AppData\Roaming")
                };
                foreach (string root in searchRoots) {
                    if (!Directory.Exists(root)) continue;
                    try {
                        foreach (string folder in Directory.GetDirectories(root)) {
                            string fname = Path.GetFileName(folder);
                            if (fname.IndexOf("Zalo", StringComparison.OrdinalIgnoreCase) < 0) continue;
                            if (seenZaloDirs.Add(folder)) total += GetDirectorySizeSafe(folder);
                        }
                        string prog = Path.Combine(root, "Programs");
                        if (Directory.Exists(prog)) {
                            foreach (string folder in Directory.GetDirectories(prog)) {
                                string fname = Path.GetFileName(folder);
                                if (fname.IndexOf("Zalo", StringComparison.OrdinalIgnoreCase) < 0) continue;
                                if (seenZaloDirs.Add(folder)) total += GetDirectorySizeSafe(folder);
                            }
                        }
                    } catch { }
                }
                // Users whose total is zero are left out, so the result lists only profiles with
                // data.
                if (total > 0) result.Add(new ZaloUserData { UserName = userName, SizeBytes = total });
            }
            return result;
        }

        private JunkInfo CalculateJunkSize() {
            // Measures fixed cleanup folders; each GetDirectorySizeSafe call returns 0 for a
            // missing folder.
            JunkInfo j = new JunkInfo();
            j.WindowsUpdateCache = GetDirectorySizeSafe(@"C:\Windows\SoftwareDistribution\Download");
            j.WindowsTemp = GetDirectorySizeSafe(@"C:\Windows\Temp");
            try {
                foreach (string ud in Directory.GetDirectories(@"C:\Users")) {
                    if (IsSystemProfile(Path.GetFileName(ud))) continue;
                    // Adds up each real profile's local Temp folder; a failure listing C:\Users
                    // leaves UserTemp at what was summed so far.
                    j.UserTemp += GetDirectorySizeSafe(Path.Combine(ud, @"AppData\Local\Temp"));
                }
            } catch { }
            j.ErrorReports = GetDirectorySizeSafe(@"C:\ProgramData\Microsoft\Windows\WER\ReportQueue") +
                             GetDirectorySizeSafe(@"C:\ProgramData\Microsoft\Windows\WER\ReportArchive");
            j.CrashDumps = GetDirectorySizeSafe(@"C:\Windows\Minidump");
            j.WindowsOld = GetDirectorySizeSafe(@"C:\Windows.old");
            // Crash dumps count toward the total but are not logged on their own by
            // ScanZaloAndJunk; Windows.old is measured but kept out of the total.
            j.Total = j.WindowsUpdateCache + j.WindowsTemp + j.UserTemp + j.ErrorReports + j.CrashDumps;
            return j;
        }

        // ════════════════════════════════════════════════════
        //  5. Zabbix + TeamViewer
        // ════════════════════════════════════════════════════
        public bool IsZabbixInstalled() {
            // Needs both the agent executable at its default path and a registered "Zabbix Agent
            // 2" service; either alone counts as not installed.
            return File.Exists(@"C:\Program Files\Zabbix Agent 2\zabbix_agent2.exe") &&
                   IsServiceExisting("Zabbix Agent 2");
        }

        public bool IsTeamViewerInstalled() {
            // Any one of the two executable paths or the service is enough to count as installed.
            return File.Exists(@"C:\Program Files\TeamViewer\TeamViewer.exe") ||
                   File.Exists(@"C:\Program Files (x86)\TeamViewer\TeamViewer.exe") ||
                   IsServiceExisting("TeamViewer");
        }

        public void CheckManagementSoftware() {
            // Checks presence only for the agent; for the host it still calls
            // AssignTeamViewerHost, which writes the device name and may run the assignment
            // command.
            bool zabbixOk = IsZabbixInstalled();
            bool tvOk = IsTeamViewerInstalled();
            Log("Zabbix Agent 2: " + (zabbixOk ? "[OK] Da cai dat" : "[CANH BAO] Chua cai dat!"));
            if (tvOk) { AssignTeamViewerHost(); }
            else { Log("TeamViewer Host: [CANH BAO] Chua cai dat tren may!"); }
        }

        public void EnsureManagementSoftwareInstalled() {
            Log("=== KIEM TRA & CAI DAT HE THONG QUAN LY ===");

            // A missing agent is installed, which then configures it; a present agent is only
            // configured.
            if (!IsZabbixInstalled()) {
                Log("Z chua cai. Dang tim bo cai de tu dong xu ly...");
                SetReport("Trang thai Zabbix Agent", "Chua cai dat");
                InstallZabbixAgent();
            } else {
                Log("Z da co san tren may. Dang kiem tra cau hinh...");
                ConfigureZabbixAgent();
            }

            string uninstallCmd, displayName;
            // Classifies the installed remote-access client as FULL, HOST or NONE and returns the
            // uninstall command found with it.
            string tvType = GetTeamViewerInstallType(out uninstallCmd, out displayName);
            // A Full client is removed first and the Host build installed after, so the machine
            // ends with the Host build.
            if (tvType == "FULL") {
                Log("T: Phat hien dang dung ban Full (" + displayName + ") -> Dang tu dong go bo de chuyen sang T Host...");
                RemoveTeamViewerFull(uninstallCmd, displayName);
                Log("T: Dang tien hanh cai dat T Host chuan tu BoCaiDat...");
                InstallTeamViewerHost();
            } else if (tvType == "HOST") {
                Log("T: Da co san T Host tren may. Dang kiem tra va xac nhan...");
                AssignTeamViewerHost();
            } else {
                Log("T chua cai. Dang tim bo cai de tu dong xu ly...");
                SetReport("Trang thai TeamViewer Host", "Chua cai dat");
                InstallTeamViewerHost();
            }
        }

        private string GetTeamViewerInstallType(out string uninstallCmd, out string displayNameOut) {
            // Out values start empty so callers never see null when nothing is found.
            uninstallCmd = ""; displayNameOut = "";
            // Uninstall keys in the 64-bit and 32-bit machine views and the current user's view,
            // searched in that order.
            var hives = new[] {
                Tuple.Create(Registry.LocalMachine, new[]{@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"}),
                Tuple.Create(Registry.CurrentUser, new[]{@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"})
            };
            foreach (var hive in hives) {
                foreach (string path in hive.Item2) {
                    try {
                        using (RegistryKey key = hive.Item1.OpenSubKey(path)) {
                            if (key == null) continue;
                            foreach (string sub in key.GetSubKeyNames()) {
                                using (RegistryKey sk = key.OpenSubKey(sub)) {
                                    if (sk == null) continue;
                                    string d = Convert.ToString(sk.GetValue("DisplayName"));
                                    if (string.IsNullOrWhiteSpace(d)) continue;
                                    // The first entry whose display name contains the product name
                                    // decides: "Host" in the name means HOST, anything else FULL.
                                    if (d.IndexOf("TeamViewer", StringComparison.OrdinalIgnoreCase) >= 0) {
                                        displayNameOut = d;
                                        string quiet = Convert.ToString(sk.GetValue("QuietUninstallString"));
                                        string normal = Convert.ToString(sk.GetValue("UninstallString"));
                                        // A quiet uninstall string is preferred over the normal
                                        // one when present.
                                        uninstallCmd = !string.IsNullOrWhiteSpace(quiet) ? quiet : normal;
                                        return d.IndexOf("Host", StringComparison.OrdinalIgnoreCase) >= 0 ? "HOST" : "FULL";
                                    }
                                }
                            }
                        }
                    } catch { }
                }
            }
            // When no uninstall entry matched, the executable's file metadata is checked at both
            // Program Files locations.
            string[] paths = {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "TeamViewer", "TeamViewer.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "TeamViewer", "TeamViewer.exe")
            };
            foreach (string p in paths) {
                if (File.Exists(p)) {
                    try {
                        var vi = FileVersionInfo.GetVersionInfo(p);
                        string meta = (vi.FileDescription ?? "") + " " + (vi.ProductName ?? "");
                        // "Host" in the file description or product name means the Host build;
                        // otherwise it is FULL, with the bundled uninstall.exe and /S as the
                        // command when that file exists.
                        if (meta.IndexOf("Host", StringComparison.OrdinalIgnoreCase) >= 0) return "HOST";
                        displayNameOut = "TeamViewer";
                        string uninst = Path.Combine(Path.GetDirectoryName(p), "uninstall.exe");
                        if (File.Exists(uninst)) uninstallCmd = "\"" + uninst + "\" /S";
                        return "FULL";
                    } catch { return "FULL"; }
                }
            }
            return "NONE";
        }

        private void RemoveTeamViewerFull(string uninstallCmd, string displayName) {
            try {
                // Client processes are killed both through Process.Kill and taskkill /T so child
                // processes go too; each failure is ignored.
                string[] procNames = { "TeamViewer", "TeamViewer_Service", "tv_w32", "tv_x64", "TeamViewer_Desktop" };
                string tmp;
                foreach (string pn in procNames) {
                    try { foreach (var pr in Process.GetProcessesByName(pn)) { try { pr.Kill(); pr.WaitForExit(3000); } catch { } } } catch { }
                    RunProcessCapture("taskkill.exe", "/F /IM " + pn + ".exe /T", out tmp, 30000);
                }
                // Short pause so the killed processes release their files before the uninstaller
                // runs.
                Thread.Sleep(1000);
                bool uninstallerRan = false;
                string[] uninstallerPaths = {
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "TeamViewer", "uninstall.exe"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "TeamViewer", "uninstall.exe")
                };
                foreach (string up in uninstallerPaths) {
                    // The bundled uninstaller found at either Program Files location is preferred,
                    // with /S for a silent run; only the first one found runs.
                    if (File.Exists(up)) { Log("T: Dang chay uninstaller tu " + up + "..."); RunProcessCapture(up, "/S", out tmp, 30000); uninstallerRan = true; break; }
                }
                if (!uninstallerRan && !string.IsNullOrEmpty(uninstallCmd)) {
                    string lower = uninstallCmd.ToLowerInvariant();
                    // For an MSI entry the msiexec name and /I or /X switch are stripped, leaving
                    // the product code, which is then run with /x, /qn and /norestart.
                    if (lower.Contains("msiexec")) {
                        string pc = uninstallCmd.Replace("msiexec.exe", "").Replace("msiexec", "").Replace("/I", "").Replace("/i", "").Replace("/X", "").Replace("/x", "").Trim();
                        RunProcessCapture("msiexec.exe", "/x " + pc + " /qn /norestart", out tmp, 30000);
                    } else {
                        string fullCmd = uninstallCmd.Trim();
                        // Non-MSI commands get /S added to the text when no silent switch is
                        // present, and the command is run with /S as its argument.
                        if (!lower.Contains("/s") && !lower.Contains("/quiet") && !lower.Contains("/silent")) fullCmd += " /S";
                        RunProcessCapture(fullCmd.Trim('"'), "/S", out tmp, 30000);
                    }
                }
                // Polls once a second for up to 15 seconds until the registry and file checks no
                // longer report a Full client.
                for (int w = 0; w < 15; w++) { Thread.Sleep(1000); string remainingCmd; string remainingName; if (GetTeamViewerInstallType(out remainingCmd, out remainingName) != "FULL") break; }
                Log("T: Da go bo TeamViewer Full Client thanh cong.");
            } catch (Exception ex) { Log("T: Loi go bo TeamViewer Full - " + ex.Message); }
        }

        // ── Installers ──
        private void InstallZabbixAgent() {
            // FindInstaller returns the name that sorts last, so with 6.4 and 7.0 installers side
            // by side the 7.0 one is used.
            string msi = FindInstaller("zabbix_agent2-*.msi");
            // A missing installer still records the agent status, including the server port probe.
            if (string.IsNullOrEmpty(msi)) { Log("Z: khong tim thay file MSI cai dat trong thu muc BoCaiDat."); SetZabbixHealthStatus(false, GetExpectedZabbixHostname()); return; }
            try {
                Log("Z: dang cai dat MSI ngam tu " + Path.GetFileName(msi) + "...");
                // Computed once and cached, so the MSI property and the config written later by
                // ConfigureZabbixAgent carry the same hostname.
                string hostName = GetExpectedZabbixHostname();
                string logDir = Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.CommonApplicationData), "PrileVoStoreTool", "Logs");
                Directory.CreateDirectory(logDir);
                // Verbose MSI log under ProgramData, named with the run ID so each run writes its
                // own file.
                string msiLog = Path.Combine(logDir, "zabbix-install-" + _runId + ".log");
                // The hostname and metadata are set both here as MSI properties and again in the
                // config file by ConfigureZabbixAgent.
                string msiArgs = "/i \"" + msi + "\" /qn /norestart "
                    + "SERVER=\"zabbix.store.example\" "
                    + "SERVERACTIVE=\"zabbix.store.example:10051\" "
                    + "HOSTNAME=\"" + hostName + "\" "
                    + "HOSTMETADATA=\"store-windows\" "
                    + "STARTUPTYPE=automatic "
                    + "/L*v \"" + msiLog + "\"";
                string msiOutput;
                int msiExit = RunProcessCapture("msiexec.exe", msiArgs, out msiOutput, 120000);
                // 3010 is the Windows Installer code for success with a restart required, treated
                // like 0.
                if (msiExit == 0 || msiExit == 3010) {
                    Log("Z: cai dat thanh cong.");
                    ConfigureZabbixAgent();
                } else if (IsZabbixInstalled()) {
                    Log("Z: MSI tra ExitCode=" + msiExit + " nhung Agent 2 da ton tai. Tiep tuc cau hinh.");
                    ConfigureZabbixAgent();
                } else {
                    Log("Z: cai dat that bai. ExitCode=" + msiExit + " | Log: " + msiLog + " | " + msiOutput);
                    SetZabbixHealthStatus(false, hostName);
                }
            } catch (Exception ex) { Log("Z: loi cai dat - " + ex.Message); SetZabbixHealthStatus(false, GetExpectedZabbixHostname()); }
        }

        private void ConfigureZabbixAgent() {
            // Rewrites the config only when the shared comparer says it differs, then sets the
            // service to automatic start and makes sure it runs.
            string hostName = GetExpectedZabbixHostname();
            bool localOk = false;
            try {
                string confPath = @"C:\Program Files\Zabbix Agent 2\zabbix_agent2.conf";
                // Without the install folder nothing is written, and the status is recorded as
                // LOCAL_FAIL.
                if (!Directory.Exists(@"C:\Program Files\Zabbix Agent 2")) {
                    Log("Z: khong tim thay thu muc Agent 2.");
                    SetZabbixHealthStatus(false, hostName);
                    return;
                }
                string config = "LogFile=C:\\Program Files\\Zabbix Agent 2\\zabbix_agent2.log\r\n"
                    + "Server=zabbix.store.example\r\n"
                    + "ServerActive=zabbix.store.example:10051\r\n"
                    + "Hostname=" + hostName + "\r\n"
                    + "HostMetadata=store-windows\r\n"
                    + "RefreshActiveChecks=120\r\n"
                    + "Timeout=30\r\n"
                    + "AllowKey=system.run[*,nowait]\r\n";
                // Comparing first keeps an already-correct file untouched, and tells EnsureRunning
                // below whether the config was just rewritten.
                bool needsWrite = !ZabbixConfigMatches(confPath, hostName);
                if (needsWrite) {
                    // The shared writer returns a backup path, or null/empty when it made none.
                    string backupPath = ZabbixConfiguration.Write(confPath, hostName, config);
                    Log("Z: da cap nhat cau hinh, Hostname=" + hostName + ", HostMetadata=store-windows.");
                    if (!string.IsNullOrEmpty(backupPath)) Log("Z: da sao luu config cu: " + backupPath);
                } else {
                    Log("Z: cau hinh da dung, khong ghi de file config.");
                }
                string scOutput;
                // "start= auto" needs the space after the equals sign for sc.exe to accept it.
                RunProcessCapture("sc.exe", "config \"Zabbix Agent 2\" start= auto", out scOutput, 30000);
                ZabbixConfiguration.EnsureRunning("Zabbix Agent 2", needsWrite);
                // Local health needs all three: installed, config matching the expected hostname,
                // and service state Running.
                localOk = IsZabbixInstalled() && ZabbixConfigMatches(confPath, hostName) && IsServiceRunning("Zabbix Agent 2");
                Log("Z: kiem tra local = " + (localOk ? "LOCAL_OK" : "LOCAL_FAIL"));
            } catch (Exception ex) { Log("Z: loi cau hinh - " + ex.Message); }
            // Runs on the exception path too, so the report always gets a status with localOk
            // still false there.
            SetZabbixHealthStatus(localOk, hostName);
        }

        private string GetExpectedZabbixHostname() {
            // Cached after the first call so a random suffix is chosen at most once per run.
            if (!string.IsNullOrEmpty(_zabbixHostname)) return _zabbixHostname;
            string existingHostname = "";
            string confPath = @"C:\Program Files\Zabbix Agent 2\zabbix_agent2.conf";
            try {
                if (File.Exists(confPath)) {
                    // Each uncommented "Hostname=" line overwrites the previous one, so the last
                    // one in the file is used.
                    foreach (string line in File.ReadAllLines(confPath)) {
                        string trimmed = line.Trim();
                        if (trimmed.StartsWith("#", StringComparison.Ordinal)) continue;
                        int idx = trimmed.IndexOf('=');
                        if (idx > 0 && string.Equals(trimmed.Substring(0, idx).Trim(), "Hostname", StringComparison.OrdinalIgnoreCase)) {
                            existingHostname = trimmed.Substring(idx + 1).Trim();
                        }
                    }
                }
            } catch (Exception ex) { Log("Z: khong doc duoc hostname cu - " + ex.Message); }
            // Builds from the store name in the report, the PC number and the machine name,
            // reusing the old hostname when it fits the pattern.
            _zabbixHostname = BuildZabbixHostname(
                GetReport("Ten Cua hang"), _pcNumber, Environment.MachineName, existingHostname);
            Log("Z: hostname se ap dung = " + _zabbixHostname);
            return _zabbixHostname;
        }

        private static string BuildZabbixHostname(
            string storeName, int pcNumber, string fallbackName, string existingHostname) {
            // An empty or unmapped store name falls back to the machine name, so the hostname is
            // never blank.
            if (string.IsNullOrWhiteSpace(storeName) ||
                string.Equals(storeName, "UNKNOWN", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(storeName, "Chua map IP cua hang", StringComparison.OrdinalIgnoreCase)) {
                return fallbackName;
            }

            // Accents are removed, each run of other characters becomes one hyphen, and edge
            // hyphens are trimmed: "Cửa hàng Quận 1" becomes "Cua-hang-Quan-1".
            string safeName = Regex.Replace(
                RemoveDiacritics(storeName.Trim()), @"[^A-Za-z0-9]+", "-")
                .Trim('-');
            if (string.IsNullOrWhiteSpace(safeName)) return fallbackName;

            // Caps the name at 128 characters in total; with a PC number, 125 leaves room for
            // "-NN", e.g. 125 + 1 + 2 = 128.
            int maxBaseLength = pcNumber > 1 ? 125 : 128;
            if (safeName.Length > maxBaseLength) {
                safeName = safeName.Substring(0, maxBaseLength).TrimEnd('-');
            }
            if (pcNumber <= 1) return safeName;

            string prefix = safeName + "-";
            // For PC 2 and up, an existing hostname of the form "<name>-NN" is kept, so reruns on
            // the same PC do not change its identity on the server.
            if (!string.IsNullOrEmpty(existingHostname) &&
                existingHostname.StartsWith(prefix, StringComparison.Ordinal) &&
                Regex.IsMatch(
                    existingHostname.Substring(prefix.Length),
                    @"^[0-9]{2}$")) {
                return existingHostname;
            }

            // Random "00"-"99" suffix without modulo bias.
            byte[] chosen = new byte[1];
            // Draws random bytes until one is below 200; 0–199 holds each value 0–99 exactly
            // twice, so the modulo gives each suffix the same chance.
            using (var random = System.Security.Cryptography.RandomNumberGenerator.Create()) {
                do {
                    random.GetBytes(chosen);
                } while (chosen[0] >= 200);
            }
            byte suffix = (byte)(chosen[0] % 100);
            // Always two digits, e.g. 7 becomes "Cua-hang-Quan-1-07".
            return prefix + suffix.ToString(
                "00", CultureInfo.InvariantCulture);
        }

        private static bool ZabbixConfigMatches(string confPath, string expectedHostName) {
            // Delegates to the shared comparer so the write decision and the health check use the
            // same rule.
            return ZabbixConfiguration.Matches(confPath, expectedHostName);
        }

        private static bool IsServiceRunning(string serviceName) {
            // Looks up the service by exact name with quotes doubled for WQL; the first match's
            // State decides, and no match or any error is false.
            try {
                using (ManagementObjectSearcher s = new ManagementObjectSearcher(
                        "SELECT State FROM Win32_Service WHERE Name='" +
                        serviceName.Replace("'", "''") + "'")) {
                    foreach (ManagementObject mo in s.Get()) {
                        return string.Equals(Convert.ToString(mo["State"]),
                            "Running", StringComparison.OrdinalIgnoreCase);
                    }
                }
            } catch { }
            return false;
        }

        private static bool CanConnectTcp(string host, int port, int timeoutMs) {
            // Connects asynchronously so the wait can be bounded; a timeout returns false without
            // waiting for the connect to finish.
            TcpClient client = null;
            IAsyncResult async = null;
            try {
                client = new TcpClient();
                async = client.BeginConnect(host, port, null, null);
                if (!async.AsyncWaitHandle.WaitOne(timeoutMs, false)) return false;
                // EndConnect throws when the connect failed, which the catch turns into false.
                client.EndConnect(async);
                return client.Connected;
            } catch { return false; } finally {
                // Both handles are closed on every path, including the timeout return.
                try { if (async != null) async.AsyncWaitHandle.Close(); } catch { }
                try { if (client != null) client.Close(); } catch { }
            }
        }

        private bool CheckZabbixServerPort() {
            // A transient network miss must not turn into a false alert; retry once.
            for (int attempt = 1; attempt <= 2; attempt++) {
                // Two attempts of up to 3 s with a 700 ms pause, so a dead server costs about 6.7
                // s at most.
                if (CanConnectTcp("zabbix.store.example", 10051, 3000)) return true;
                if (attempt < 2) Thread.Sleep(700);
            }
            return false;
        }

        private void SetZabbixHealthStatus(bool localOk, string hostName) {
            // The port check runs every time a status is recorded, even when local setup failed.
            bool serverPortOk = CheckZabbixServerPort();
            // Example result: "LOCAL_OK | SERVER_PORT_FAIL | SERVER_DATA_UNVERIFIED"; the last
            // part is fixed because receipt of data is not checked here.
            string status = (localOk ? "LOCAL_OK" : "LOCAL_FAIL")
                + " | " + (serverPortOk ? "SERVER_PORT_OK" : "SERVER_PORT_FAIL")
                + " | SERVER_DATA_UNVERIFIED";
            SetReport("Trang thai Zabbix Agent", status);
            SetReport("Zabbix Hostname", hostName);
            Log("Z: " + status);
            Log("Z: can kiem tra Latest data tren server de xac nhan da nhan du lieu.");
        }

        private void InstallTeamViewerHost() {
            // A missing installer records the status and stops without trying assignment.
            string exe = FindInstaller("TeamViewer_Host_Setup.exe");
            if (string.IsNullOrEmpty(exe)) { Log("T: khong tim thay file TeamViewer_Host_Setup.exe trong thu muc BoCaiDat."); SetReport("Trang thai TeamViewer Host", "Khong tim thay bo cai Setup"); return; }
            try {
                Log("T: dang chay cai dat ngam...");
                string tvOutput;
                // Silent install with a custom configuration ID; the exit code is not checked, and
                // success is judged by the client ID appearing.
                RunProcessCapture(exe, "/S -CUSTOMCONFIGID CUSTOM_CONFIG_ID_PLACEHOLDER", out tvOutput, 30000);
                // Polls the registry once a second for up to 15 seconds until an ID shows up, then
                // assigns even if it never did.
                for (int w = 0; w < 15; w++) { Thread.Sleep(1000); if (GetTeamViewerId() != "UNKNOWN") break; }
                AssignTeamViewerHost();
            } catch (Exception ex) { Log("T: loi cai dat - " + ex.Message); SetReport("Trang thai TeamViewer Host", "Loi cai dat: " + ex.Message); }
        }

        // ── TeamViewer helpers ──
        private string GetTeamViewerId() {
            try {
                // The 32-bit registry view is read first, then the native one; a stored "0" counts
                // as no ID.
                object val = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\TeamViewer", "ClientID", null)
                          ?? Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\TeamViewer", "ClientID", null);
                if (val != null) {
                    string s = Convert.ToString(val).Trim();
                    if (!string.IsNullOrEmpty(s) && s != "0") return s;
                }
            } catch { }
            return "UNKNOWN";
        }

        private string BuildTeamViewerAlias(string tvId) {
            // Builds "<base> (<tag>)" from report fields; e.g. store "Cua hang A", PC 1, machine
            // "DESKTOP-XYZ", ID 123456789 gives "Cua hang A (PC-789)".
            string storeName = GetReport("Ten Cua hang");
            string storeId = GetReport("ID Cua hang");
            string customPc = GetReport("Ten may theo file data");
            // An invalid data name falls back to the current machine name.
            string safePc = IsValidWindowsComputerName(customPc) ? customPc : Environment.MachineName;
            // Base order: mapped store name, then "CH" plus the store ID, then the PC name.
            string aliasBase = !string.IsNullOrEmpty(storeName) && storeName != "Chua map IP cua hang"
                ? storeName : (!string.IsNullOrEmpty(storeId) && storeId != "UNKNOWN" ? "CH" + storeId : safePc);
            string tag;
            // PC 2 and up get "PC<n>"; a PC-1 machine with a non-default name uses that name;
            // default-looking names fall back to the last three ID digits, or "PC1".
            if (_pcNumber > 1) {
                tag = "PC" + _pcNumber;
            } else if (!safePc.StartsWith("DESKTOP-", StringComparison.OrdinalIgnoreCase) &&
                       !safePc.StartsWith("WIN-", StringComparison.OrdinalIgnoreCase) &&
                       !string.Equals(safePc, "ADMIN", StringComparison.OrdinalIgnoreCase) &&
                       !string.Equals(safePc, "USER", StringComparison.OrdinalIgnoreCase)) {
                tag = safePc;
            } else if (tvId != "UNKNOWN" && tvId.Length >= 3) {
                tag = "PC-" + tvId.Substring(tvId.Length - 3);
            } else { tag = "PC1"; }
            return (aliasBase + " (" + tag + ")").Trim();
        }

        private static string ReadTeamViewerRegistryValue(string valueName) {
            // Same 32-bit-first order as GetTeamViewerId; the first non-blank value wins and ""
            // means neither view has it.
            string[] roots = { @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\TeamViewer", @"HKEY_LOCAL_MACHINE\SOFTWARE\TeamViewer" };
            foreach (string root in roots) {
                try {
                    object value = Registry.GetValue(root, valueName, null);
                    string text = value == null ? "" : Convert.ToString(value).Trim();
                    if (!string.IsNullOrEmpty(text)) return text;
                } catch { }
            }
            return "";
        }

        private static bool HasTeamViewerDeviceManagementState() {
            // Only the existence of a SharedState key is checked, as a sign the device is already
            // under device management.
            string[] stateKeys = {
                @"SOFTWARE\WOW6432Node\TeamViewer\DeviceManagementV2\SharedState",
                @"SOFTWARE\TeamViewer\DeviceManagementV2\SharedState"
            };
            foreach (string stateKey in stateKeys) {
                try {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(stateKey)) {
                        if (key != null) return true;
                    }
                } catch { }
            }
            return false;
        }

        private static string GetTeamViewerAssignmentOwner() {
            // A company name beats an account name; with neither, the state key gives
            // "ASSIGNED_UNKNOWN"; "" means no sign of assignment at all.
            string company = ReadTeamViewerRegistryValue("OwningManagerCompanyName");
            string accountName = ReadTeamViewerRegistryValue("OwningManagerAccountName");
            if (!string.IsNullOrEmpty(company)) return company;
            if (!string.IsNullOrEmpty(accountName)) return accountName;
            return HasTeamViewerDeviceManagementState() ? "ASSIGNED_UNKNOWN" : "";
        }

        private static bool IsPrileVoTeamViewerOwner(string owner) {
            // Strips every non-alphanumeric character and upper-cases before the substring test,
            // so spaces, punctuation and case in the owner text do not matter.
            string normalized = Regex.Replace(owner ?? "", @"[^A-Za-z0-9]", "").ToUpperInvariant();
            // TeamViewer có thể hiển thị "PRILEVO" thay vì "PrileVo"
            return normalized.Contains("PRILEVO");
        }

        private void AssignTeamViewerHost() {
            // The executable is needed both to prove the client is present and to run the
            // assignment command.
            string[] paths = {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "TeamViewer", "TeamViewer.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "TeamViewer", "TeamViewer.exe")
            };
            string tvExe = "";
            foreach (string p in paths) { if (File.Exists(p)) { tvExe = p; break; } }
            if (string.IsNullOrEmpty(tvExe)) {
                Log("T: chua tim thay file thuc thi de kiem tra.");
                SetReport("Trang thai TeamViewer Host", "Chua tim thay TeamViewer.exe");
                // Without the executable, ID and alias fields are set to "CHUA_CAI" so the form
                // shows the gap explicitly.
                SetReport("Teamviewer ID", "CHUA_CAI"); SetReport("Tên hiển thị Teamviewer", "CHUA_CAI"); return;
            }
            try {
                string output;
                // Starts the service and ignores the result, since it is often already running.
                RunProcessCapture("sc.exe", "start TeamViewer", out output, 30000);
                string tvId = GetTeamViewerId();
                string alias = BuildTeamViewerAlias(tvId);
                SetReport("Teamviewer ID", tvId);
                SetReport("Tên hiển thị Teamviewer", alias);
                Log("T ID: " + tvId); Log("T Alias: " + alias);

                try {
                    // The alias is written to both registry views and failures are ignored; the
                    // assignment command below also carries it.
                    Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\TeamViewer", "DeviceName", alias);
                    Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\TeamViewer", "DeviceName", alias);
                } catch { }

                string curOwner = GetTeamViewerAssignmentOwner();
                // Any existing owner, including an unknown one, stops the run here so an existing
                // assignment or policy is never overwritten.
                if (!string.IsNullOrEmpty(curOwner)) {
                    if (IsPrileVoTeamViewerOwner(curOwner)) {
                        Log("T: da lien ket PrileVo (" + curOwner + "). Bo qua assignment lai.");
                        SetReport("Trang thai TeamViewer Host", "Da lien ket PrileVo - Bo qua reassign");
                    } else if (curOwner == "ASSIGNED_UNKNOWN") {
                        Log("T: da co dau hieu Device Management assignment. Bo qua ghi de de bao toan manager/policy.");
                        SetReport("Trang thai TeamViewer Host", "Da co assignment - Bo qua reassign");
                    } else {
                        Log("T: may dang lien ket voi [" + curOwner + "]. Khong ghi de; can Admin kiem tra.");
                        SetReport("Trang thai TeamViewer Host", "Assignment khac: " + curOwner + " - Can Admin kiem tra");
                    }
                    return;
                }

                Log("T: dang thuc hien xac nhan Assignment ID...");
                // Double quotes become single quotes and line breaks become spaces so the alias
                // stays inside its quoted argument.
                string safeAlias = alias.Replace("\"", "'").Replace("\r", " ").Replace("\n", " ").Trim();
                string assignArgs = "assignment --id \"" + TeamViewerAssignmentId + "\" --device-alias=\"" + safeAlias + "\" --retries=15 --timeout=60";
                int exitCode = RunProcessCapture(tvExe, assignArgs, out output, 90000);
                // Exit code 401 gets one retry after 4 s; the code's log text attributes it to the
                // service still syncing with the cloud.
                if (exitCode == 401) {
                    Log("T: service dang dong bo cloud, dang thu lai xac nhan...");
                    Thread.Sleep(4000);
                    exitCode = RunProcessCapture(tvExe, assignArgs, out output, 90000);
                }
                // The ID may only appear during assignment on a fresh install, so it is read again
                // and reported.
                if (tvId == "UNKNOWN") { tvId = GetTeamViewerId(); SetReport("Teamviewer ID", tvId); }

                // Known exit codes get their own status: 0 success, 409 refused or blocked by
                // policy, 403 cloud unreachable; any other code is recorded as is.
                if (exitCode == 0) {
                    Log("T: [THANH CONG] Da ap dung Assignment ID voi ten: " + alias);
                    SetReport("Trang thai TeamViewer Host", "Da gan Group PrileVo - Quyen theo Assignment ID");
                } else if (exitCode == 409) {
                    Log("T: [CANH BAO] May tu choi assignment moi hoac bi Policy chan (ExitCode=409). Khong ghi de assignment cu.");
                    SetReport("Trang thai TeamViewer Host", "Da co assignment/Policy chan - Khong ghi de (409)");
                } else if (exitCode == 403) {
                    Log("T: [CANH BAO] Chua ket noi duoc Cloud. ExitCode=403");
                    SetReport("Trang thai TeamViewer Host", "Loi ket noi Cloud (ExitCode=403)");
                } else {
                    Log("T: Assignment ExitCode=" + exitCode);
                    SetReport("Trang thai TeamViewer Host", "Assignment ExitCode=" + exitCode);
                }
            } catch (Exception ex) { Log("T: loi kiem tra assignment - " + ex.Message); SetReport("Trang thai TeamViewer Host", "Loi assignment: " + ex.Message); }
        }
        // ── Helpers ──
        private string FindInstaller(string pattern) {
            // Folders are tried in this order and searched recursively; the first folder with any
            // match wins, and within it the name that sorts last is returned.
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string[] searchDirs = {
                Path.Combine(baseDir, @"BoCaiDat\BoCaiDat260821"), Path.Combine(baseDir, @"BoCaiDat\BoCaiDat260821\Zabix"),
                Path.Combine(baseDir, @"BoCaiDat260821"), Path.Combine(baseDir, @"BoCaiDat260821\Zabix"),
                Path.Combine(baseDir, "BoCaiDat"), Path.Combine(baseDir, @"BoCaiDat\Setup"), Path.Combine(baseDir, @"BoCaiDat\Zabix"),
                Path.Combine(baseDir, "Setup"), Path.Combine(baseDir, "Zabix"), baseDir,
                @"C:\ProgramData\PrileVoSetup\BoCaiDat",
                Path.GetDirectoryName(baseDir.TrimEnd('\\'))
            };
            foreach (string dir in searchDirs) {
                if (!Directory.Exists(dir)) continue;
                try { var files = Directory.GetFiles(dir, pattern, SearchOption.AllDirectories); if (files.Length > 0) { Array.Sort(files); return files[files.Length - 1]; } } catch { }
            }
            // Fallback: the last-sorting "BoCaiDat*.zip" (or any zip when none match) in the app
            // folder, its BoCaiDat subfolder or its parent is unpacked into ProgramData and
            // searched.
            try {
                string[] zipDirs = { baseDir, Path.Combine(baseDir, "BoCaiDat"), Path.GetDirectoryName(baseDir.TrimEnd('\\')) };
                foreach (string dir in zipDirs) {
                    if (!Directory.Exists(dir)) continue;
                    var zips = Directory.GetFiles(dir, "BoCaiDat*.zip", SearchOption.TopDirectoryOnly);
                    if (zips.Length == 0) zips = Directory.GetFiles(dir, "*.zip", SearchOption.TopDirectoryOnly);
                    if (zips.Length > 0) {
                        Array.Sort(zips); var zp = zips[zips.Length - 1]; string extractDir = @"C:\ProgramData\PrileVoSetup\BoCaiDat"; Log("Dang tu dong giai nen bo cai tu " + Path.GetFileName(zp) + "...");
                        // Expand-Archive errors are swallowed inside the script, so success is
                        // judged only by the file search that follows.
                        Directory.CreateDirectory(extractDir); string output; RunProcessCapture("powershell.exe", "-NoProfile -NonInteractive -Command \"try { Expand-Archive -LiteralPath '" + zp.Replace("'", "''") + "' -DestinationPath '" + extractDir.Replace("'", "''") + "' -Force -ErrorAction Stop } catch { }\"", out output, 30000);
                        if (Directory.Exists(extractDir)) { var files = Directory.GetFiles(extractDir, pattern, SearchOption.AllDirectories); if (files.Length > 0) { Array.Sort(files); return files[files.Length - 1]; } }
                    }
                }
            } catch (Exception ex) { Log("Loi giai nen tu dong: " + ex.Message); }
            // "" means not found; callers test with IsNullOrEmpty.
            return "";
        }

        private static bool IsServiceExisting(string serviceName) {
            // Exact-name WQL lookup with quotes doubled; a query error counts as not existing.
            try {
                using (ManagementObjectSearcher s = new ManagementObjectSearcher(
                        "SELECT Name FROM Win32_Service WHERE Name='" + serviceName.Replace("'", "''") + "'")) {
                    return s.Get().Count > 0;
                }
            } catch { return false; }
        }

        /// <summary>Parse số GiB từ chuỗi đã format (vd "756.0 GB") hoặc số thuần; bỏ qua hậu tố.</summary>
        private static double ParseGiBValue(string value) {
            // Takes the first number in the text, with a comma read as a decimal point: "756.0 GB"
            // gives 756.0, "12,5 GB" gives 12.5, blank or digit-free text gives 0.
            if (string.IsNullOrWhiteSpace(value)) return 0.0;
            Match m = Regex.Match(value.Replace(',', '.'), @"[0-9]+(?:\.[0-9]+)?");
            double n;
            if (!m.Success || !double.TryParse(m.Value, NumberStyles.Float,
                CultureInfo.InvariantCulture, out n)) {
                return 0.0;
            }
            return n;
        }

        private string BuildUpgradeActionPlan(string editionId, bool isWin10, bool isWin11,
            double freeGb, double junkGb, double zaloGb, string hardwareVerdict) {
            List<string> steps = new List<string>();
            // Each step line is prefixed with a running number, so steps are numbered by whichever
            // branches add them.
            int n = 1;
            bool winPro = string.Equals(editionId, "Professional", StringComparison.OrdinalIgnoreCase);
            // Pro N, Workstation and Home are checked in this order; an edition matching none of
            // them that is also not "Professional" gets a stop step.
            bool winProN = editionId.IndexOf("ProfessionalN", StringComparison.OrdinalIgnoreCase) >= 0;
            bool winWorkstation = editionId.IndexOf("Workstation", StringComparison.OrdinalIgnoreCase) >= 0;
            bool winCoreHome = editionId.IndexOf("Core", StringComparison.OrdinalIgnoreCase) >= 0 ||
                               editionId.IndexOf("Home", StringComparison.OrdinalIgnoreCase) >= 0;

            if (winProN) {
                steps.Add(n++ + ". MUC TIEU: dua Pro N ve Windows 11 Pro thuong de nap key Retail Pro. "
                    + "Dung ISO 25H2 Pro en-US da chuan bi; Microsoft khong ho tro Pro N -> Pro thuong ma "
                    + "giu app, vi vay phai backup va clean install. Workaround giu app chi duoc pilot rieng sau khi co backup/rollback.");
            } else if (winWorkstation) {
                steps.Add(n++ + ". MUC TIEU: dua Pro for Workstations ve Windows 11 Pro thuong de nap key Retail Pro. "
                    + "Kiem tra DISM /Online /Get-TargetEditions va key Pro goc trong firmware; neu Professional khong phai target hop le thi "
                    + "backup va clean install bang ISO Pro da co.");
            } else if (winCoreHome) {
                steps.Add(n++ + ". Edition Home: nhap key Pro hop le de chuyen edition truoc, khoi dong lai va scan lai; "
                    + "neu khong co license Pro thi backup va clean install.");
            } else if (!winPro) {
                steps.Add(n++ + ". DUNG: Edition " + editionId + " chua co luong in-place giu app da phe duyet. Chuyen Admin xu ly.");
            }

            if (!isWin10 && !isWin11) steps.Add(n++ + ". DUNG: He dieu hanh hien tai khong thuoc luong Windows 10/11.");

            // At 40 GB free nothing has to be cleaned; below that, junk cleanup comes first and
            // chat data only if junk alone is not enough.
            if (freeGb >= 40) {
                steps.Add(n++ + ". O C con " + freeGb.ToString("0.0", CultureInfo.InvariantCulture) +
                    " GB: dat nguong 40 GB, khong can xoa du lieu Zalo.");
            } else {
                // Projected free space after junk cleanup; e.g. 25.0 free plus 8.0 junk gives
                // 33.0, short of 40, so 7.0 GB more must be freed.
                double junkOnly = freeGb + junkGb;
                steps.Add(n++ + ". O C con " + freeGb.ToString("0.0", CultureInfo.InvariantCulture) +
                    " GB: chua dat 40 GB. Don rac he thong co the thu hoi khoang " +
                    junkGb.ToString("0.0", CultureInfo.InvariantCulture) + " GB, sau do BAT BUOC scan lai.");
                if (junkOnly < 40.0) {
                    double deeperNeed = 40.0 - junkOnly;
                    steps.Add(n++ + ". Neu sau khi don rac van thieu, can giai phong them toi thieu " +
                        deeperNeed.ToString("0.0", CultureInfo.InvariantCulture) + " GB. Zalo dang chiem" +
                        " tong cong khoang " + zaloGb.ToString("0.0", CultureInfo.InvariantCulture) +
                        " GB.");
                    steps.Add(n++ + ". Don Zalo theo thu tu: cache/temp/log -> media da dong bo/da backup. " +
                        "KHONG tu dong xoa database tin nhan, tai khoan hay thu muc cai dat Zalo.");
                    steps.Add(n++ + ". Scan lai lan nua. Neu van duoi 40 GB: di chuyen du lieu ca nhan sang o khac/nang SSD; khong chay Setup.");
                } else {
                    // Junk alone would be enough, e.g. 32.0 free plus 10.0 junk gives 42.0, so
                    // only junk cleanup and a rescan are advised.
                    steps.Add(n++ + ". Du kien sau don rac dat " + junkOnly.ToString("0.0", CultureInfo.InvariantCulture) +
                        " GB; chua can don Zalo. Chi tiep tuc khi ket qua scan thuc te >= 40 GB.");
                }
            }

            // One hardware step per verdict; READY adds nothing here.
            if (hardwareVerdict == "NEEDS_BIOS") {
                steps.Add(n++ + ". Bat PTT/fTPM, UEFI va Secure Boot trong BIOS, sau do scan lai.");
            } else if (hardwareVerdict == "NEEDS_MBR2GPT") {
                steps.Add(n++ + ". Backup va kiem tra phuc hoi truoc khi chuyen MBR sang GPT; chuyen xong phai scan lai.");
            } else if (hardwareVerdict == "NOT_SUPPORTED_CPU" || hardwareVerdict == "NOT_SUPPORTED") {
                steps.Add(n++ + ". Phan cung khong duoc ho tro: tach pilot/ke hoach thay may; khong bypass trong luong tu dong.");
            } else if (hardwareVerdict == "NEEDS_REVIEW") {
                steps.Add(n++ + ". Chuyen Admin doc log vi du lieu phan cung chua du de ket luan.");
            }

            // The go-ahead step is only added for Windows 10 Pro with 40 GB free and a READY
            // hardware verdict.
            if (winPro && freeGb >= 40.0 && hardwareVerdict == "READY") {
                if (isWin10) {
                    steps.Add(n++ + ". SAN SANG: chay Compatibility ScanOnly bang ISO 25H2 Pro en-US; chi upgrade khi Setup cho phep Keep personal files and apps.");
                }
            }
            // Steps are joined with the platform newline into one report string.
            return string.Join(Environment.NewLine, steps.ToArray());
        }

        private void DetermineVerdicts(string win11HardwareVerdict) {
            // Reads back fields written by earlier steps; text sizes are parsed to numbers, so a
            // missing size field parses to 0.
            string editionId = GetReport("Windows Edition ID");
            string currentWin = GetReport("Windows hien tai");
            string activation = GetReport("Trang thai Active");
            string freeDiskGbText = GetReport("O C con trong (GB)");
            double freeDiskGb = ParseGiBValue(freeDiskGbText);
            double junkGb = ParseGiBValue(GetReport("Rac co the don (GB)"));
            double zaloGb = ParseGiBValue(GetReport("Tong Zalo (GB)"));

            // OS family comes from the label built by GetCurrentWindowsVersion, which has already
            // relabelled build 22000 and later as Windows 11.
            bool isWin10 = currentWin.IndexOf("Windows 10", StringComparison.OrdinalIgnoreCase) >= 0;
            bool isWin11 = currentWin.IndexOf("Windows 11", StringComparison.OrdinalIgnoreCase) >= 0;

            bool winPro = string.Equals(editionId, "Professional", StringComparison.OrdinalIgnoreCase);
            bool winCoreHome = editionId.IndexOf("Core", StringComparison.OrdinalIgnoreCase) >= 0 ||
                               editionId.IndexOf("Home", StringComparison.OrdinalIgnoreCase) >= 0;
            // Here Pro N needs an exact "ProfessionalN" match, while BuildUpgradeActionPlan
            // accepts it as a substring.
            bool winProN = string.Equals(editionId, "ProfessionalN", StringComparison.OrdinalIgnoreCase);
            bool winWorkstation = editionId.IndexOf("Workstation", StringComparison.OrdinalIgnoreCase) >= 0;

            string win11Verdict; string win11Detail;

            // Windows 11 always counts as done; on Windows 10 the branches are taken in order,
            // first match wins.
            if (isWin11) {
                win11Verdict = "ALREADY_WIN11"; win11Detail = "May da chay Windows 11. Khong can nang cap OS hay thao tac BIOS.";
            } else if (isWin10) {
                if (win11HardwareVerdict == "READY" && freeDiskGb >= 40.0) {
                    win11Verdict = "READY_UPGRADE_DIRECT"; win11Detail = "Du dieu kien nang cap truc tiep len Win 11 Pro bang file ISO (Chay setup.exe chon 'Keep personal files and apps').";
                } else if (win11HardwareVerdict == "READY" && freeDiskGb >= 30.0) {
                    win11Verdict = "WARNING_LOW_DISK"; win11Detail = "Phan cung dat nhung O C con " + freeDiskGbText + " (30-39 GB: Canh bao sat nguong). Don dep rac/Zalo len >= 40 GB truoc khi chay upgrade.";
                } else if (freeDiskGb < 30.0 && win11HardwareVerdict != "NOT_SUPPORTED_CPU" && win11HardwareVerdict != "NOT_SUPPORTED") {
                    win11Verdict = "LOW_DISK_SPACE"; win11Detail = "O C chi con " + freeDiskGbText + " (< 30 GB). Khong du dung luong tao Windows.old va migrate. Can don dep Zalo/rac truoc.";
                } else if (win11HardwareVerdict == "NEEDS_REVIEW") {
                    win11Verdict = "NEEDS_REVIEW";
                    win11Detail = "Chua du du lieu de ket luan tu dong. Can Admin xem cac dong CAN XEM/CHUA DAT trong log; khong de xuat thay may chi vi ket qua chua xac dinh.";
                } else if (win11HardwareVerdict == "NEEDS_BIOS") {
                    win11Verdict = "NEEDS_BIOS_CONFIG"; win11Detail = "Mainboard ho tro Intel PTT / AMD fTPM. Vao BIOS bat PTT/fTPM va Secure Boot, sau do chay check lai.";
                } else if (win11HardwareVerdict == "NEEDS_MBR2GPT") {
                    win11Verdict = "NEEDS_MBR2GPT"; win11Detail = "Disk dang MBR nhung du dieu kien chuyen sang GPT. Backup du lieu, chay 'mbr2gpt.exe /convert /allowFullOS', doi BIOS sang UEFI va bat TPM.";
                } else if (win11HardwareVerdict == "NOT_SUPPORTED_CPU") {
                    win11Verdict = "UNSUPPORTED_HARDWARE_LEGACY"; win11Detail = "CPU nam trong danh sach khong ho tro cua he thong cua hang. Khong bypass trong luong chuan. De xuat giu Win 10 hoac thay may.";
                } else if (win11HardwareVerdict == "NOT_SUPPORTED") {
                    win11Verdict = "HARDWARE_INSUFFICIENT";
                    win11Detail = "May khong dat mot hoac nhieu dieu kien cot loi cua Windows 11. Xem chi tiet CHUA DAT trong log truoc khi de xuat thay may.";
                } else {
                    win11Verdict = "NEEDS_REVIEW";
                    win11Detail = "Ket qua phan cung chua duoc phan loai. Can Admin kiem tra log; khong tu dong de xuat thay may.";
                }
            } else {
                win11Verdict = "UNSUPPORTED_OS"; win11Detail = "Tool chi danh gia luong Windows 10 va Windows 11.";
            }

            string actKey; string actDetail;
            // Activation advice depends on OS family and edition; on Windows 11 Pro the Licensed
            // status turns READY_ACTIVATE into ALREADY_ACTIVATED.
            if (isWin11) {
                if (winPro) {
                    actKey = "READY_ACTIVATE"; actDetail = "May da la Win 11 Pro. Chi can nap key Retail va active online (slmgr /ipk + /ato) la hoan tat!";
                    if (string.Equals(activation, "Licensed", StringComparison.OrdinalIgnoreCase)) {
                        actKey = "ALREADY_ACTIVATED"; actDetail = "May da la Win 11 Pro va da co ban quyen. Co the thay key Retail moi (slmgr /ipk + /ato) neu muon chuyen license.";
                    }
                } else if (winCoreHome) {
                    actKey = "UPGRADE_EDITION_HOME"; actDetail = "May dang la Win 11 Home. Dung lenh 'changepk.exe /ProductKey <KEY_PRO>' de nang len Win 11 Pro (khong mat du lieu).";
                } else if (winProN) {
                    actKey = "EDITION_MISMATCH_PRO_N";
                    actDetail = "Muc tieu la Win 11 Pro thuong + key Retail Pro. Pro N khong nhan key Pro non-N; dung ISO Pro 25H2 da co de clean install sau backup. Luong workaround giu app phai pilot rieng.";
                } else if (winWorkstation) {
                    actKey = "EDITION_MISMATCH_WORKSTATION";
                    actDetail = "Muc tieu la Win 11 Pro thuong + key Retail Pro. Kiem tra downgrade eligibility/key Pro firmware; neu khong hop le thi backup va clean install bang ISO Pro 25H2 da co.";
                } else { actKey = "UNSUPPORTED_EDITION"; actDetail = "Edition hien tai la '" + editionId + "'. Can dua ve Windows Pro truoc khi dung key Retail."; }
            } else if (isWin10) {
                if (winPro) { actKey = "UPGRADE_OS_THEN_ACTIVATE"; actDetail = "May dang la Win 10 Pro. Nâng cấp lên Win 11 Pro bằng ISO trước, sau đó mới nhập key Retail và active online."; }
                else if (winCoreHome) { actKey = "UPGRADE_EDITION_HOME"; actDetail = "May dang la Win 10 Home. Dung 'changepk.exe' de nang len Win 10 Pro truoc, roi moi nang len Win 11 Pro."; }
                else if (winProN) {
                    actKey = "EDITION_MISMATCH_PRO_N";
                    actDetail = "Muc tieu la Win 11 Pro thuong + key Retail Pro. Dung ISO Pro 25H2 da co; duong Pro N -> Pro thuong giu app khong duoc Microsoft ho tro, mac dinh backup va clean install.";
                } else if (winWorkstation) {
                    actKey = "EDITION_MISMATCH_WORKSTATION";
                    actDetail = "Muc tieu la Win 11 Pro thuong + key Retail Pro. Kiem tra downgrade eligibility/key Pro firmware; neu khong hop le thi backup va clean install bang ISO Pro 25H2 da co.";
                }
                else { actKey = "UNSUPPORTED_EDITION"; actDetail = "Edition '" + editionId + "' chua ho tro."; }
            } else { actKey = "UNSUPPORTED_OS"; actDetail = "Khong thuc hien xu ly license tren he dieu hanh nay."; }

            // On Windows 10, Pro N and Workstation override the upgrade verdict, because those
            // editions need the special edition-change path whatever the hardware result.
            if (isWin10) {
                if (actKey == "EDITION_MISMATCH_PRO_N" || actKey == "EDITION_MISMATCH_WORKSTATION") {
                    win11Verdict = "EDITION_MEDIA_MISMATCH";
                    win11Detail = "Dung ISO Pro 25H2 en-US da co lam media dich. Day la luong chuyen edition dac biet: mac dinh backup + clean install; khong cam ket giu app bang Registry workaround.";
                }
            }

            string actPlan = BuildUpgradeActionPlan(editionId, isWin10, isWin11, freeDiskGb, junkGb,
                zaloGb, win11HardwareVerdict);
            SetReport("Kha nang nang cap Win 11", win11Verdict);
            SetReport("Kha nang active Key Retail", actKey);

            Log("Kha nang nang cap Win 11: " + win11Verdict);
            // One guidance text with three labelled sections, plus a WPS section when that step
            // produced a result.
            string guidance = "[Nang cap Win 11] " + win11Detail + "\n[Active key] " + actDetail + "\n[Ke hoach hanh dong]\n" + actPlan;
            if (_wpsResult != null) {
                guidance += "\n[WPS] " + _wpsResult.Status + (_wpsResult.Complete
                    ? ". Da cau hinh AppLocker; can kiem thu chan tren may pilot."
                    : ". Chua hoan tat go/chan WPS. Admin xem log WPS; khong coi da chan thanh cong.");
            }
            SetReport("Huong xu ly goi y", guidance);
            Log("Xu ly: [Nang cap Win 11] " + win11Detail);
            Log("Ke hoach hanh dong:\n" + actPlan);

            string overall;
            // OK needs Windows 11 with a ready or active key; READY needs a direct upgrade path;
            // the three hardware or OS blocks give BLOCKED; anything else needs action.
            if (win11Verdict == "ALREADY_WIN11" && (actKey == "ALREADY_ACTIVATED" || actKey == "READY_ACTIVATE")) { overall = "OK"; }
            else if (win11Verdict == "READY_UPGRADE_DIRECT") { overall = "READY"; }
            else if (win11Verdict == "HARDWARE_INSUFFICIENT" || win11Verdict == "UNSUPPORTED_HARDWARE_LEGACY" || win11Verdict == "UNSUPPORTED_OS") { overall = "BLOCKED"; }
            else { overall = "NEEDS_ACTION"; }

            // An incomplete WPS result turns OK or READY into NEEDS_ACTION; BLOCKED stays as it
            // is.
            if (_wpsResult != null && !_wpsResult.Complete && (overall == "OK" || overall == "READY")) {
                overall = "NEEDS_ACTION";
            }
            SetReport("Trang thai tong", overall);
            Log("Trang thai tong: " + overall);
        }

        // ════════════════════════════════════════════════════
        //  Google Form submission
        // ════════════════════════════════════════════════════
        public void SubmitGoogleForm() {
            // The full log up to this point is stored as a report field so it goes out with the
            // form.
            SetReport("Log tom tat", string.Join("\n", _logLines.ToArray()));
            // Only a null variable falls back to the built-in URL; a variable set to blank skips
            // sending.
            string formUrl = Environment.GetEnvironmentVariable("REPORT_FORM_URL") ?? GoogleFormResponseUrl;
            if (string.IsNullOrWhiteSpace(formUrl)) {
                Log("Google Form: chua cau hinh URL -> bo qua gui bao cao.");
                return;
            }
            try {
                NameValueCollection v = new NameValueCollection();
                v[EntryRunId] = GetReport("Run ID");
                v[EntryToolVersion] = GetReport("Tool Version");
                v[EntryTimestamp] = GetReport("Thoi gian chay");
                v[EntryStoreId] = GetReport("ID Cua hang");
                v[EntryStoreName] = GetReport("Ten Cua hang");
                v[EntryPcName] = GetReport("PC Name");
                v[EntryPublicIp] = GetReport("Public IP WAN");
                v[EntryUserName] = GetReport("User dang dang nhap");
                v[EntryIsAdmin] = GetReport("Co quyen Admin");
                v[EntryMoboUuid] = GetReport("Motherboard UUID");
                v[EntryBiosSerial] = GetReport("BIOS Serial");
                v[EntryWindowsCurrent] = GetReport("Windows hien tai");
                v[EntryEditionId] = GetReport("Windows Edition ID");
                v[EntryActiveStatus] = GetReport("Trang thai Active");
                v[EntryLicenseChannel] = GetReport("Kenh License");
                v[EntryPartialKey] = GetReport("5 so cuoi Key");
                v[EntryMachineModel] = GetReport("Hang va Model may");
                v[EntryCpuModel] = GetReport("Model CPU");
                v[EntryCpuVerdict] = GetReport("Danh gia CPU");
                v[EntryMainboard] = GetReport("Mainboard");
                v[EntryMainVerdict] = GetReport("Danh gia Mainboard");
                v[EntryRamGb] = GetReport("RAM (GB)");
                v[EntryFirmware] = GetReport("Firmware");
                v[EntrySecureBoot] = GetReport("Secure Boot");
                v[EntryTpm] = GetReport("TPM 2.0");
                v[EntryDiskFormat] = GetReport("Dinh dang dia he thong");
                v[EntryMbr2Gpt] = GetReport("MBR2GPT");
                v[EntryDiskTotalGb] = GetReport("Tong dung luong O C (GB)");
                v[EntryDiskFreeGb] = GetReport("O C con trong (GB)");
                v[EntryZaloDetail] = GetReport("Zalo chi tiet theo User");
                v[EntryZaloTotalGb] = GetReport("Tong Zalo (GB)");
                v[EntryJunkGb] = GetReport("Rac co the don (GB)");
                v[EntryWin11Verdict] = GetReport("Kha nang nang cap Win 11");
                v[EntryActivationVerdict] = GetReport("Kha nang active Key Retail");
                v[EntryActionGuide] = GetReport("Huong xu ly goi y");
                v[EntryOverallStatus] = GetReport("Trang thai tong");
                v[EntryLogSummary] = GetReport("Log tom tat");
                v[EntryZabbixStatus] = GetReport("Trang thai Zabbix Agent");
                v[EntryZabbixHostname] = GetReport("Zabbix Hostname");
                v[EntryTeamViewerStatus] = GetReport("Trang thai TeamViewer Host");
                v[EntryTeamViewerId] = GetReport("Teamviewer ID");
                v[EntryTeamViewerAlias] = GetReport("Tên hiển thị Teamviewer");
                // Post-rename name falls back to the data name, then to the current name, so the
                // field is never blank when a PC Name was collected.
                string pcAfter = GetReport("Ten may sau khi doi");
                if (string.IsNullOrEmpty(pcAfter)) pcAfter = GetReport("Ten may theo file data");
                if (string.IsNullOrEmpty(pcAfter)) pcAfter = GetReport("PC Name");
                v[EntryPcNameAfter] = pcAfter;

                // 8-second timeout; any error is logged, not thrown, so a failed send does not
                // break the caller.
                using (TimeoutWebClient w = new TimeoutWebClient(8000)) {
                    w.UploadValues(formUrl, "POST", v);
                }
                Log("Google Form: da gui bao cao thanh cong len Google Sheet Dashboard.");
            } catch (Exception ex) { Log("Google Form: gui report that bai - " + ex.Message); }
        }

        // ════════════════════════════════════════════════════
        //  Utility
        // ════════════════════════════════════════════════════
        public string GetPublicIP() {
            try {
                using (TimeoutWebClient wc = new TimeoutWebClient(3000)) {
                    // Default lookup service unless PUBLIC_IP_URL is set; the trimmed body is used
                    // as the IP, with "UNKNOWN" on any error or on the 3-second timeout.
                    return wc.DownloadString(Environment.GetEnvironmentVariable("PUBLIC_IP_URL") ?? "https://api.ipify.org").Trim();
                }
            } catch { return "UNKNOWN"; }
        }

        private string GetWmiValue(string wmiClass, string property) {
            // Returns the first non-blank value across all instances, trimmed; no value or a query
            // error yields "UNKNOWN".
            try {
                using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT " + property + " FROM " + wmiClass)) {
                    foreach (ManagementObject mo in s.Get()) {
                        string v = Convert.ToString(mo[property]);
                        if (!string.IsNullOrWhiteSpace(v)) return v.Trim();
                    }
                }
            } catch { }
            return "UNKNOWN";
        }

        /// <summary>Thực thi không bị deadlock khi stdout/stderr lớn (đọc async), tự kill nếu quá timeoutMs.</summary>
        private int RunProcessCapture(string fileName, string arguments, out string output, int timeoutMs = 30000) {
            // Output is gathered by async handlers so a child writing a lot to both streams cannot
            // block on a full pipe.
            StringBuilder sbOut = new StringBuilder();
            StringBuilder sbErr = new StringBuilder();
            ProcessStartInfo psi = new ProcessStartInfo(fileName, arguments) {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
            };
            try {
                using (Process p = new Process { StartInfo = psi }) {
                    p.OutputDataReceived += (s, e) => { if (e.Data != null) sbOut.AppendLine(e.Data); };
                    p.ErrorDataReceived += (s, e) => { if (e.Data != null) sbErr.AppendLine(e.Data); };
                    // -1 means the process could not start, timed out or threw, which callers
                    // treat as failure.
                    if (!p.Start()) { output = ""; return -1; }
                    p.BeginOutputReadLine();
                    p.BeginErrorReadLine();
                    bool exited = p.WaitForExit(timeoutMs);
                    // The second, unbounded WaitForExit waits for the async readers to flush the
                    // last output lines after exit.
                    if (exited) p.WaitForExit();
                    else { try { p.Kill(); } catch { } }
                    // Stdout then stderr, joined by a space and trimmed, so callers parsing output
                    // see stderr text after stdout.
                    output = (sbOut.ToString() + " " + sbErr.ToString()).Trim();
                    return exited ? p.ExitCode : -1;
                }
            } catch (Exception ex) { output = "Loi thuc thi: " + ex.Message; return -1; }
        }

        private static string DecryptDatabaseText(string rawContent) {
            // Input must be "PRILEVO_ENC_V1:" followed by Base64 of AES-CBC ciphertext with PKCS7
            // padding; a wrong prefix throws before any decoding.
            if (string.IsNullOrWhiteSpace(rawContent)) {
                throw new InvalidDataException("Du lieu tai tu Drive dang rong.");
            }
            string text = rawContent.TrimStart('\uFEFF').Trim();
            if (!text.StartsWith("PRILEVO_ENC_V1:", StringComparison.Ordinal)) {
                throw new InvalidDataException(
                    "Du lieu tai tu Drive khong dung dinh dang ma hoa PRILEVO_ENC_V1.");
            }
            try {
                string base64 = text.Substring("PRILEVO_ENC_V1:".Length).Trim();
                byte[] encryptedBytes = Convert.FromBase64String(base64);
                // The UTF-8 byte lengths must be 32 for the key (AES-256) and 16 for the IV, or
                // AES rejects them and the catch wraps the error.
                byte[] key = Encoding.UTF8.GetBytes("KEY_PLACEHOLDER_32_BYTES_LONG!!!");
                byte[] iv = Encoding.UTF8.GetBytes("IV_PLACEHOLDER16"); // 16 chars

                using (System.Security.Cryptography.Aes aes = System.Security.Cryptography.Aes.Create()) {
                    aes.Key = key; aes.IV = iv;
                    aes.Mode = System.Security.Cryptography.CipherMode.CBC;
                    aes.Padding = System.Security.Cryptography.PaddingMode.PKCS7;
                    using (System.Security.Cryptography.ICryptoTransform decryptor = aes.CreateDecryptor()) {
                        byte[] decrypted = decryptor.TransformFinalBlock(encryptedBytes, 0, encryptedBytes.Length);
                        return Encoding.UTF8.GetString(decrypted);
                    }
                }
            } catch (Exception ex) {
                // Bad Base64, a wrong key or broken padding all surface as one
                // InvalidDataException with the original as inner exception.
                throw new InvalidDataException("Khong giai ma duoc data.enc tai tu Drive.", ex);
            }
        }

        public List<StoreRecord> LoadStoreRecords() {
            List<StoreRecord> records = new List<StoreRecord>();
            string encText = "";
            Exception lastException = null;
            // Không tải được thì KHÔNG cho chạy tiếp (để tránh nhầm IP = UNKNOWN);
            // thử lại vài lần rồi mới báo lỗi.
            string dataUrl = Environment.GetEnvironmentVariable("STORE_DATA_URL");
            // With STORE_DATA_URL set both candidates are that URL, so it is simply tried twice
            // per round.
            string[] urlCandidates = { dataUrl ?? CsvUrlFallback, dataUrl ?? CsvUrl };
            // Up to 3 rounds over both URLs with a 1 s pause between rounds; the loop ends once a
            // body with the right header is held.
            for (int attempt = 0; attempt < 3 && string.IsNullOrWhiteSpace(encText); attempt++) {
                foreach (string downloadUrl in urlCandidates) {
                    try {
                        using (TimeoutWebClient wc = new TimeoutWebClient(20000)) {
                            byte[] bytes = wc.DownloadData(downloadUrl);
                            encText = Encoding.UTF8.GetString(bytes);
                        }
                        encText = encText.TrimStart('\uFEFF').Trim();
                        if (encText.StartsWith("PRILEVO_ENC_V1:", StringComparison.Ordinal)) {
                            // Leaves the URL loop only; the outer loop then stops because encText
                            // is no longer blank.
                            break;
                        }
                        lastException = new InvalidDataException(
                            "Google Drive tra ve noi dung khong dung header PRILEVO_ENC_V1.");
                        // A body without the header (such as an HTML page) is discarded so the
                        // next URL or round is tried.
                        encText = "";
                    } catch (Exception ex) {
                        lastException = ex;
                        encText = "";
                    }
                }
                if (string.IsNullOrWhiteSpace(encText) && attempt < 2) {
                    Thread.Sleep(1000);
                }
            }
            if (string.IsNullOrWhiteSpace(encText)) {
                string detail = lastException == null ? "Khong nhan duoc du lieu" : lastException.Message;
                throw new InvalidOperationException(
                    "Khong tai duoc data.enc tu Google Drive. Vui long kiem tra Internet va lien he Admin.\n\nChi tiet: " + detail, lastException);
            }

            // Giải mã AES-256 CBC
            string decrypted = DecryptDatabaseText(encText);
            if (string.IsNullOrWhiteSpace(decrypted)) {
                throw new InvalidDataException(
                    "Data.enc sau khi giai ma khong co du lieu. Vui long lien he Admin.");
            }

            // Both CR and LF split lines and empty pieces are dropped, so CRLF files and blank
            // lines parse the same.
            string[] lines = decrypted.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // A header plus at least one data row is needed.
            if (lines.Length <= 1) {
                throw new InvalidDataException(
                    "Data.enc khong co danh sach cua hang hop le. Vui long lien he Admin.");
            }

            // Detect column order from header
            string[] headerParts = ParseCsvLine(lines[0]);
            // Defaults used when the header names are not recognised: date, ID, name, IP, PC name
            // in that order.
            int idxDateExp = 0, idxId = 1, idxName = 2, idxIp = 3, idxPcName = 4;
            for (int h = 0; h < headerParts.Length; h++) {
                string col = headerParts[h].Trim().ToLowerInvariant();
                // Each header cell is assigned to the first rule it matches: header "Date,ID,Ten
                // CH,IP,PC Name" maps columns 0–4 to date, ID, name, IP and PC name.
                if (col.Contains("date") || col.Contains("exp")) idxDateExp = h;
                else if (col.Contains("id") || col.Contains("mã") || col.Contains("ma")) idxId = h;
                else if (col.Contains("ten") || col.Contains("ch") || col.Contains("store") || col.Contains("name") && !col.Contains("pc")) idxName = h;
                else if (col.Contains("ip") || col.Contains("white") || col.Contains("allowed")) idxIp = h;
                else if (col.Contains("pc") || col.Contains("computer") || col.Contains("hostname")) idxPcName = h;
            }

            // A blank date cell inherits the last non-blank date above it, as with a date written
            // once for a block of rows.
            string carryDateExp = "";
            for (int i = 1; i < lines.Length; i++) {
                string[] parts = ParseCsvLine(lines[i]);
                // Rows with fewer than four fields are skipped regardless of which columns were
                // mapped.
                if (parts.Length < 4) continue;
                string dateExp = idxDateExp < parts.Length ? parts[idxDateExp].Trim() : "";
                if (!string.IsNullOrWhiteSpace(dateExp)) carryDateExp = dateExp;

                string rowId = idxId < parts.Length ? parts[idxId].Trim() : "";
                string rowName = idxName < parts.Length ? parts[idxName].Trim() : "";
                string ipRaw = idxIp < parts.Length ? parts[idxIp].Trim() : "";
                string pcName = idxPcName < parts.Length ? parts[idxPcName].Trim() : "";

                // A row needs an ID or a name to count; rows with neither are skipped.
                if (string.IsNullOrEmpty(rowId) && string.IsNullOrEmpty(rowName)) continue;
                records.Add(new StoreRecord { DateExp = carryDateExp, Id = rowId, StoreName = rowName, AllowedIp = ipRaw, PcName = pcName });
            }
            // A header followed only by skipped rows is an error too, not an empty list.
            if (records.Count == 0) {
                throw new InvalidDataException(
                    "Khong doc duoc cua hang nao trong data.enc. Vui long lien he Admin.");
            }
            return records;
        }


        private void CancelLegacyDeploymentCleanup() {
            try {
                string query;
                // Lists all scheduled tasks as headerless CSV; a nonzero exit only logs and stops.
                int exit = RunProcessCapture("schtasks.exe", "/Query /FO CSV /NH", out query, 15000);
                if (exit != 0) { Log("Khong kiem tra duoc lich tu xoa cu. ExitCode=" + exit); return; }
                foreach (string[] fields in VersionPolicyClient.ReadCsvRows(query)) {
                    // The first CSV column is the task name; VersionPolicyClient decides which
                    // names belong to the old cleanup schedule.
                    if (fields.Length == 0 || !VersionPolicyClient.IsLegacyCleanupTaskName(fields[0])) continue;
                    string taskName = fields[0];
                    string output;
                    // Each flagged task is deleted by name with /F so no confirmation prompt
                    // blocks; each result is logged on its own.
                    int deleteExit = RunProcessCapture("schtasks.exe", "/Delete /TN \"" + taskName + "\" /F", out output, 10000);
                    Log(deleteExit == 0 ? "Da huy lich tu xoa bo cai cu: " + taskName : "Chua huy duoc lich tu xoa cu: " + taskName + ". ExitCode=" + deleteExit);
                }
            } catch (Exception ex) { Log("Loi huy lich tu xoa cu: " + ex.Message); }
        }

        internal static string[] ParseCsvLine(string line) {
            // Splits on commas outside double quotes; quote characters toggle the state and are
            // not kept, e.g. a,"b,c",d gives a | b,c | d, and "" inside a quoted field leaves
            // nothing.
            List<string> fields = new List<string>();
            StringBuilder sb = new StringBuilder();
            bool inQuotes = false;
            for (int i = 0; i < line.Length; i++) {
                char c = line[i];
                if (c == '"') { inQuotes = !inQuotes; }
                else if (c == ',' && !inQuotes) { fields.Add(sb.ToString()); sb.Clear(); }
                else { sb.Append(c); }
            }
            // The last field is added after the loop, so an empty line gives one empty field and a
            // trailing comma gives a trailing empty field.
            fields.Add(sb.ToString());
            return fields.ToArray();
        }

        private static string NormalizeIp(string rawIp) {
            // Null becomes "", and surrounding spaces and trailing dots are removed before the
            // exact comparison in CollectStoreIdentity.
            return (rawIp ?? "").Trim().TrimEnd('.');
        }

        private static bool IsSystemProfile(string userName) {
            // Built-in and template profile folders are skipped in the chat-data and temp scans;
            // names starting with "defaultuser" are caught by prefix.
            return string.Equals(userName, "Public", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(userName, "Default", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(userName, "Default User", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(userName, "All Users", StringComparison.OrdinalIgnoreCase) ||
                   userName.StartsWith("defaultuser", StringComparison.OrdinalIgnoreCase);
        }

        private static long GetDirectorySizeSafe(string path) {
            // Missing path gives 0; the walk is iterative with an explicit stack so deep trees
            // cannot overflow the call stack.
            if (!Directory.Exists(path)) return 0;
            long total = 0;
            Stack<string> pending = new Stack<string>();
            pending.Push(path);
            // Giới hạn này chỉ dùng để ĐO, không xóa file.
            int maxDirVisits = 3000;
            int visits = 0;
            // At most 3000 directories are visited; larger trees stop early and the total then
            // counts only what was visited.
            while (pending.Count > 0 && visits++ < maxDirVisits) {
                string current = pending.Pop();
                try {
                    DirectoryInfo di = new DirectoryInfo(current);
                    // Không theo reparse point/junction (tránh vòng lặp lặp vô hạn)
                    if ((di.Attributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint &&
                        !string.Equals(current, path, StringComparison.OrdinalIgnoreCase)) continue;
                    foreach (FileInfo fi in di.EnumerateFiles()) {
                        // Unreadable files and folders are skipped one by one so a single access
                        // error does not zero the total.
                        try { total += fi.Length; } catch { }
                    }
                    foreach (DirectoryInfo sub in di.EnumerateDirectories()) {
                        try { if ((sub.Attributes & FileAttributes.ReparsePoint) != FileAttributes.ReparsePoint) pending.Push(sub.FullName); } catch { }
                    }
                } catch { }
            }
            return total;
        }

        private static string FormatGiB(ulong bytes) {
            // Binary gigabytes with one decimal and invariant culture, e.g. 64424509440 bytes
            // gives "60.0 GB", which ParseGiBValue can read back.
            return (bytes / 1024.0 / 1024 / 1024).ToString("0.0", CultureInfo.InvariantCulture) + " GB";
        }

        private static bool ContainsAny(string value, string[] patterns) {
            // Case-insensitive substring test; true as soon as one pattern occurs anywhere in the
            // value.
            foreach (string p in patterns) { if (value.IndexOf(p, StringComparison.OrdinalIgnoreCase) >= 0) return true; }
            return false;
        }

        private static bool IsAdministrator() {
            try {
                // Checks the process token, so an unelevated process run by an administrator
                // returns false; any error also returns false.
                WindowsIdentity identity = WindowsIdentity.GetCurrent();
                WindowsPrincipal principal = new WindowsPrincipal(identity);
                return principal.IsInRole(WindowsBuiltInRole.Administrator);
            } catch { return false; }
        }

        /// <summary>
        /// Overwrites an existing field and stores null as "", so GetReport never returns null.
        /// </summary>
        private void SetReport(string field, string value) { _report[field] = value ?? ""; }
        /// <summary>
        /// A missing field reads as "", which the verdict code treats like an unknown value.
        /// </summary>
        private string GetReport(string field) { string v; return _report.TryGetValue(field, out v) ? v : ""; }

        public void Log(string message) {
            // Local time to the second; a null message still produces a line with just the time.
            string line = DateTime.Now.ToString("HH:mm:ss") + " " + (message ?? "");
            _logLines.Add(line);
            Console.WriteLine(line);
            // Subscribers run on the thread that called Log, after the line is already stored and
            // printed.
            if (OnLog != null) OnLog(line);
        }
    }
}
