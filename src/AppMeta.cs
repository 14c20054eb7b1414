/*
 * Defines the application's constants, picks a writable data folder, and declares the data classes
 * that are saved as JSON or filled with printer, driver, spooler and task details. Every path
 * property is rebuilt from DataDir on each read, so each access re-probes the folder by writing
 * and deleting a test file. AppConfig and WatchdogState save and load themselves through
 * JavaScriptSerializer at ConfigPath and StatePath. Both return a default-constructed object when
 * the file is missing or unreadable. The file operations shown catch their exceptions, so callers
 * get false, a default object or nothing instead of an error.
 */
using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.IO;

namespace AuraPrint
{
    public static class AppMeta
    {
        public const string AppName = "AURAPrint";
        public const string AppTitle = "AURA Print";
        public const string Version = "2.0";
        public const string Badge = "v2.0 PRO";
        public const string TaskName = "AURAPrint_Watchdog";

        /// <summary>
        /// The folder is computed on every get and never cached. Each read of ConfigPath,
        /// StatePath, LogPath or DriversCacheDir creates the folder if needed and writes a test
        /// file, so the chosen folder can differ between reads if write access changes.
        /// </summary>
        public static string DataDir
        {
            get
            {
                // Используем CommonApplicationData (C:\ProgramData\AURAPrint),
                // чтобы конфигурация и логи были общими и на правах SYSTEM (для задачи watchdog)
                string baseDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                // GetFolderPath returns an empty string when the special folder is unavailable,
                // which is why the emptiness check comes before Path.Combine.
                if (string.IsNullOrEmpty(baseDir))
                {
                    baseDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                }
                string dir = Path.Combine(baseDir, AppName);
                
                // Если CommonApplicationData недоступна, или пишется с ошибкой, пробуем Local
                try
                {
                    if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                    // Проверка записи
                    string testFile = Path.Combine(dir, ".wtest");
                    // Directory.Exists only proves the folder is there. The actual write and
                    // delete prove this process can write to it, and a throw at either step sends
                    // control to the local fallback.
                    File.WriteAllText(testFile, "ok");
                    File.Delete(testFile);
                    return dir;
                }
                catch
                {
                    // fallback: LocalAppData
                    string fallback = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppName);
                    // The fallback folder is returned even if creating it fails, and it is never
                    // write-tested. Later writes there can still fail, and the try blocks in Save
                    // and AppendLogFile absorb that.
                    try
                    {
                        if (!Directory.Exists(fallback)) Directory.CreateDirectory(fallback);
                    }
                    catch { }
                    return fallback;
                }
            }
        }

        /// <summary>
        /// Each path property calls DataDir anew. DriversCacheDir is only a path string here and is
        /// not created by this code.
        /// </summary>
        public static string ConfigPath { get { return Path.Combine(DataDir, "config.json"); } }
        public static string StatePath { get { return Path.Combine(DataDir, "state.json"); } }
        public static string LogPath { get { return Path.Combine(DataDir, "watchdog.log"); } }
        public static string DriversCacheDir { get { return Path.Combine(DataDir, "drivers_cache"); } }

        /// <summary>
        /// Under UAC a filtered, non-elevated token is not in the Administrators role, so this
        /// reports whether the process is elevated. Any failure while reading the identity yields
        /// false instead of an exception.
        /// </summary>
        public static bool IsAdmin()
        {
            try
            {
                using (var id = WindowsIdentity.GetCurrent())
                {
                    var p = new WindowsPrincipal(id);
                    return p.IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
            catch
            {
                return false;
            }
        }

        public static void AppendLogFile(string message)
        {
            try
            {
                // The timestamp uses local time in 24-hour format, the same format WatchdogState
                // writes to UpdatedAt.
                string line = "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] " + message + Environment.NewLine;
                // UTF8Encoding(false) means a newly created log file starts without a byte-order
                // mark. Any failure, including an unwritable data folder, is dropped silently, so
                // logging never throws into the caller.
                File.AppendAllText(LogPath, line, new System.Text.UTF8Encoding(false));
            }
            catch { }
        }
    }

    // Модели данных
    public class GuardedPrinterConfig
    {
        public string Name { get; set; }
        public string Kind { get; set; }
        public string Ip { get; set; }
        public string Mac { get; set; }
        public string Hostname { get; set; }
        public string SmbPath { get; set; }
        public string Mode { get; set; }
        public int PortNumber { get; set; }
        public string IppPath { get; set; }
        public bool Enabled { get; set; }

        /// <summary>
        /// JavaScriptSerializer builds objects through the parameterless constructor. Any property
        /// missing from stored JSON therefore keeps these defaults: raw port 9100, IPP path
        /// "/ipp/print" and Enabled true.
        /// </summary>
        public GuardedPrinterConfig()
        {
            Name = "";
            Kind = "ip";
            Ip = "";
            Mac = "";
            Hostname = "";
            SmbPath = "";
            Mode = "auto";
            PortNumber = 9100;
            IppPath = "/ipp/print";
            Enabled = true;
        }
    }

    public class AppConfig
    {
        public List<GuardedPrinterConfig> GuardedPrinters { get; set; }
        public int CheckIntervalMinutes { get; set; }
        public bool AutoTrackIp { get; set; }
        public bool AutoFixOffline { get; set; }
        public bool AutoRestartSpooler { get; set; }
        public bool AutoClearStuckJobs { get; set; }
        public int StuckJobMinutes { get; set; }
        public bool KeepDefaultPrinter { get; set; }
        public string PreferredDefaultPrinter { get; set; }

        /// <summary>
        /// Each default here also fills any property absent from an older or partial config.json
        /// during Load.
        /// </summary>
        public AppConfig()
        {
            GuardedPrinters = new List<GuardedPrinterConfig>();
            CheckIntervalMinutes = 2;
            AutoTrackIp = true;
            AutoFixOffline = true;
            AutoRestartSpooler = true;
            AutoClearStuckJobs = true;
            StuckJobMinutes = 5;
            KeepDefaultPrinter = true;
            PreferredDefaultPrinter = "";
        }

        public bool Save()
        {
            try
            {
                // 4,194,304 is 4 × 1024 × 1024 characters, above the serializer's default limit,
                // so long printer lists still serialize. Load uses the same limit, so anything
                // written here can be read back.
                var ser = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 4194304 };
                string json = ser.Serialize(this);
                // The whole file is overwritten in one call. Any exception, including an
                // unwritable fallback folder, turns into a false return.
                File.WriteAllText(AppMeta.ConfigPath, json, new System.Text.UTF8Encoding(false));
                return true;
            }
            catch { return false; }
        }

        public static AppConfig Load()
        {
            try
            {
                if (File.Exists(AppMeta.ConfigPath))
                {
                    // Encoding.UTF8 reads the file written without a BOM and would also skip a BOM
                    // if one were present.
                    string json = File.ReadAllText(AppMeta.ConfigPath, System.Text.Encoding.UTF8);
                    var ser = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 4194304 };
                    var cfg = ser.Deserialize<AppConfig>(json);
                    if (cfg != null)
                    {
                        // A JSON value of "GuardedPrinters": null would leave the list null.
                        // Replacing it with an empty list lets callers iterate without checks.
                        if (cfg.GuardedPrinters == null) cfg.GuardedPrinters = new List<GuardedPrinterConfig>();
                        // Zero or negative values fall back to the defaults. For example, an
                        // interval of 0 becomes 2 and stays 1 if set to 1, while a stuck-job limit
                        // of -3 becomes 5.
                        if (cfg.CheckIntervalMinutes < 1) cfg.CheckIntervalMinutes = 2;
                        if (cfg.StuckJobMinutes < 1) cfg.StuckJobMinutes = 5;
                        return cfg;
                    }
                }
            }
            catch { }
            // A missing file, malformed JSON or a null result all lead here. Nothing is written
            // back, so a broken file stays on disk until Save replaces it.
            return new AppConfig();
        }
    }

    public class WatchdogState
    {
        public string UpdatedAt { get; set; }
        public string Status { get; set; }
        public string Summary { get; set; }
        public int GuardedCount { get; set; }
        public int OnlineCount { get; set; }
        public List<string> Actions { get; set; }
        public List<string> Warnings { get; set; }

        /// <summary>
        /// Status starts as "unknown", and both counts start at 0 until filled in.
        /// </summary>
        public WatchdogState()
        {
            UpdatedAt = "";
            Status = "unknown";
            Summary = "";
            Actions = new List<string>();
            Warnings = new List<string>();
        }

        public void Save()
        {
            try
            {
                // The timestamp is stamped into this instance before serializing, so the saved
                // file records when it was written and the caller's object changes too.
                UpdatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                // Unlike AppConfig, this keeps the serializer's default length limit. JSON over
                // that limit throws before WriteAllText runs, so the previous state file is left
                // untouched.
                var ser = new System.Web.Script.Serialization.JavaScriptSerializer();
                string json = ser.Serialize(this);
                File.WriteAllText(AppMeta.StatePath, json, new System.Text.UTF8Encoding(false));
            }
            catch { }
        }

        public static WatchdogState Load()
        {
            try
            {
                if (File.Exists(AppMeta.StatePath))
                {
                    var ser = new System.Web.Script.Serialization.JavaScriptSerializer();
                    // A corrupt or empty file yields an exception or null, and both lead to a
                    // fresh default state instead of a failure.
                    var st = ser.Deserialize<WatchdogState>(File.ReadAllText(AppMeta.StatePath, System.Text.Encoding.UTF8));
                    if (st != null) return st;
                }
            }
            catch { }
            return new WatchdogState();
        }
    }

    public class IppSupplyInfo
    {
        public string Name { get; set; }
        public int Level { get; set; }
    }

    public class IppProbeResult
    {
        public bool Reachable { get; set; }
        public string Url { get; set; }
        public string Model { get; set; }
        public string Name { get; set; }
        public int StateCode { get; set; }
        public string StateText { get; set; }
        public List<string> Formats { get; set; }
        public List<IppSupplyInfo> Supplies { get; set; }

        /// <summary>
        /// Reachable stays false and StateCode stays 0 until a probe sets them. The lists are
        /// created here so callers can add to them without null checks.
        /// </summary>
        public IppProbeResult()
        {
            Url = "";
            Model = "";
            Name = "";
            StateText = "";
            Formats = new List<string>();
            Supplies = new List<IppSupplyInfo>();
        }
    }

    public class WindowsPrinterInfo
    {
        public string Name { get; set; }
        public string DriverName { get; set; }
        public string PortName { get; set; }
        public string PortDescription { get; set; }
        public string Location { get; set; }
        public string StatusText { get; set; }
        public bool IsDefault { get; set; }
        public bool WorkOffline { get; set; }
        public bool IsPaused { get; set; }
        public bool SnmpEnabled { get; set; }
        public int JobCount { get; set; }
        public string DetectedIp { get; set; }
        public string DetectedMac { get; set; }
        public string DetectedHostname { get; set; }
        public bool IsWsd { get; set; }
        public bool IsIppPort { get; set; }
        public bool IsTcpIp { get; set; }
        public bool IsSmb { get; set; }
        public bool IsUsb { get; set; }
        public bool IsVirtual { get; set; }
        public bool IsIppOnlyDriver { get; set; }
        public bool LiveReachable { get; set; }
        public double LatencyMs { get; set; }
        public bool Port9100Open { get; set; }
        public bool Port631Open { get; set; }
        public IppProbeResult LiveIpp { get; set; }
        public bool IsGuarded { get; set; }
        public List<string> RiskHints { get; set; }

        /// <summary>
        /// Every string starts empty except StatusText, which starts as "Normal". All flags are
        /// false, LatencyMs is 0, and LiveIpp stays null until a probe result is assigned.
        /// </summary>
        public WindowsPrinterInfo()
        {
            Name = "";
            DriverName = "";
            PortName = "";
            PortDescription = "";
            Location = "";
            StatusText = "Normal";
            DetectedIp = "";
            DetectedMac = "";
            DetectedHostname = "";
            RiskHints = new List<string>();
        }
    }

    public class DiscoveredPrinter
    {
        public string Ip { get; set; }
        public string Mac { get; set; }
        public string Hostname { get; set; }
        public string Model { get; set; }
        public bool Port9100 { get; set; }
        public bool Port631 { get; set; }
        public string IppUrl { get; set; }
        public string StateText { get; set; }
        public double LatencyMs { get; set; }
        public string WebUrl { get; set; }
        public List<IppSupplyInfo> Supplies { get; set; }

        /// <summary>
        /// Strings start empty and both port flags false, so an entry counts as found only through
        /// what a scan fills in.
        /// </summary>
        public DiscoveredPrinter()
        {
            Ip = "";
            Mac = "";
            Hostname = "";
            Model = "";
            IppUrl = "";
            StateText = "";
            WebUrl = "";
            Supplies = new List<IppSupplyInfo>();
        }
    }

    public class InstalledDriverInfo
    {
        public string Name { get; set; }
        public string Manufacturer { get; set; }
        public string Version { get; set; }
        public string Environment { get; set; }
        public int MajorVersion { get; set; }
    }

    public class OnlineDriverItem
    {
        public string Source { get; set; }
        public string Id { get; set; }
        public string Title { get; set; }
        public string Date { get; set; }
        public string SizeOrVersion { get; set; }
    }

    public class TaskStatusInfo
    {
        public bool Installed { get; set; }
        public string State { get; set; }
        public string LastRun { get; set; }
        public string NextRun { get; set; }
    }

    public class ActionResult
    {
        public bool Ok { get; set; }
        public string Message { get; set; }
        public List<string> Details { get; set; }

        public ActionResult()
        {
            Message = "";
            Details = new List<string>();
        }

        /// <summary>
        /// Omitting details passes an empty array. An explicit null array skips AddRange, so
        /// Details is never null in either case.
        /// </summary>
        public static ActionResult Success(string msg, params string[] details)
        {
            var r = new ActionResult { Ok = true, Message = msg };
            if (details != null) r.Details.AddRange(details);
            return r;
        }

        /// <summary>
        /// This mirrors Success with Ok set to false, so callers branch on Ok and show Message and
        /// Details in the same way.
        /// </summary>
        public static ActionResult Fail(string msg, params string[] details)
        {
            var r = new ActionResult { Ok = false, Message = msg };
            if (details != null) r.Details.AddRange(details);
            return r;
        }
    }

    public class SystemSnapshot
    {
        public List<WindowsPrinterInfo> Printers { get; set; }
        public List<InstalledDriverInfo> Drivers { get; set; }
        public string SpoolerStatus { get; set; }
        public string SpoolerStartType { get; set; }
        public TaskStatusInfo WatchdogTask { get; set; }
        public WatchdogState LastWatchdogState { get; set; }
        public List<string> ActiveSubnets { get; set; }
        public bool HasDualNicSameSubnet { get; set; }
        public bool SmbRpcFixApplied { get; set; }
        public int HealthScore { get; set; }
        public List<string> GlobalAlerts { get; set; }

        /// <summary>
        /// WatchdogTask starts with Installed false and a Russian State text meaning "not
        /// installed". HealthScore starts at 0 and the spooler fields start at "Unknown" until a
        /// snapshot fills them.
        /// </summary>
        public SystemSnapshot()
        {
            Printers = new List<WindowsPrinterInfo>();
            Drivers = new List<InstalledDriverInfo>();
            SpoolerStatus = "Unknown";
            SpoolerStartType = "Unknown";
            WatchdogTask = new TaskStatusInfo { State = "Не установлен" };
            LastWatchdogState = new WatchdogState();
            ActiveSubnets = new List<string>();
            GlobalAlerts = new List<string>();
        }
    }
}
