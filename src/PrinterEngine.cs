/*
 * Manages Windows printing from a single static class. It reads queues through the winspool API
 * and the registry, and learns printer addresses from port settings, the ARP cache, DNS and saved
 * config. It probes printers over TCP and IPP, and rewrites ports, drivers and spooler settings to
 * keep them reachable. Higher-level actions chain the helpers: CollectSnapshot scores health,
 * ConnectOrStabilizeIpPrinter and ConnectSmbPrinter build or repoint queues through generated
 * PowerShell and then record the printer in AppConfig's guarded list, and RunWatchdogOnce reloads
 * that list on each pass and repairs what it finds. AppConfig on disk is the shared state: most
 * actions load it, change it and save it back.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Security.Principal;
using System.Windows.Controls;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace AuraPrint
{
    /// <summary>
    /// All members are static, and the class keeps no fields beyond constants, so every call reads
    /// fresh system state.
    /// </summary>
    public static class PrinterEngine
    {
        /// <summary>
        /// Flag values for the winspool API. The two enum flags select local and connected queues,
        /// the attribute and status bits are tested against PRINTER_INFO_2.Attributes and Status,
        /// and PRINTER_CONTROL_RESUME is the command passed to SetPrinter at level 0.
        /// </summary>
        private const uint PRINTER_ENUM_LOCAL = 0x00000002;
        private const uint PRINTER_ENUM_CONNECTIONS = 0x00000004;
        private const uint PRINTER_ATTRIBUTE_WORK_OFFLINE = 0x00000400;
        private const uint PRINTER_STATUS_PAUSED = 0x00000001;
        private const uint PRINTER_STATUS_ERROR = 0x00000002;
        private const uint PRINTER_STATUS_OFFLINE = 0x00000080;
        private const uint PRINTER_CONTROL_RESUME = 2;

        /// <summary>
        /// Managed mirror of the native level-2 printer record that EnumPrinters fills. Field order
        /// and types must match the native layout, because records are read by stepping through the
        /// buffer by Marshal.SizeOf. The string fields stay as IntPtr because they point into that
        /// same buffer and must be read with PtrToStringUni before it is freed.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct PRINTER_INFO_2
        {
            public IntPtr pServerName;
            public IntPtr pPrinterName;
            public IntPtr pShareName;
            public IntPtr pPortName;
            public IntPtr pDriverName;
            public IntPtr pComment;
            public IntPtr pLocation;
            public IntPtr pDevMode;
            public IntPtr pSepFile;
            public IntPtr pPrintProcessor;
            public IntPtr pDatatype;
            public IntPtr pParameters;
            public IntPtr pSecurityDescriptor;
            public uint Attributes;
            public uint Priority;
            public uint DefaultPriority;
            public uint StartTime;
            public uint UntilTime;
            public uint Status;
            public uint cJobs;
            public uint AveragePPM;
        }

        /// <summary>
        /// EnumPrinters and GetIpNetTable are both used with the two-call pattern: the first call
        /// passes no buffer and only reports the byte count needed, and the second call fills the
        /// buffer allocated to that size.
        /// </summary>
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool EnumPrinters(uint flags, string name, uint level, IntPtr pPrinterEnum, uint cbBuf, out uint pcbNeeded, out uint pcReturned);

        /// <summary>
        /// Takes the buffer size in characters by reference. With a null buffer the call fails but
        /// writes the required length, which GetDefaultPrinterName uses to size its StringBuilder.
        /// </summary>
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetDefaultPrinter(StringBuilder pszBuffer, ref int pcchBuffer);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetDefaultPrinter(string pszPrinter);

        /// <summary>
        /// A handle opened here must be released with ClosePrinter; ResumePrinterNative does that
        /// in its finally block.
        /// </summary>
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool SetPrinter(IntPtr hPrinter, uint level, IntPtr pPrinter, uint command);

        /// <summary>
        /// Returns 0 on success. The buffer then holds a 32-bit entry count followed by packed
        /// MIB_IPNETROW records.
        /// </summary>
        [DllImport("iphlpapi.dll", SetLastError = true)]
        private static extern int GetIpNetTable(IntPtr pIpNetTable, ref int pdwSize, bool bOrder);

        /// <summary>
        /// One ARP cache entry. The hardware address is a fixed 8-byte array of which only the
        /// first dwPhysAddrLen bytes matter, and dwAddr holds the IPv4 address as a raw 32-bit
        /// value.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MIB_IPNETROW
        {
            public uint dwIndex;
            public uint dwPhysAddrLen;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public byte[] bPhysAddr;
            public uint dwAddr;
            public uint dwType;
        }

        #region Core Win32 Helpers

        /// <summary>
        /// Wraps a value in PowerShell single quotes so generated scripts take it literally: inside
        /// single quotes there is no $ expansion and no escape sequence, and each embedded quote
        /// character is doubled. For example, it's becomes 'it''s', and null becomes the empty
        /// literal ''. Every script in this class that embeds a printer name, path or URL passes it
        /// through here.
        /// </summary>
        public static string PsQuote(string value)
        {
            if (value == null) value = "";
            var sb = new StringBuilder(value.Length + 2);
            sb.Append('\'');
            foreach (char ch in value)
            {
                sb.Append(ch);
                // PowerShell treats these typographic quotes like an apostrophe inside '...'
                if (ch == '\'' || ch == '\u2018' || ch == '\u2019' || ch == '\u201A' || ch == '\u201B') sb.Append(ch);
            }
            sb.Append('\'');
            return sb.ToString();
        }

        /// <summary>
        /// Turns any MAC spelling into the upper-case, dash-separated form used as a key throughout
        /// the class, after stripping every non-hex character. For example, aa:bb:cc:dd:ee:ff and
        /// aabb.ccdd.eeff both become AA-BB-CC-DD-EE-FF. Input that does not leave exactly 12 hex
        /// digits returns an empty string, which callers treat as no MAC.
        /// </summary>
        public static string NormalizeMac(string mac)
        {
            if (string.IsNullOrWhiteSpace(mac)) return "";
            string clean = Regex.Replace(mac, "[^0-9A-Fa-f]", "").ToUpperInvariant();
            if (clean.Length != 12) return "";
            var sb = new StringBuilder(17);
            // Appends one two-digit pair per step, with a dash before every pair except the first.
            for (int i = 0; i < 12; i += 2)
            {
                if (i > 0) sb.Append('-');
                sb.Append(clean.Substring(i, 2));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Recovers a MAC address from an IPv6 link-local address anywhere in the text, when that
        /// address was built by the modified EUI-64 rule. That rule forms the interface identifier
        /// from the MAC by inserting FF-FE in the middle and flipping the universal/local bit.
        /// Returns an empty string in every other case.
        /// </summary>
        public static string MacFromIpv6Eui64(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return "";
            // Captures hex digits and colons after fe80::. A zone suffix such as %12 ends the
            // match, because % is outside the character class.
            var m = Regex.Match(text, @"fe80::([0-9a-fA-F:]+)", RegexOptions.IgnoreCase);
            if (!m.Success) return "";
            try
            {
                IPAddress ip = IPAddress.Parse("fe80::" + m.Groups[1].Value);
                byte[] b = ip.GetAddressBytes();
                // Bytes 8 to 15 are the interface identifier, and bytes 11 and 12 must be FF and
                // FE. For example, fe80::211:22ff:fe33:4455 gives bytes 02 11 22 FF FE 33 44 55;
                // dropping FF FE and flipping bit 0x02 of the first byte yields 00-11-22-33-44-55.
                if (b.Length == 16 && b[11] == 0xFF && b[12] == 0xFE)
                {
                    byte[] mac = new byte[6] { (byte)(b[8] ^ 0x02), b[9], b[10], b[13], b[14], b[15] };
                    return string.Format("{0:X2}-{1:X2}-{2:X2}-{3:X2}-{4:X2}-{5:X2}", mac[0], mac[1], mac[2], mac[3], mac[4], mac[5]);
                }
            }
            catch { }
            // A malformed address makes Parse throw; that case, like any address not built by
            // EUI-64, ends here with an empty string.
            return "";
        }

        /// <summary>
        /// Case-insensitive substring test: any driver whose name contains ipp class driver counts.
        /// ConnectOrStabilizeIpPrinter uses this test to force IPP mode, and the code treats such
        /// drivers as unable to print through a RAW TCP port.
        /// </summary>
        public static bool IsIppOnlyDriver(string driverName)
        {
            string d = (driverName ?? "").ToLowerInvariant();
            return d.Contains("ipp class driver");
        }

        /// <summary>
        /// Flags software queues (PDF and XPS writers, OneNote, fax, remote-desktop tools and
        /// similar) so that scoring, guarding and repair leave them out. A keyword found in the
        /// lower-cased name or driver is enough. The port test instead needs an exact match with
        /// one of the listed pseudo-port names.
        /// </summary>
        public static bool IsVirtualPrinter(string name, string driver, string port)
        {
            string n = (name ?? "").ToLowerInvariant();
            string d = (driver ?? "").ToLowerInvariant();
            string p = (port ?? "").ToLowerInvariant();
            // The list includes the Russian word for fax because queue names can be localized.
            string[] virtualKeywords = new string[] { "microsoft print to pdf", "microsoft xps", "onenote", "fax", "факс", "anydesk", "foxit", "adobe pdf", "nitro pdf" };
            foreach (var kw in virtualKeywords)
            {
                if (n.Contains(kw) || d.Contains(kw)) return true;
            }
            if (p == "portprompt:" || p == "nul:" || p == "file:" || p == "xpsport:" || p == "shrport:") return true;
            return false;
        }
        #endregion

        #region Printer Spooler & Configuration Registry

        /// <summary>
        /// Returns an empty string when no default is set or either call fails, so callers can
        /// compare names without a null check.
        /// </summary>
        public static string GetDefaultPrinterName()
        {
            try
            {
                int size = 0;
                GetDefaultPrinter(null, ref size);
                // size is counted in characters and includes the terminating null.
                if (size <= 0) return "";
                var sb = new StringBuilder(size);
                if (GetDefaultPrinter(sb, ref size)) return sb.ToString();
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Wraps the native call so that a marshalling exception reads the same as a refusal: both
        /// give false.
        /// </summary>
        public static bool SetDefaultPrinterNative(string printerName)
        {
            try { return SetDefaultPrinter(printerName); } catch { return false; }
        }

        /// <summary>
        /// Resumes a paused queue. SetPrinter at level 0 with no data buffer only runs the control
        /// command. Returns false when the queue cannot be opened (an unknown name or no access) or
        /// when the command fails.
        /// </summary>
        public static bool ResumePrinterNative(string printerName)
        {
            IntPtr hPrinter = IntPtr.Zero;
            try
            {
                if (OpenPrinter(printerName, out hPrinter, IntPtr.Zero))
                {
                    return SetPrinter(hPrinter, 0, IntPtr.Zero, PRINTER_CONTROL_RESUME);
                }
            }
            catch { }
            finally
            {
                // Closing in finally keeps the spooler handle from leaking whether SetPrinter
                // returns or throws.
                if (hPrinter != IntPtr.Zero) try { ClosePrinter(hPrinter); } catch { }
            }
            return false;
        }

        /// <summary>
        /// Runs a script in Windows PowerShell by writing it to a uniquely named temporary .ps1
        /// file, so the script never has to be quoted on a command line. Returns (exit code,
        /// trimmed stdout, trimmed stderr). Exit code -1 means either a timeout, in which case the
        /// process is killed and partial stdout is kept, or a failure to write or start, in which
        /// case stdout is empty and stderr holds the exception message.
        /// </summary>
        public static Tuple<int, string, string> RunPowerShell(string script, int timeoutMs = 45000)
        {
            string tempPath = Path.Combine(Path.GetTempPath(), "auraprint_" + Guid.NewGuid().ToString("N") + ".ps1");
            try
            {
                // The preamble turns off progress display and switches console output to UTF-8.
                // This matches StandardOutputEncoding below, so Cyrillic printer names survive the
                // round trip.
                string fullScript = "$ProgressPreference = 'SilentlyContinue'\r\n" +
                                    "[Console]::OutputEncoding = [System.Text.Encoding]::UTF8\r\n" +
                                    "$OutputEncoding = [System.Text.Encoding]::UTF8\r\n" +
                                    script + "\r\n";
                // Written with a byte-order mark because Windows PowerShell reads a .ps1 without
                // one in the ANSI code page, which would garble non-ASCII names embedded by
                // PsQuote.
                File.WriteAllText(tempPath, fullScript, new UTF8Encoding(true));

                // -ExecutionPolicy Bypass lets the temporary file run whatever the machine policy
                // is. -NonInteractive makes any prompt fail at once instead of hanging until the
                // timeout.
                var psi = new ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    Arguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + tempPath + "\"",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    StandardOutputEncoding = Encoding.UTF8,
                    StandardErrorEncoding = Encoding.UTF8
                };

                using (var p = Process.Start(psi))
                {
                    StringBuilder outSb = new StringBuilder();
                    StringBuilder errSb = new StringBuilder();

                    // Each handler runs on a thread-pool thread and appends to its own builder
                    // only; the builders are read after the process exits or on the timeout path.
                    p.OutputDataReceived += (s, e) => { if (e.Data != null) outSb.AppendLine(e.Data); };
                    p.ErrorDataReceived += (s, e) => { if (e.Data != null) errSb.AppendLine(e.Data); };

                    p.BeginOutputReadLine();
                    p.BeginErrorReadLine();

                    // On timeout the process is killed, and the stdout gathered so far is still
                    // returned, with a fixed text in place of stderr.
                    if (!p.WaitForExit(timeoutMs))
                    {
                        try { p.Kill(); } catch { }
                        return Tuple.Create(-1, outSb.ToString().Trim(), "Timeout waiting for PowerShell");
                    }
                    // WaitForExit(timeoutMs) alone does not guarantee that the async output
                    // handlers have finished; this parameterless overload waits for them.
                    p.WaitForExit();
                    return Tuple.Create(p.ExitCode, outSb.ToString().Trim(), errSb.ToString().Trim());
                }
            }
            catch (Exception ex)
            {
                return Tuple.Create(-1, "", ex.Message);
            }
            finally
            {
                // The temporary file is removed after success, timeout and exception alike; a
                // failed delete is ignored.
                try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
            }
        }

        #endregion

        #region System & Network Probe Utilities

        /// <summary>
        /// Runs an executable with redirected output and returns (exit code, trimmed stdout,
        /// trimmed stderr). On timeout the process is killed and both streams are dropped. A start
        /// failure, such as a missing file, returns -1 with the exception message.
        /// </summary>
        public static Tuple<int, string, string> RunExe(string file, string args, int timeoutMs = 60000)
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = file,
                    Arguments = args,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };
                using (var p = Process.Start(psi))
                {
                    // Both pipes are read while the process runs, so a full stderr cannot block it and the timeout applies.
                    var outRead = p.StandardOutput.ReadToEndAsync();
                    var errRead = p.StandardError.ReadToEndAsync();
                    if (!p.WaitForExit(timeoutMs))
                    {
                        try { p.Kill(); } catch { }
                        return Tuple.Create(-1, "", "Timeout");
                    }
                    // After exit, Result waits for each read to reach the end of its stream.
                    return Tuple.Create(p.ExitCode, outRead.Result.Trim(), errRead.Result.Trim());
                }
            }
            catch (Exception ex)
            {
                return Tuple.Create(-1, "", ex.Message);
            }
        }

        public static Dictionary<string, string> GetArpIpToMacMap()
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            int bytesNeeded = 0;
            // Sizing call: with a null buffer, the API writes the required byte count into
            // bytesNeeded.
            GetIpNetTable(IntPtr.Zero, ref bytesNeeded, false);
            if (bytesNeeded <= 0) return map;

            IntPtr buffer = Marshal.AllocHGlobal(bytesNeeded);
            try
            {
                if (GetIpNetTable(buffer, ref bytesNeeded, false) == 0)
                {
                    int entryCount = Marshal.ReadInt32(buffer);
                    // Skips the 4-byte entry count to reach the first row. Rows follow back to
                    // back, one managed struct size apart.
                    IntPtr ptr = new IntPtr(buffer.ToInt64() + 4);
                    int size = Marshal.SizeOf(typeof(MIB_IPNETROW));
                    for (int i = 0; i < entryCount; i++)
                    {
                        MIB_IPNETROW row = (MIB_IPNETROW)Marshal.PtrToStructure(ptr, typeof(MIB_IPNETROW));
                        ptr = new IntPtr(ptr.ToInt64() + size);
                        if (row.dwType != 2 && row.dwPhysAddrLen == 6 && row.bPhysAddr != null)
                        {
                            string ip = new IPAddress(row.dwAddr).ToString();
                            string mac = string.Format("{0:X2}-{1:X2}-{2:X2}-{3:X2}-{4:X2}-{5:X2}",
                                row.bPhysAddr[0], row.bPhysAddr[1], row.bPhysAddr[2], row.bPhysAddr[3], row.bPhysAddr[4], row.bPhysAddr[5]);
                            if (mac != "00-00-00-00-00-00" && mac != "FF-FF-FF-FF-FF-FF")
                            {
                                if (!map.ContainsKey(ip)) map[ip] = mac;
                            }
                        }
                    }
                }
            }
            catch { }
            finally { Marshal.FreeHGlobal(buffer); }
            return map;
        }

        public static List<Tuple<string, string, string>> GetActiveIpv4Interfaces()
        {
            var result = new List<Tuple<string, string, string>>();
            try
            {
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != OperationalStatus.Up) continue;
                    if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    if (ni.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;

                    IPInterfaceProperties props = ni.GetIPProperties();
                    foreach (UnicastIPAddressInformation ua in props.UnicastAddresses)
                    {
                        if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                        string ip = ua.Address.ToString();
                        if (ip.StartsWith("127.") || ip.StartsWith("169.254.")) continue;
                        string[] octets = ip.Split('.');
                        if (octets.Length != 4) continue;
                        string base24 = octets[0] + "." + octets[1] + "." + octets[2] + ".0/24";
                        result.Add(Tuple.Create(ni.Name, ip, base24));
                    }
                }
            }
            catch { }
            return result;
        }

        /// <summary>
        /// Reverse DNS lookup. Returns the host name, or an empty string for blank input or any
        /// resolver error.
        /// </summary>
        public static string ReverseDns(string ip)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(ip)) return "";
                IPHostEntry entry = Dns.GetHostEntry(ip);
                return entry != null && !string.IsNullOrWhiteSpace(entry.HostName) ? entry.HostName : "";
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Returns the first non-loopback IPv4 address for a name, or an empty string. IPv6 results
        /// are passed over because every probe and port built in this class uses IPv4 text.
        /// </summary>
        public static string ResolveHostname(string host)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(host)) return "";
                IPAddress[] addrs = Dns.GetHostAddresses(host);
                foreach (var a in addrs)
                {
                    if (a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))
                        return a.ToString();
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Checks whether a TCP connection to ip:port completes within the timeout, and returns
        /// (open, elapsed milliseconds rounded to one decimal). A refused or timed-out attempt
        /// gives (false, 0.0). The elapsed time covers the whole connect, and callers use it as the
        /// latency shown to the user.
        /// </summary>
        public static Tuple<bool, double> TcpProbe(string ip, int port, int timeoutMs = 450)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                using (var client = new TcpClient())
                {
                    IAsyncResult ar = client.BeginConnect(ip, port, null, null);
                    // WaitOne only signals that the attempt finished; Connected tells a success
                    // apart from a refusal that completed early.
                    if (ar.AsyncWaitHandle.WaitOne(timeoutMs, false) && client.Connected)
                    {
                        try { client.EndConnect(ar); } catch { }
                        sw.Stop();
                        return Tuple.Create(true, Math.Round(sw.Elapsed.TotalMilliseconds, 1));
                    }
                }
            }
            catch { }
            return Tuple.Create(false, 0.0);
        }

        /// <summary>
        /// Sends an IPP Get-Printer-Attributes request over plain HTTP and fills an IppProbeResult.
        /// Url is set even on failure, so callers can show which endpoint was tried. Reachable
        /// becomes true only on HTTP 200 with a body of at least 10 bytes, which is enough for the
        /// 8-byte header plus an end tag. Timeouts, refusals and HTTP error codes all end in the
        /// catch, leaving Reachable false.
        /// </summary>
        public static IppProbeResult ProbeIpp(string ip, int port = 631, string path = "/ipp/print", int timeoutMs = 2000)
        {
            var res = new IppProbeResult { Url = "http://" + ip + ":" + port + path };
            try
            {
                byte[] payload = BuildIppGetAttributesPayload("ipp://" + ip + ":" + port + path);
                var request = (HttpWebRequest)WebRequest.Create(res.Url);
                request.Method = "POST";
                request.ContentType = "application/ipp";
                request.Timeout = timeoutMs;
                request.ReadWriteTimeout = timeoutMs;
                request.ContentLength = payload.Length;
                // A null proxy sends the request straight to the LAN printer rather than through
                // any system proxy.
                request.Proxy = null;

                using (var reqStream = request.GetRequestStream())
                    reqStream.Write(payload, 0, payload.Length);

                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    using (var ms = new MemoryStream())
                    {
                        Stream rs = response.GetResponseStream();
                        if (rs != null) rs.CopyTo(ms);
                        byte[] respBytes = ms.ToArray();
                        if (response.StatusCode == HttpStatusCode.OK && respBytes.Length >= 10)
                        {
                            ParseIppResponse(respBytes, res);
                            res.Reachable = true;
                        }
                    }
                }
            }
            catch { }
            return res;
        }

        /// <summary>
        /// Encodes the request in IPP binary form: version 2.0 (02 00), operation 0x000B
        /// Get-Printer-Attributes, request id 1, then the operation-attributes group tag 01, and
        /// finally the end-of-attributes tag 03.
        /// </summary>
        private static byte[] BuildIppGetAttributesPayload(string printerUri)
        {
            using (var ms = new MemoryStream())
            {
                ms.WriteByte(0x02); ms.WriteByte(0x00); ms.WriteByte(0x00); ms.WriteByte(0x0B);
                ms.Write(new byte[] { 0x00, 0x00, 0x00, 0x01 }, 0, 4);
                ms.WriteByte(0x01);
                // charset and natural-language must be the first two operation attributes, in this
                // order. The value tags used are charset 0x47, naturalLanguage 0x48, uri 0x45 and
                // keyword 0x44.
                WriteIppAttr(ms, 0x47, "attributes-charset", "utf-8");
                WriteIppAttr(ms, 0x48, "attributes-natural-language", "en");
                WriteIppAttr(ms, 0x45, "printer-uri", printerUri);
                WriteIppAttr(ms, 0x44, "requested-attributes", "printer-name");
                // An empty name marks an extra value of the previous attribute, so these lines
                // turn requested-attributes into a set of six keywords.
                WriteIppAttr(ms, 0x44, "", "printer-make-and-model");
                WriteIppAttr(ms, 0x44, "", "printer-state");
                WriteIppAttr(ms, 0x44, "", "document-format-supported");
                WriteIppAttr(ms, 0x44, "", "marker-names");
                WriteIppAttr(ms, 0x44, "", "marker-levels");
                ms.WriteByte(0x03);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Writes one attribute as: tag, 16-bit big-endian name length, UTF-8 name, 16-bit
        /// big-endian value length, UTF-8 value. For example, requested-attributes with value
        /// printer-name becomes 44, 00 14, 20 name bytes, 00 0C, 12 value bytes.
        /// </summary>
        private static void WriteIppAttr(MemoryStream ms, byte tag, string name, string val)
        {
            byte[] nb = Encoding.UTF8.GetBytes(name);
            byte[] vb = Encoding.UTF8.GetBytes(val);
            ms.WriteByte(tag);
            ms.WriteByte((byte)(nb.Length >> 8)); ms.WriteByte((byte)(nb.Length & 0xFF));
            ms.Write(nb, 0, nb.Length);
            ms.WriteByte((byte)(vb.Length >> 8)); ms.WriteByte((byte)(vb.Length & 0xFF));
            ms.Write(vb, 0, vb.Length);
        }

        /// <summary>
        /// Walks the attribute stream of an IPP reply and copies the fields this class displays
        /// into res. Parsing starts at offset 8, past version (2 bytes), status code (2) and
        /// request id (4); the status code itself is not checked. Tags 0x00 to 0x0F are group
        /// delimiters and take one byte each; larger tags carry a name and a value. Every length is
        /// bounds-checked, so a truncated reply stops the loop and keeps what was already read
        /// instead of throwing.
        /// </summary>
        private static void ParseIppResponse(byte[] data, IppProbeResult res)
        {
            var markerNames = new List<string>();
            var markerLevels = new List<int>();
            int pos = 8;
            string currName = "";

            while (pos < data.Length)
            {
                byte tag = data[pos++];
                if (tag == 0x03) break;
                if (tag > 0x0F)
                {
                    if (pos + 2 > data.Length) break;
                    int nameLen = (data[pos] << 8) | data[pos + 1];
                    pos += 2;
                    if (pos + nameLen + 2 > data.Length) break;
                    string name = Encoding.UTF8.GetString(data, pos, nameLen);
                    pos += nameLen;
                    int valLen = (data[pos] << 8) | data[pos + 1];
                    pos += 2;
                    if (pos + valLen > data.Length) break;

                    // A value with an empty name continues the previous attribute, so multi-valued
                    // marker-names, marker-levels and document-format-supported collect all their
                    // values.
                    string currAttrName = !string.IsNullOrEmpty(name) ? name : currName;
                    if (!string.IsNullOrEmpty(name)) currName = name;

                    // Integer (0x21) and enum (0x23) values are 4-byte big-endian. printer-state
                    // 3, 4 and 5 mean idle, processing and stopped; the Russian texts say ready
                    // (idle), printing and stopped, and any other value is shown as online.
                    if ((tag == 0x21 || tag == 0x23) && valLen == 4)
                    {
                        int val = (data[pos] << 24) | (data[pos+1] << 16) | (data[pos+2] << 8) | data[pos+3];
                        if (currAttrName == "printer-state")
                        {
                            res.StateCode = val;
                            res.StateText = val == 5 ? "Остановлен" : val == 4 ? "Печатает" : val == 3 ? "Готов (Idle)" : "В сети";
                        }
                        else if (currAttrName == "marker-levels")
                        {
                            markerLevels.Add(val);
                        }
                    }
                    else
                    {
                        string val = Encoding.UTF8.GetString(data, pos, valLen).Trim();
                        // Only the first model and the first name are kept; formats and marker
                        // names accumulate in arrival order.
                        if (currAttrName == "printer-make-and-model" && string.IsNullOrEmpty(res.Model)) res.Model = val;
                        else if (currAttrName == "printer-name" && string.IsNullOrEmpty(res.Name)) res.Name = val;
                        else if (currAttrName == "document-format-supported") res.Formats.Add(val);
                        else if (currAttrName == "marker-names") markerNames.Add(val);
                    }
                    pos += valLen;
                }
            }

            // A reply without printer-state still shows as online.
            if (string.IsNullOrEmpty(res.StateText)) res.StateText = "В сети";

            // Names and levels are paired by position, and the shorter list sets the count. Levels
            // outside 0 to 100, such as the negative codes printers send for unknown, are dropped.
            // For example, names [Black, Cyan] with levels [80, -3] yield one supply: Black at 80.
            for (int i = 0; i < Math.Min(markerNames.Count, markerLevels.Count); i++)
            {
                int lvl = markerLevels[i];
                if (lvl >= 0 && lvl <= 100)
                {
                    res.Supplies.Add(new IppSupplyInfo { Name = markerNames[i], Level = lvl });
                }
            }
        }

        #endregion

        #region Printer Discovery & Reconciliation

        /// <summary>
        /// Enumerates local and connected queues with EnumPrinters at level 2 and turns each one
        /// into a WindowsPrinterInfo. Each entry is enriched from the default printer, the ARP
        /// cache, the Standard TCP/IP port registry entries and the saved guarded list. With
        /// includeLiveProbe, non-virtual printers that have an IP, and SMB printers, are then
        /// probed in parallel. Returns an empty list when enumeration fails, and skips entries
        /// without a name.
        /// </summary>
        public static List<WindowsPrinterInfo> GetWindowsPrinters(bool includeLiveProbe = true)
        {
            var result = new List<WindowsPrinterInfo>();
            uint needed = 0, returned = 0;
            uint flags = PRINTER_ENUM_LOCAL | PRINTER_ENUM_CONNECTIONS;
            EnumPrinters(flags, null, 2, IntPtr.Zero, 0, out needed, out returned);
            // needed stays 0 when there is nothing to enumerate or when the sizing call fails for
            // another reason; both cases give an empty list.
            if (needed == 0) return result;

            IntPtr pBuf = Marshal.AllocHGlobal((int)needed);
            try
            {
                if (!EnumPrinters(flags, null, 2, pBuf, needed, out needed, out returned)) return result;

                string defaultName = GetDefaultPrinterName();
                var arpMap = GetArpIpToMacMap();
                // Inverted ARP map from MAC to the first IP seen, used to find an address for a
                // printer known only by its MAC.
                var macToIp = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var kvp in arpMap) { if (!macToIp.ContainsKey(kvp.Value)) macToIp[kvp.Value] = kvp.Key; }

                var tcpIpPorts = ReadTcpIpPortsRegistry();
                // The config is loaded once per call and only read here; this method never saves
                // it.
                var guardedList = AppConfig.Load().GuardedPrinters;

                int size = Marshal.SizeOf(typeof(PRINTER_INFO_2));
                IntPtr current = pBuf;
                for (uint i = 0; i < returned; i++)
                {
                    PRINTER_INFO_2 info = (PRINTER_INFO_2)Marshal.PtrToStructure(current, typeof(PRINTER_INFO_2));
                    // The pointer advances before any continue, so a nameless entry does not stall
                    // the walk.
                    current = new IntPtr(current.ToInt64() + size);

                    string name = info.pPrinterName != IntPtr.Zero ? Marshal.PtrToStringUni(info.pPrinterName) : "";
                    if (string.IsNullOrEmpty(name)) continue;

                    string driver = info.pDriverName != IntPtr.Zero ? Marshal.PtrToStringUni(info.pDriverName) : "";
                    string port = info.pPortName != IntPtr.Zero ? Marshal.PtrToStringUni(info.pPortName) : "";
                    string location = info.pLocation != IntPtr.Zero ? Marshal.PtrToStringUni(info.pLocation) : "";

                    // WorkOffline is set by either the user-set attribute or the spooler's offline
                    // status bit. StatusText receives the attribute separately and tests the
                    // status bit itself.
                    var item = new WindowsPrinterInfo
                    {
                        Name = name,
                        DriverName = driver,
                        PortName = port,
                        Location = location,
                        JobCount = (int)info.cJobs,
                        IsDefault = !string.IsNullOrEmpty(defaultName) && name.Equals(defaultName, StringComparison.OrdinalIgnoreCase),
                        WorkOffline = (info.Attributes & PRINTER_ATTRIBUTE_WORK_OFFLINE) != 0 || (info.Status & PRINTER_STATUS_OFFLINE) != 0,
                        IsPaused = (info.Status & PRINTER_STATUS_PAUSED) != 0,
                        StatusText = FormatPrinterStatus(info.Status, (info.Attributes & PRINTER_ATTRIBUTE_WORK_OFFLINE) != 0),
                        IsVirtual = IsVirtualPrinter(name, driver, port),
                        IsIppOnlyDriver = IsIppOnlyDriver(driver)
                    };

                    // Port-kind flags come from name prefixes: WSD-, then http(s):// or IPP-, then
                    // a UNC path in the printer or port name, then USB.
                    item.IsWsd = port.StartsWith("WSD-", StringComparison.OrdinalIgnoreCase);
                    item.IsIppPort = port.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || port.StartsWith("https://", StringComparison.OrdinalIgnoreCase) || port.StartsWith("IPP-", StringComparison.OrdinalIgnoreCase);
                    item.IsSmb = name.StartsWith("\\\\") || port.StartsWith("\\\\");
                    item.IsUsb = port.StartsWith("USB", StringComparison.OrdinalIgnoreCase);

                    // A Standard TCP/IP port entry gives the most direct IP; the else-chain below
                    // only labels the other port kinds.
                    if (tcpIpPorts.ContainsKey(port))
                    {
                        var pd = tcpIpPorts[port];
                        item.IsTcpIp = true;
                        item.PortDescription = "Standard TCP/IP Port";
                        item.DetectedIp = pd.Item1;
                        item.SnmpEnabled = pd.Item2;
                    }
                    else if (item.IsWsd) item.PortDescription = "WSD Port";
                    else if (item.IsIppPort) item.PortDescription = "Internet IPP Port";
                    else if (item.IsSmb) item.PortDescription = "SMB Shared Printer";
                    else if (item.IsUsb) item.PortDescription = "USB Port";

                    // IP fallback when no TCP/IP port matched: the first dotted quad in the port
                    // name, then in the location text. The pattern matches any four groups of one
                    // to three digits.
                    if (string.IsNullOrEmpty(item.DetectedIp))
                    {
                        foreach (string p in new[] { port, location })
                        {
                            var m = Regex.Match(p ?? "", @"\b(\d{1,3}(?:\.\d{1,3}){3})\b");
                            if (m.Success) { item.DetectedIp = m.Groups[1].Value; break; }
                        }
                    }

                    // WSD queues often store an IPv6 link-local address in their location, and an
                    // EUI-64 address there reveals the MAC.
                    if (!string.IsNullOrEmpty(location))
                        item.DetectedMac = MacFromIpv6Eui64(location);

                    // If the MAC is known but the IP is not, the IP is looked up in the inverted
                    // ARP map; if the IP is known but the MAC is not, the MAC is looked up in the
                    // ARP map.
                    if (!string.IsNullOrEmpty(item.DetectedMac) && string.IsNullOrEmpty(item.DetectedIp) && macToIp.ContainsKey(item.DetectedMac))
                        item.DetectedIp = macToIp[item.DetectedMac];

                    if (!string.IsNullOrEmpty(item.DetectedIp) && string.IsNullOrEmpty(item.DetectedMac) && arpMap.ContainsKey(item.DetectedIp))
                        item.DetectedMac = arpMap[item.DetectedIp];

                    // Saved config only fills gaps: a detected IP or MAC is kept over a stored
                    // one, while a stored hostname is copied whenever present.
                    var savedG = guardedList.FirstOrDefault(g => g.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                    if (savedG != null)
                    {
                        item.IsGuarded = savedG.Enabled;
                        if (string.IsNullOrEmpty(item.DetectedIp) && !string.IsNullOrEmpty(savedG.Ip)) item.DetectedIp = savedG.Ip;
                        if (string.IsNullOrEmpty(item.DetectedMac) && !string.IsNullOrEmpty(savedG.Mac)) item.DetectedMac = savedG.Mac;
                        if (!string.IsNullOrEmpty(savedG.Hostname)) item.DetectedHostname = savedG.Hostname;
                    }

                    // Risk hints are user-facing Russian texts, one per condition: WSD port, IPv6
                    // link-local binding, SNMP polling on a TCP/IP port, work-offline mode, paused
                    // queue, and the generic IPP driver.
                    if (!item.IsVirtual)
                    {
                        if (item.IsWsd) item.RiskHints.Add("Нестабильный WSD-порт — частая причина отвала");
                        if ((location ?? "").ToLowerInvariant().Contains("fe80::")) item.RiskHints.Add("Привязка к IPv6 link-local (теряется при смене Wi-Fi/LAN)");
                        if (item.IsTcpIp && item.SnmpEnabled) item.RiskHints.Add("Включён SNMP-опрос (ложный статус «Не в сети»)");
                        if (item.WorkOffline) item.RiskHints.Add("Включён режим «Работать автономно» (Offline)");
                        if (item.IsPaused) item.RiskHints.Add("Очередь печати на паузе");
                        if (item.IsIppOnlyDriver) item.RiskHints.Add("Базовый Microsoft IPP драйвер (рекомендуется фирменный)");
                    }

                    result.Add(item);
                }
            }
            finally { Marshal.FreeHGlobal(pBuf); }

            // Probes run after the buffer is freed, since every string has already been copied
            // into managed objects. Each parallel iteration writes only its own printer object.
            if (includeLiveProbe)
            {
                var targets = result.Where(p => !p.IsVirtual && (!string.IsNullOrEmpty(p.DetectedIp) || p.IsSmb)).ToList();
                Parallel.ForEach(targets, p =>
                {
                    if (!string.IsNullOrEmpty(p.DetectedIp))
                    {
                        // Both ports are always tried with 700 ms each, so a silent printer costs
                        // about 1.4 s inside its iteration. Latency prefers the port 631 figure
                        // when that port is open.
                        var ping9100 = TcpProbe(p.DetectedIp, 9100, 700);
                        var ping631 = TcpProbe(p.DetectedIp, 631, 700);
                        p.Port9100Open = ping9100.Item1;
                        p.Port631Open = ping631.Item1;
                        p.LiveReachable = p.Port9100Open || p.Port631Open;
                        p.LatencyMs = p.Port631Open ? ping631.Item2 : ping9100.Item2;

                        if (p.Port631Open)
                        {
                            // The full IPP query runs only when 631 answers; otherwise LiveIpp
                            // stays null, which the diagnostic text checks for.
                            p.LiveIpp = ProbeIpp(p.DetectedIp, 631, "/ipp/print", 1600);
                        }

                        // Reverse DNS runs only when saved config supplied no hostname.
                        if (string.IsNullOrEmpty(p.DetectedHostname))
                            p.DetectedHostname = ReverseDns(p.DetectedIp);
                    }
                    else if (p.IsSmb)
                    {
                        // For SMB printers without an IP, the host is taken from the UNC name (or
                        // the port), resolved to IPv4 and checked on TCP 445. IP and hostname are
                        // updated only when the resolve succeeds.
                        string host = ExtractSmbHost(p.Name.StartsWith("\\\\") ? p.Name : p.PortName);
                        if (!string.IsNullOrEmpty(host))
                        {
                            string ip = ResolveHostname(host);
                            if (!string.IsNullOrEmpty(ip))
                            {
                                var smb = TcpProbe(ip, 445, 700);
                                p.LiveReachable = smb.Item1;
                                p.LatencyMs = smb.Item2;
                                p.DetectedIp = ip;
                                p.DetectedHostname = host;
                            }
                        }
                    }
                });
            }

            return result;
        }

        /// <summary>
        /// Returns the server part of a UNC path, for example print-srv from \\print-srv\Office.
        /// Anything that does not start with two backslashes gives an empty string.
        /// </summary>
        private static string ExtractSmbHost(string unc)
        {
            if (string.IsNullOrWhiteSpace(unc)) return "";
            var m = Regex.Match(unc, @"^\\\\([^\\]+)");
            if (!m.Success) return "";
            return m.Groups[1].Value;
        }

        /// <summary>
        /// Returns a short Russian status with this precedence: offline, then paused, then error,
        /// then ready. A queue that is both offline and paused shows as offline.
        /// </summary>
        private static string FormatPrinterStatus(uint status, bool workOffline)
        {
            if (workOffline || (status & PRINTER_STATUS_OFFLINE) != 0) return "Не в сети (Offline)";
            if ((status & PRINTER_STATUS_PAUSED) != 0) return "Пауза";
            if ((status & PRINTER_STATUS_ERROR) != 0) return "Ошибка";
            return "Готов";
        }

        /// <summary>
        /// Maps each Standard TCP/IP port name (the subkey name, matched case-insensitively against
        /// PortName) to (host, SNMP on). HostName wins over IPAddress when both exist. A missing or
        /// non-numeric SNMP value counts as off. A missing key or any access error gives an empty
        /// map.
        /// </summary>
        private static Dictionary<string, Tuple<string, bool>> ReadTcpIpPortsRegistry()
        {
            var map = new Dictionary<string, Tuple<string, bool>>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Print\Monitors\Standard TCP/IP Port\Ports"))
                {
                    if (key == null) return map;
                    foreach (string sub in key.GetSubKeyNames())
                    {
                        using (RegistryKey subK = key.OpenSubKey(sub))
                        {
                            if (subK == null) continue;
                            string h = Convert.ToString(subK.GetValue("HostName") ?? "");
                            if (h == "") h = Convert.ToString(subK.GetValue("IPAddress") ?? "");
                            int snmpV = 0;
                            object snmpObj = subK.GetValue("SNMP Enabled");
                            if (snmpObj != null) int.TryParse(snmpObj.ToString(), out snmpV);
                            map[sub] = Tuple.Create(h, snmpV != 0);
                        }
                    }
                }
            }
            catch { }
            return map;
        }

        /// <summary>
        /// Returns (service status name such as Running or Stopped, start type text). The start
        /// type comes from the Start registry value: 2, 3 and 4 map to Russian for automatic,
        /// manual and disabled, other numbers are shown as they are, and a missing value is taken
        /// as 2. If the registry read fails the text stays Automatic; if the service cannot be
        /// queried at all, both parts are Unknown.
        /// </summary>
        public static Tuple<string, string> GetSpoolerInfo()
        {
            try
            {
                using (var sc = new ServiceController("Spooler"))
                {
                    string status = sc.Status.ToString();
                    string startup = "Automatic";
                    try
                    {
                        using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\Spooler"))
                        {
                            if (k != null)
                            {
                                int s = Convert.ToInt32(k.GetValue("Start") ?? 2);
                                startup = s == 2 ? "Авто" : s == 3 ? "Вручную" : s == 4 ? "Отключена" : s.ToString();
                            }
                        }
                    }
                    catch { }
                    return Tuple.Create(status, startup);
                }
            }
            catch { return Tuple.Create("Unknown", "Unknown"); }
        }

        /// <summary>
        /// True only when RpcAuthnLevelPrivacyEnabled exists and equals 0, which is the value
        /// ApplyWindows11SmbRpcFix writes when enabling. An absent value counts as not applied.
        /// </summary>
        public static bool IsSmbRpcFixApplied()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Print"))
                {
                    if (key == null) return false;
                    object val = key.GetValue("RpcAuthnLevelPrivacyEnabled");
                    return val != null && Convert.ToInt32(val) == 0;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Sweeps each distinct /24 from GetActiveIpv4Interfaces. Every one of the 254 host
        /// addresses is probed on 9100 and 631, with up to 64 addresses in flight at once. Each
        /// responder is then handled one at a time: an IPP query, reverse DNS, checks of web ports
        /// 80 and 8000, and its ARP MAC. Returns the results sorted by IP as text.
        /// </summary>
        public static List<DiscoveredPrinter> ScanLocalNetworkPrinters(Action<string> progress = null)
        {
            var discovered = new List<DiscoveredPrinter>();
            var subnets = GetActiveIpv4Interfaces();
            var uniqueSubnets = new HashSet<string>();
            var scanIps = new List<string>();

            foreach (var s in subnets)
            {
                if (uniqueSubnets.Add(s.Item3))
                {
                    string prefix = s.Item3.Substring(0, s.Item3.LastIndexOf('.') + 1);
                    for (int i = 1; i <= 254; i++) scanIps.Add(prefix + i);
                }
            }

            if (progress != null) progress("Сканирование подсети (" + scanIps.Count + " адресов)...");

            var hits = new ConcurrentBag<Tuple<string, bool, bool, double>>();
            // A silent address costs a worker up to 640 ms. ConcurrentBag is used because
            // iterations add hits concurrently.
            Parallel.ForEach(scanIps, new ParallelOptions { MaxDegreeOfParallelism = 64 }, ip =>
            {
                var p9100 = TcpProbe(ip, 9100, 320);
                var p631 = TcpProbe(ip, 631, 320);
                if (p9100.Item1 || p631.Item1)
                {
                    // The stored latency prefers the 631 figure, as in GetWindowsPrinters.
                    hits.Add(Tuple.Create(ip, p9100.Item1, p631.Item1, p631.Item1 ? p631.Item2 : p9100.Item2));
                }
            });

            // Read after the sweep, whose connection attempts have just refreshed ARP entries for
            // the hosts that answered.
            var arpMap = GetArpIpToMacMap();
            foreach (var h in hits)
            {
                string ip = h.Item1;
                // Without 631, an empty IppProbeResult is used so the fallbacks below apply the
                // same way to every hit.
                var ipp = h.Item3 ? ProbeIpp(ip, 631, "/ipp/print", 1800) : new IppProbeResult();
                string host = ReverseDns(ip);
                bool port80Open = TcpProbe(ip, 80, 400).Item1;
                bool port8000Open = TcpProbe(ip, 8000, 400).Item1;

                // Display-name fallback order: IPP model, IPP printer name, reverse-DNS name, then
                // a Russian label meaning network printer followed by the IP.
                string modelName = !string.IsNullOrEmpty(ipp.Model) ? ipp.Model : (!string.IsNullOrEmpty(ipp.Name) ? ipp.Name : (!string.IsNullOrEmpty(host) ? host : ("Сетевой принтер " + ip)));
                string web = (port8000Open && (modelName + host).ToLowerInvariant().Contains("canon")) ? ("http://" + ip + ":8000/rps/") : (port80Open ? ("http://" + ip + "/") : "");

                discovered.Add(new DiscoveredPrinter
                {
                    Ip = ip,
                    Mac = arpMap.ContainsKey(ip) ? arpMap[ip] : "",
                    Hostname = host,
                    Model = modelName,
                    Port9100 = h.Item2,
                    Port631 = h.Item3,
                    IppUrl = ipp.Reachable ? ipp.Url : "",
                    StateText = ipp.Reachable ? ipp.StateText : "Доступен (TCP 9100)",
                    LatencyMs = h.Item4,
                    WebUrl = web,
                    Supplies = ipp.Supplies
                });
            }

            return discovered.OrderBy(x => x.Ip).ToList();
        }
        
        /// <summary>
        /// Finds the current IP for a MAC. The first pass accepts an ARP entry with that MAC only
        /// if it also answers on 9100 or 631. If none does and activeSweep is set, a full subnet
        /// scan runs and its result is discarded; its probes refresh the ARP cache, and the first
        /// matching entry is then returned without another port check. A MAC that does not
        /// normalize returns an empty string at once.
        /// </summary>
        public static string FindIpByMac(string targetMac, bool activeSweep = true)
        {
            string norm = NormalizeMac(targetMac);
            if (string.IsNullOrEmpty(norm)) return "";

            var cur = GetArpIpToMacMap();
            foreach (var kvp in cur)
            {
                if (kvp.Value.Equals(norm, StringComparison.OrdinalIgnoreCase))
                {
                    if (TcpProbe(kvp.Key, 9100, 500).Item1 || TcpProbe(kvp.Key, 631, 500).Item1) return kvp.Key;
                }
            }

            if (!activeSweep) return "";
            ScanLocalNetworkPrinters();
            cur = GetArpIpToMacMap();
            foreach (var kvp in cur)
            {
                if (kvp.Value.Equals(norm, StringComparison.OrdinalIgnoreCase)) return kvp.Key;
            }
            return "";
        }

        #endregion

        #region Unified Snapshot & System Diagnostics

        /// <summary>
        /// Builds the dashboard state: spooler status, printers with live probing, drivers,
        /// watchdog task, last watchdog result, the SMB/RPC fix flag and active subnets, followed
        /// by a health score and alert texts. It also writes config: when no printer is guarded
        /// yet, every physical non-USB printer is added to the guarded list, a preferred default is
        /// chosen, and the config is saved.
        /// </summary>
        public static SystemSnapshot CollectSnapshot()
        {
            var snap = new SystemSnapshot();
            var spoolerInfo = GetSpoolerInfo();
            snap.SpoolerStatus = spoolerInfo.Item1;
            snap.SpoolerStartType = spoolerInfo.Item2;
            snap.Printers = GetWindowsPrinters(true);
            snap.Drivers = DriverEngine.GetInstalledDrivers();
            snap.WatchdogTask = GetWatchdogTaskStatus();
            snap.LastWatchdogState = WatchdogState.Load();
            snap.SmbRpcFixApplied = IsSmbRpcFixApplied();

            var subnets = GetActiveIpv4Interfaces();
            var subnetCounts = new Dictionary<string, int>();
            foreach (var s in subnets)
            {
                snap.ActiveSubnets.Add(s.Item1 + ": " + s.Item2);
                subnetCounts[s.Item3] = subnetCounts.ContainsKey(s.Item3) ? subnetCounts[s.Item3] + 1 : 1;
            }
            snap.HasDualNicSameSubnet = subnetCounts.Values.Any(c => c > 1);

            var cfg = AppConfig.Load();
            var physicalPrinters = snap.Printers.Where(p => !p.IsVirtual).ToList();

            // Seeding runs only while the guarded list is empty; once anything is guarded, the
            // user's choices are left as they are. USB printers are skipped because they have no
            // network address to follow.
            if (cfg.GuardedPrinters.Count == 0 && physicalPrinters.Count > 0)
            {
                foreach (var p in physicalPrinters)
                {
                    if (!p.IsUsb)
                    {
                        cfg.GuardedPrinters.Add(new GuardedPrinterConfig
                        {
                            Name = p.Name,
                            Kind = p.IsSmb ? "smb" : "ip",
                            Ip = p.DetectedIp,
                            Mac = p.DetectedMac,
                            Hostname = p.DetectedHostname,
                            SmbPath = p.IsSmb ? (p.Name.StartsWith("\\\\") ? p.Name : p.PortName) : "",
                            Mode = "auto",
                            PortNumber = 9100,
                            IppPath = "/ipp/print",
                            Enabled = true
                        });
                        p.IsGuarded = true;
                    }
                }
                if (string.IsNullOrEmpty(cfg.PreferredDefaultPrinter))
                {
                    // The preferred default is the current Windows default if it is physical,
                    // otherwise the first physical printer in enumeration order.
                    var defP = physicalPrinters.FirstOrDefault(x => x.IsDefault) ?? physicalPrinters[0];
                    cfg.PreferredDefaultPrinter = defP.Name;
                }
                cfg.Save();
            }

            // The score starts at 100 and loses fixed points per issue; per-printer penalties
            // repeat for every printer. Example: spooler running, one WSD printer that does not
            // answer, and no watchdog gives 100 - 25 - 20 - 15 = 40. The result is clamped to
            // 5..100, and the dual-NIC alert subtracts nothing.
            int score = 100;
            if (!snap.SpoolerStatus.Equals("Running", StringComparison.OrdinalIgnoreCase)) { score -= 40; snap.GlobalAlerts.Add("Служба печати (Spooler) остановлена."); }
            if (physicalPrinters.Count == 0) { score -= 30; snap.GlobalAlerts.Add("В системе не найдено физических принтеров. Подключите принтер во вкладке «Сеть и Подключение»."); }

            foreach (var p in physicalPrinters)
            {
                if (p.IsWsd) { score -= 25; snap.GlobalAlerts.Add("Принтер «" + p.Name + "» использует нестабильный WSD-порт — переведите на прямой IPv4."); }
                if (p.WorkOffline || p.IsPaused) { score -= 20; snap.GlobalAlerts.Add("Принтер «" + p.Name + "» находится в состоянии Offline/Пауза."); }
                if (p.IsTcpIp && p.SnmpEnabled) { score -= 10; snap.GlobalAlerts.Add("У «" + p.Name + "» включён SNMP-опрос на TCP-порту (причина ложного Offline)."); }
                // USB printers are left out of the network-reachability penalty.
                if (!p.IsUsb && !p.LiveReachable) { score -= 20; snap.GlobalAlerts.Add("Принтер «" + p.Name + "» сейчас не отвечает по сети (" + (string.IsNullOrEmpty(p.DetectedIp) ? "IP не найден" : p.DetectedIp) + ")."); }
                if (p.IsIppOnlyDriver) { score -= 8; snap.GlobalAlerts.Add("У «" + p.Name + "» базовый драйвер Microsoft IPP — рекомендуем установить фирменный драйвер во вкладке «Драйверы»."); }
            }

            if (!snap.WatchdogTask.Installed) { score -= 15; snap.GlobalAlerts.Add("Фоновый сторож AURAPrint не включён в автозапуск — нажмите «Сделать всё стабильно» или включите сторож слева."); }
            if (snap.HasDualNicSameSubnet) { snap.GlobalAlerts.Add("Активны одновременно Wi-Fi и Ethernet в одной подсети (WSD-принтеры при этом часто отваливаются)."); }

            snap.HealthScore = Math.Max(5, Math.Min(100, score));
            return snap;
        }
        #endregion

        #region Self-Healing Fixes & Actions

        /// <summary>
        /// Rewrites a Standard TCP/IP port's registry entry: SNMP off, Protocol 1 (RAW, as the
        /// detail texts elsewhere call it), the given port number, and the host when one is
        /// supplied. Returns false if the port key does not exist or a write fails, for example
        /// without admin rights. This method does not restart the spooler.
        /// </summary>
        public static bool DisableTcpIpSnmpInRegistry(string portName, string ip, int portNum)
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Print\Monitors\Standard TCP/IP Port\Ports\" + portName, true))
                {
                    if (key == null) return false;
                    key.SetValue("SNMP Enabled", 0, RegistryValueKind.DWord);
                    key.SetValue("Protocol", 1, RegistryValueKind.DWord);
                    key.SetValue("PortNumber", portNum, RegistryValueKind.DWord);
                    if (!string.IsNullOrEmpty(ip)) key.SetValue("HostName", ip, RegistryValueKind.String);
                    return true;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Puts one queue back into working state in three steps: clear the WorkOffline bit in its
        /// registry entry, restarting the spooler only if the bit was set; resume a paused queue
        /// through winspool; and optionally pin it as default. Only a registry exception makes the
        /// result a failure. A missing printer key, a failed resume or a failed default change
        /// still give success, with fewer detail lines.
        /// </summary>
        public static ActionResult BringPrinterOnline(string printerName, bool setDefault)
        {
            var details = new List<string>();
            bool offlineCleared = true;
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Print\Printers\" + printerName, true))
                {
                    if (key != null)
                    {
                        uint attr = Convert.ToUInt32(key.GetValue("Attributes") ?? 0);
                        if ((attr & PRINTER_ATTRIBUTE_WORK_OFFLINE) != 0)
                        {
                            // Clears only bit 0x400 and keeps the other bits, so 0x00000640
                            // becomes 0x00000240. The cast to int stores the value as a DWORD.
                            key.SetValue("Attributes", (int)(attr & ~PRINTER_ATTRIBUTE_WORK_OFFLINE), RegistryValueKind.DWord);
                            details.Add("Снят флаг «Работать автономно» (WorkOffline).");
                            // The restart, with recovery settings, runs while the key is still
                            // open, and its result is ignored.
                            RestartSpooler(false, true);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                offlineCleared = false;
                details.Add("Не удалось снять флаг «Работать автономно» (WorkOffline): " + ex.Message);
            }

            if (ResumePrinterNative(printerName)) details.Add("Очередь печати активна (снята пауза).");

            if (setDefault)
            {
                try
                {
                    // LegacyDefaultPrinterMode set to 1 stops Windows from moving the default to
                    // the most recently used printer, so the default set just after this stays in
                    // place.
                    using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\Windows"))
                    {
                        if (k != null) k.SetValue("LegacyDefaultPrinterMode", 1, RegistryValueKind.DWord);
                    }
                }
                catch { }

                if (SetDefaultPrinterNative(printerName)) details.Add("Закреплён принтером по умолчанию (автосмена Windows отключена).");
            }

            if (!offlineCleared) return ActionResult.Fail("Принтер «" + printerName + "» не удалось перевести в рабочий режим.", details.ToArray());
            return ActionResult.Success("Принтер «" + printerName + "» переведён в рабочий режим.", details.ToArray());
        }

        /// <summary>
        /// Stops the Spooler service, waiting up to 12 s, then optionally deletes every file in the
        /// spool folder and optionally sets auto-start and failure actions through sc.exe, and
        /// finally starts the service and waits up to 15 s. Clearing happens while the service is
        /// stopped and is not holding the spool files. A wait that runs out throws and becomes a
        /// failure result that still carries the detail lines gathered so far.
        /// </summary>
        public static ActionResult RestartSpooler(bool clearQueue, bool configureRecovery = true)
        {
            var details = new List<string>();
            try
            {
                using (var sc = new ServiceController("Spooler"))
                {
                    if (sc.Status != ServiceControllerStatus.Stopped && sc.Status != ServiceControllerStatus.StopPending)
                    {
                        sc.Stop();
                        sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(12));
                    }

                    if (clearQueue)
                    {
                        string spoolDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), @"System32\spool\PRINTERS");
                        if (Directory.Exists(spoolDir))
                        {
                            int deleted = 0;
                            // Each file is deleted separately; a locked file is skipped and not
                            // counted.
                            foreach (string f in Directory.GetFiles(spoolDir))
                            {
                                try { File.Delete(f); deleted++; } catch { }
                            }
                            details.Add("Очищено файлов зависшей очереди: " + deleted);
                        }
                    }

                    if (configureRecovery)
                    {
                        // sc.exe syntax needs the space after start= and after the other option
                        // names. The failure actions restart the service after 5, 10 and 30
                        // seconds and reset the failure count after 86400 seconds. The exit codes
                        // are not checked.
                        RunExe("sc.exe", "config Spooler start= auto", 10000);
                        RunExe("sc.exe", "failure Spooler reset= 86400 actions= restart/5000/restart/10000/restart/30000", 10000);
                        details.Add("Настроен автоперезапуск службы Spooler при сбоях.");
                    }

                    sc.Start();
                    sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(15));
                    details.Add("Служба печати (Spooler) успешно запущена.");
                }
                AppMeta.AppendLogFile("Spooler restarted (clearQueue=" + clearQueue + ")");
                return ActionResult.Success("Служба печати Spooler перезапущена и защищена.", details.ToArray());
            }
            catch (Exception ex)
            {
                return ActionResult.Fail("Не удалось перезапустить Spooler: " + ex.Message, details.ToArray());
            }
        }

        /// <summary>
        /// Writes or removes the print RPC values under the HKLM print key and the printer RPC
        /// policy key. It then restarts the spooler, leaving recovery settings untouched, so the
        /// new values take effect. CreateSubKey creates missing keys; without admin rights it
        /// throws, and the catch returns the Russian failure text that asks for administrator
        /// rights.
        /// </summary>
        public static ActionResult ApplyWindows11SmbRpcFix(bool enable)
        {
            try
            {
                using (RegistryKey k1 = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Control\Print"))
                {
                    if (enable) k1.SetValue("RpcAuthnLevelPrivacyEnabled", 0, RegistryValueKind.DWord);
                    else { try { k1.DeleteValue("RpcAuthnLevelPrivacyEnabled", false); } catch { } }
                }

                using (RegistryKey k2 = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Policies\Microsoft\Windows NT\Printers\RPC"))
                {
                    if (enable)
                    {
                        k2.SetValue("RpcUseNamedPipeProtocol", 1, RegistryValueKind.DWord);
                        k2.SetValue("RpcProtocols", 7, RegistryValueKind.DWord);
                    }
                    else { try { k2.DeleteValue("RpcUseNamedPipeProtocol", false); } catch { } }
                }
                RestartSpooler(false, false);
                string msg = enable
                    ? "Применён фикс сетевой печати Windows 11 (исправляет ошибки 0x0000011b и 0x00000709 для общих SMB-принтеров)."
                    : "Настройки RPC для сетевой печати возвращены к стандартным значениям Windows.";
                AppMeta.AppendLogFile(msg);
                return ActionResult.Success(msg);
            }
            catch (Exception ex)
            {
                return ActionResult.Fail("Не удалось изменить настройки RPC (требуются права администратора): " + ex.Message);
            }
        }

        /// <summary>
        /// Creates or repoints a queue for a network printer at a fixed IPv4 address, then guards
        /// it. Steps: validate and default the inputs, require the chosen port or 631 to answer,
        /// pick a driver, resolve the mode, and run a PowerShell script that builds either an IPP
        /// URL port or a Standard TCP/IP RAW port. It then brings the queue online and records IP,
        /// MAC, hostname and mode in the guarded config. RunOneClickAutopilot,
        /// ImportAndApplyProfile and RunWatchdogOnce also call it.
        /// </summary>
        public static ActionResult ConnectOrStabilizeIpPrinter(string printerName, string ip, string mac, string hostname, string driverName, string mode, int portNumber, string ippPath, bool setDefault)
        {
            var details = new List<string>();
            ip = (ip ?? "").Trim();
            // ip is trimmed first, so whitespace-only input counts as missing.
            if (string.IsNullOrEmpty(ip)) return ActionResult.Fail("Не указан IP-адрес принтера.");
            // A zero or negative port number falls back to 9100, and an empty IPP path falls back
            // to /ipp/print.
            if (portNumber <= 0) portNumber = 9100;
            if (string.IsNullOrEmpty(ippPath)) ippPath = "/ipp/print";

            // Both probes always run, at most 1.5 s each, and either one answering is enough to
            // continue.
            bool tcpOk = TcpProbe(ip, portNumber, 1500).Item1;
            bool ippOk = TcpProbe(ip, 631, 1500).Item1;
            if (!tcpOk && !ippOk)
            {
                return ActionResult.Fail("Принтер по адресу " + ip + " сейчас не отвечает (порты " + portNumber + " и 631 закрыты).");
            }

            // Listed without live probing, which keeps the lookup quick. The existing queue's
            // driver is reused when the caller gave none.
            var existingPrinters = GetWindowsPrinters(false);
            var existing = existingPrinters.FirstOrDefault(p => p.Name.Equals(printerName, StringComparison.OrdinalIgnoreCase));
            if (string.IsNullOrEmpty(driverName) && existing != null) driverName = existing.DriverName;

            // Driver fallback: the first installed driver whose lower-cased name contains a vendor
            // keyword and none of the excluded generic words, otherwise the Microsoft IPP Class
            // Driver. The hp keyword includes a trailing space, so it matches hp followed by a
            // space.
            if (string.IsNullOrEmpty(driverName))
            {
                var installed = DriverEngine.GetInstalledDrivers();
                var manufDriver = installed.FirstOrDefault(d =>
                    new[] { "canon", "ufr", "pcl", "kyocera", "hp ", "brother", "epson", "xerox", "ricoh", "pantum", "samsung" }.Any(v => d.Name.ToLowerInvariant().Contains(v)) &&
                    !new[] { "microsoft", "universal print class", "class driver", "onenote", "virtual", "pdf", "xps", "fax" }.Any(ex => d.Name.ToLowerInvariant().Contains(ex)));
                driverName = manufDriver != null ? manufDriver.Name : "Microsoft IPP Class Driver";
            }

            // Mode resolution: empty means auto, and auto picks ipp for an IPP-only driver and
            // tcp9100 for any other driver. An explicit tcp9100 with an IPP-only driver is
            // switched to ipp, with an explanatory detail line. Below, exactly ipp takes the IPP
            // branch and every other value takes the TCP branch.
            string effMode = string.IsNullOrEmpty(mode) ? "auto" : mode.ToLowerInvariant();
            if (effMode == "auto")
            {
                effMode = IsIppOnlyDriver(driverName) ? "ipp" : "tcp9100";
            }
            if (effMode == "tcp9100" && IsIppOnlyDriver(driverName))
            {
                details.Add("Драйвер Microsoft IPP Class Driver работает только по IPP -> выбран стабильный прямой IPv4 IPP. После установки фирменного драйвера порт переключится на TCP/IP RAW 9100.");
                effMode = "ipp";
            }

            string targetName = printerName;

            if (effMode == "ipp")
            {
                // Tries the requested path first, then /ipp. The URL uses whichever path answered,
                // or the requested path if neither did, since the port check above has already
                // passed.
                var ipp = ProbeIpp(ip, 631, ippPath, 2000);
                if (!ipp.Reachable)
                {
                    var ippR = ProbeIpp(ip, 631, "/ipp", 1800);
                    if (ippR.Reachable) { ippPath = "/ipp"; ipp = ippR; }
                }
                string ippUrl = "http://" + ip + ":631" + ippPath;
                // With no name given, the queue is named after the IPP model, or a generic Network
                // Printer (ip) label.
                if (string.IsNullOrWhiteSpace(targetName))
                {
                    targetName = !string.IsNullOrEmpty(ipp.Model) ? ipp.Model : ("Network Printer (" + ip + ")");
                }

                // Script logic: make sure a port exists for the URL, trying Add-Printer
                // -ConnectionName and then Add-PrinterPort. For an existing queue, keep it if it
                // already uses that URL, repoint it to the URL with the chosen driver if the port
                // exists, or else add a separate queue with an (IPv4) suffix. With no existing
                // queue, create one. The word echoed at the end tells the C# side which path ran.
                string ipScript = "$ErrorActionPreference = 'Stop'\r\n" +
                                  "$name = " + PsQuote(targetName) + "\r\n" +
                                  "$url = " + PsQuote(ippUrl) + "\r\n" +
                                  "$drv = " + PsQuote(string.IsNullOrEmpty(driverName) ? "Microsoft IPP Class Driver" : driverName) + "\r\n" +
                                  "$portObj = Get-PrinterPort -Name $url -ErrorAction SilentlyContinue\r\n" +
                                  "if (-not $portObj) { try { Add-Printer -ConnectionName $url -ErrorAction SilentlyContinue | Out-Null } catch {}; $portObj = Get-PrinterPort -Name $url -ErrorAction SilentlyContinue }\r\n" +
                                  "if (-not $portObj) { try { Add-PrinterPort -Name $url -ErrorAction SilentlyContinue | Out-Null } catch {}; $portObj = Get-PrinterPort -Name $url -ErrorAction SilentlyContinue }\r\n" +
                                  "$ex = Get-Printer -Name $name -ErrorAction SilentlyContinue\r\n" +
                                  "if ($ex) {\r\n" +
                                  "  if ($ex.PortName -eq $url -and -not ($ex.PortName -like 'WSD-*')) { Write-Output 'ALREADY_IPP' }\r\n" +
                                  "  elseif ($portObj) { Set-Printer -Name $name -PortName $url -DriverName $drv -ErrorAction Stop; Write-Output 'SWITCHED_INPLACE' }\r\n" +
                                  "  else { Add-Printer -Name ($name + ' (IPv4)') -IppURL $url -ErrorAction Stop; Write-Output 'CREATED_SAFE' }\r\n" +
                                  "} else {\r\n" +
                                  "  if ($portObj) { Add-Printer -Name $name -DriverName $drv -PortName $url -ErrorAction Stop; Write-Output 'CREATED_PORT' }\r\n" +
                                  "  else { Add-Printer -Name $name -IppURL $url -ErrorAction Stop; Write-Output 'CREATED_URL' }\r\n" +
                                  "}";
                var r = RunPowerShell(ipScript);
                if (r.Item1 != 0) return ActionResult.Fail("Не удалось подключить прямой IPv4 IPP-порт (" + ippUrl + "): " + (string.IsNullOrEmpty(r.Item3) ? r.Item2 : r.Item3), details.ToArray());
                // Only the safe-copy path changes the queue name, and the steps after this, as
                // well as the config, must use the new name.
                if (r.Item2.Contains("CREATED_SAFE")) targetName += " (IPv4)";
                details.Add("Принтер «" + targetName + "» переведён на стабильный прямой IPv4 IPP (" + ippUrl + ").");
            }
            else
            {
                string portName = "AURA_TCP_" + ip + "_" + portNumber;
                if (string.IsNullOrWhiteSpace(targetName)) targetName = "Network Printer (" + ip + ")";

                // Creates the RAW port if it is absent, then updates the queue's port and driver
                // or adds the queue. With ErrorActionPreference set to Stop, any cmdlet error ends
                // the script with a nonzero exit code, which is checked below.
                string tcpScript = "$ErrorActionPreference = 'Stop'\r\n" +
                                   "$name = " + PsQuote(targetName) + "\r\n" +
                                   "$portName = " + PsQuote(portName) + "\r\n" +
                                   "$ip = " + PsQuote(ip) + "\r\n" +
                                   "$drv = " + PsQuote(driverName) + "\r\n" +
                                   "$portNum = " + portNumber + "\r\n" +
                                   "if (-not (Get-PrinterPort -Name $portName -ErrorAction SilentlyContinue)) { Add-PrinterPort -Name $portName -PrinterHostAddress $ip -PortNumber $portNum -ErrorAction Stop }\r\n" +
                                   "if (Get-Printer -Name $name -ErrorAction SilentlyContinue) { Set-Printer -Name $name -PortName $portName -DriverName $drv -ErrorAction Stop; Write-Output 'UPDATED' }\r\n" +
                                   "else { Add-Printer -Name $name -DriverName $drv -PortName $portName -ErrorAction Stop; Write-Output 'CREATED' }";
                var r = RunPowerShell(tcpScript);
                if (r.Item1 != 0) return ActionResult.Fail("Не удалось настроить TCP/IP порт (" + ip + ":" + portNumber + "): " + (string.IsNullOrEmpty(r.Item3) ? r.Item2 : r.Item3), details.ToArray());

                // SNMP is turned off on the port just set up; the return value is not checked.
                DisableTcpIpSnmpInRegistry(portName, ip, portNumber);
                details.Add("Настроен Standard TCP/IP порт «" + portName + "» (" + ip + ":" + portNumber + ", RAW, SNMP отключён).");
                details.Add("Активный драйвер: " + driverName);
            }

            // Runs for both branches under the final queue name. Its result only adds detail lines
            // and never makes this call fail.
            var bringOnline = BringPrinterOnline(targetName, setDefault);
            details.AddRange(bringOnline.Details);

            var cfg = AppConfig.Load();
            // The MAC comes from the caller when it normalizes, otherwise from the ARP entry for
            // the IP.
            string resolvedMac = NormalizeMac(mac);
            if (string.IsNullOrEmpty(resolvedMac))
            {
                var map = GetArpIpToMacMap();
                if (map.ContainsKey(ip)) resolvedMac = map[ip];
            }

            string resolvedHost = !string.IsNullOrEmpty(hostname) ? hostname : ReverseDns(ip);

            // Config entries are matched by queue name, ignoring case. An existing entry is
            // updated in place and keeps any field not set here. The caller's mode is stored
            // rather than effMode, so an auto entry is resolved again on every later call.
            var existingCfg = cfg.GuardedPrinters.FirstOrDefault(g => g.Name.Equals(targetName, StringComparison.OrdinalIgnoreCase));
            if (existingCfg == null)
            {
                existingCfg = new GuardedPrinterConfig { Name = targetName };
                cfg.GuardedPrinters.Add(existingCfg);
            }

            existingCfg.Kind = "ip";
            existingCfg.Ip = ip;
            if (!string.IsNullOrEmpty(resolvedMac)) existingCfg.Mac = resolvedMac;
            if (!string.IsNullOrEmpty(resolvedHost)) existingCfg.Hostname = resolvedHost;
            existingCfg.Mode = mode;
            existingCfg.PortNumber = portNumber;
            existingCfg.IppPath = ippPath;
            existingCfg.Enabled = true;

            if (setDefault) cfg.PreferredDefaultPrinter = targetName;
            // A failed save still leaves the queue connected; the message names the config path so
            // the user knows protection was not recorded.
            if (!cfg.Save()) return ActionResult.Fail("Принтер «" + targetName + "» подключён (" + ip + "), но не взят под защиту: не удалось записать " + AppMeta.ConfigPath, details.ToArray());

            AppMeta.AppendLogFile("Stabilized printer '" + targetName + "' -> " + ip + " (" + effMode + ")");
            return ActionResult.Success("Принтер «" + targetName + "» стабильно подключён (" + ip + ").", details.ToArray());
        }

        /// <summary>
        /// Connects a shared printer by UNC path, optionally storing credentials for its host
        /// first, then brings it online and guards it with the UNC path as its name. The path must
        /// start with two backslashes and contain host and share parts: \\srv\P splits on
        /// backslashes into empty, empty, srv and P, which is four parts.
        /// </summary>
        public static ActionResult ConnectSmbPrinter(string uncPath, string username, string password, bool setDefault)
        {
            var details = new List<string>();
            uncPath = (uncPath ?? "").Trim();
            if (!uncPath.StartsWith("\\\\") || uncPath.Split('\\').Length < 4)
            {
                return ActionResult.Fail("Укажите корректный сетевой путь формата \\\\ИМЯ-ПК\\ИмяПринтера");
            }

            string host = ExtractSmbHost(uncPath);
            if (!string.IsNullOrWhiteSpace(username))
            {
                // cmdkey stores the credentials for the host in Windows Credential Manager so the
                // connection that follows can use them. A cmdkey failure only adds a warning line.
                var c = RunExe("cmdkey.exe", "/add:" + host + " /user:\"" + username + "\" /pass:\"" + (password ?? "") + "\"", 10000);
                if (c.Item1 == 0) details.Add("Учётные данные для «" + host + "» сохранены в Диспетчере учётных данных Windows.");
                else details.Add("cmdkey предупреждение: " + c.Item3);
            }

            string script = "$ErrorActionPreference = 'Stop'\r\n" +
                            "Add-Printer -ConnectionName " + PsQuote(uncPath) + " -ErrorAction Stop\r\n" +
                            "Write-Output 'SMB_OK'";
            // Add-Printer -ConnectionName creates a connection to the shared queue. On failure,
            // the returned message also suggests applying the SMB/RPC fix.
            var r = RunPowerShell(script);
            if (r.Item1 != 0)
            {
                return ActionResult.Fail("Не удалось подключить общий SMB-принтер " + uncPath + ": " + (string.IsNullOrEmpty(r.Item3) ? r.Item2 : r.Item3) + "\nСовет: примените «Фикс Windows 11 SMB/RPC» во вкладке «Ремонт и Сторож».", details.ToArray());
            }

            details.Add("Общий SMB-принтер подключён: " + uncPath);
            // The connection's queue name is the UNC path, so the path serves directly as the
            // printer name.
            var bringOnline = BringPrinterOnline(uncPath, setDefault);
            details.AddRange(bringOnline.Details);

            var cfg = AppConfig.Load();
            var existing = cfg.GuardedPrinters.FirstOrDefault(g => g.Name.Equals(uncPath, StringComparison.OrdinalIgnoreCase));
            if (existing == null)
            {
                existing = new GuardedPrinterConfig { Name = uncPath };
                cfg.GuardedPrinters.Add(existing);
            }
            existing.Kind = "smb";
            existing.SmbPath = uncPath;
            existing.Hostname = host;
            existing.Enabled = true;
            if (setDefault) cfg.PreferredDefaultPrinter = uncPath;
            if (!cfg.Save()) return ActionResult.Fail("Общий принтер " + uncPath + " подключён, но не взят под защиту: не удалось записать " + AppMeta.ConfigPath, details.ToArray());

            AppMeta.AppendLogFile("Connected SMB printer " + uncPath);
            return ActionResult.Success("Общий принтер " + uncPath + " подключён и взят под защиту.", details.ToArray());
        }

        /// <summary>
        /// Starts printui's test-page command for the named queue and reports success as soon as
        /// rundll32 has started. Whether the page actually prints is not known at this point.
        /// </summary>
        public static ActionResult PrintTestPage(string printerName)
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = "rundll32.exe",
                    Arguments = "printui.dll,PrintUIEntry /k /n \"" + printerName + "\"",
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                Process.Start(psi);
                return ActionResult.Success("Пробная страница отправлена на принтер «" + printerName + "».");
            }
            catch (Exception ex)
            {
                return ActionResult.Fail("Ошибка пробной печати: " + ex.Message);
            }
        }

        #endregion

        #region Background Scheduled Task Watchdog Engine

        /// <summary>
        /// Queries Task Scheduler through PowerShell. The script prints NONE when the task is
        /// missing, otherwise OK|state|last run|next run. A time with a year of 2000 or earlier is
        /// treated as never run (a Russian text for waiting) or shown as a dash. Anything other
        /// than exit code 0 with an OK| prefix, including a timeout after 15 s, reports the task as
        /// not installed.
        /// </summary>
        public static TaskStatusInfo GetWatchdogTaskStatus()
        {
            string psCheck =
                "$t = Get-ScheduledTask -TaskName " + PsQuote(AppMeta.TaskName) + " -ErrorAction SilentlyContinue\r\n" +
                "if (-not $t) { Write-Output 'NONE' } else {\r\n" +
                "  $i = Get-ScheduledTaskInfo -TaskName " + PsQuote(AppMeta.TaskName) + " -ErrorAction SilentlyContinue\r\n" +
                "  $lr = if ($i -and $i.LastRunTime -and $i.LastRunTime.Year -gt 2000) { $i.LastRunTime.ToString('yyyy-MM-dd HH:mm:ss') } else { 'Ожидает запуска' }\r\n" +
                "  $nr = if ($i -and $i.NextRunTime -and $i.NextRunTime.Year -gt 2000) { $i.NextRunTime.ToString('yyyy-MM-dd HH:mm:ss') } else { '-' }\r\n" +
                "  Write-Output ('OK|' + $t.State + '|' + $lr + '|' + $nr)\r\n" +
                "}";
            var r = RunPowerShell(psCheck, 15000);
            if (r.Item1 == 0 && r.Item2.StartsWith("OK|"))
            {
                string[] pts = r.Item2.Split('|');
                return new TaskStatusInfo
                {
                    Installed = true,
                    State = pts.Length > 1 ? pts[1] : "Ready",
                    LastRun = pts.Length > 2 ? pts[2] : "",
                    NextRun = pts.Length > 3 ? pts[3] : ""
                };
            }
            return new TaskStatusInfo { Installed = false, State = "Не установлен", LastRun = "—", NextRun = "—" };
        }

        /// <summary>
        /// Registers the scheduled task that runs this executable with --watchdog-once under
        /// SYSTEM, replacing any existing one through -Force. The interval is clamped to 1..60
        /// minutes, so 0 becomes 1 and 90 becomes 60.
        /// </summary>
        public static ActionResult InstallWatchdogTask(int intervalMinutes)
        {
            intervalMinutes = Math.Max(1, Math.Min(60, intervalMinutes));
            // The task stores the path of the running executable, so moving the file afterwards
            // leaves the task pointing at the old location.
            string launcherPath = Process.GetCurrentProcess().MainModule.FileName;
            string scriptDir = Path.GetDirectoryName(launcherPath) ?? "";

            // Three triggers: a repeating one that starts a minute from now, one at any logon, and
            // an event trigger built as a raw CIM instance because New-ScheduledTaskTrigger cannot
            // create event triggers. The event trigger fires 5 s after event 10000 in the
            // NetworkProfile operational log, which the success details describe as a network
            // reconnection. The settings let the task run on battery, ignore a new start while one
            // run is active, and stop a run after 2 minutes.
            string script =
                "$ErrorActionPreference = 'Stop'\r\n" +
                "$taskName = " + PsQuote(AppMeta.TaskName) + "\r\n" +
                "$exe = " + PsQuote(launcherPath) + "\r\n" +
                "$wd = " + PsQuote(scriptDir) + "\r\n" +
                "$action = New-ScheduledTaskAction -Execute $exe -Argument '--watchdog-once' -WorkingDirectory $wd\r\n" +
                "$tRepeat = New-ScheduledTaskTrigger -Once -At (Get-Date).AddMinutes(1) -RepetitionInterval (New-TimeSpan -Minutes " + intervalMinutes + ")\r\n" +
                "$tLogon = New-ScheduledTaskTrigger -AtLogOn\r\n" +
                "$cimClass = Get-CimClass -ClassName MSFT_TaskEventTrigger -Namespace Root/Microsoft/Windows/TaskScheduler\r\n" +
                "$tNet = New-CimInstance -CimClass $cimClass -ClientOnly\r\n" +
                "$tNet.Enabled = $true\r\n" +
                "$tNet.Subscription = \"<QueryList><Query Id='0' Path='Microsoft-Windows-NetworkProfile/Operational'><Select Path='Microsoft-Windows-NetworkProfile/Operational'>*[System[(EventID=10000)]]</Select></Query></QueryList>\"\r\n" +
                "$tNet.Delay = 'PT5S'\r\n" +
                "$settings = New-ScheduledTaskSettingsSet -AllowStartIfOnBatteries -DontStopIfGoingOnBatteries -StartWhenAvailable -MultipleInstances IgnoreNew -ExecutionTimeLimit (New-TimeSpan -Minutes 2)\r\n" +
                "$principal = New-ScheduledTaskPrincipal -UserId 'SYSTEM' -LogonType ServiceAccount -RunLevel Highest\r\n" +
                "Register-ScheduledTask -TaskName $taskName -Action $action -Trigger @($tRepeat, $tLogon, $tNet) -Settings $settings -Principal $principal -Description 'AURAPrint PRO: автоматическая защита сетевых принтеров' -Force | Out-Null\r\n" +
                "Write-Output 'INSTALLED'";

            var r = RunPowerShell(script, 30000);
            if (r.Item1 != 0) return ActionResult.Fail("Не удалось зарегистрировать задачу сторожа: " + (string.IsNullOrEmpty(r.Item3) ? r.Item2 : r.Item3));

            AppMeta.AppendLogFile("Installed SYSTEM watchdog task (interval=" + intervalMinutes + "m)");
            return ActionResult.Success(
                "Постоянная защита AURAPrint включена!",
                new[]
                {
                    "Задача Планировщика: AURAPrint_Watchdog (права SYSTEM, работает для всех пользователей ПК без окон UAC)",
                    "Триггеры: каждые " + intervalMinutes + " мин., при входе в Windows и сразу после переподключения сети."
                });
        }

        /// <summary>
        /// Removes the task if it exists. A missing task still ends with OK, so repeated calls
        /// succeed.
        /// </summary>
        public static ActionResult RemoveWatchdogTask()
        {
            string script = "if (Get-ScheduledTask -TaskName " + PsQuote(AppMeta.TaskName) + " -ErrorAction SilentlyContinue) { Unregister-ScheduledTask -TaskName " + PsQuote(AppMeta.TaskName) + " -Confirm:$false }; Write-Output 'OK'";
            var r = RunPowerShell(script, 20000);
            if (r.Item1 != 0) return ActionResult.Fail("Не удалось отключить сторож: " + r.Item3);
            AppMeta.AppendLogFile("Removed watchdog task");
            return ActionResult.Success("Фоновый сторож отключён и удалён из Планировщика Windows.");
        }

        /// <summary>
        /// Runs one watchdog pass over the enabled guarded printers, reloading config each time.
        /// Order: restart a stopped spooler if allowed, list queues without live probes, then for
        /// each printer check reachability, follow a moved IP, rebuild a missing or WSD queue, turn
        /// off SNMP, clear offline or pause, and purge stuck jobs. The outcome is saved as
        /// WatchdogState, and it is logged when there was any action or warning.
        /// </summary>
        public static ActionResult RunWatchdogOnce()
        {
            var cfg = AppConfig.Load();
            var actions = new List<string>();
            var warnings = new List<string>();
            int onlineCount = 0;

            var sp = GetSpoolerInfo();
            if (!sp.Item1.Equals("Running", StringComparison.OrdinalIgnoreCase))
            {
                if (cfg.AutoRestartSpooler)
                {
                    var r = RestartSpooler(false, true);
                    if (r.Ok) actions.Add("Spooler был остановлен -> запущен");
                    else warnings.Add(r.Message);
                }
                else warnings.Add("Служба Spooler остановлена.");
            }

            var existingPrinters = GetWindowsPrinters(false);
            var guarded = cfg.GuardedPrinters.Where(g => g.Enabled).ToList();

            foreach (GuardedPrinterConfig g in guarded)
            {
                var target = existingPrinters.FirstOrDefault(p => p.Name.Equals(g.Name, StringComparison.OrdinalIgnoreCase));

                if (g.Kind == "smb")
                {
                    // For SMB entries, reachable means the host resolves to IPv4 and answers on
                    // 445 within 1 s. A missing queue is reconnected only while reachable; an
                    // existing queue is only cleared of offline or pause.
                    string smbPath = !string.IsNullOrEmpty(g.SmbPath) ? g.SmbPath : g.Name;
                    string host = ExtractSmbHost(smbPath);
                    string hostIp = ResolveHostname(host);
                    bool reachable = !string.IsNullOrEmpty(hostIp) && TcpProbe(hostIp, 445, 1000).Item1;

                    if (reachable) onlineCount++;

                    if (target == null && reachable)
                    {
                        var r = ConnectSmbPrinter(smbPath, "", "", false);
                        if (r.Ok) actions.Add("SMB-принтер переподключён: " + smbPath);
                        else warnings.Add(r.Message);
                    }
                    else if (target != null && cfg.AutoFixOffline && (target.WorkOffline || target.IsPaused))
                    {
                        var fix = BringPrinterOnline(target.Name, false);
                        if (fix.Ok) actions.Add("Сброшен Offline/Пауза для " + target.Name);
                    }
                }
                else
                {
                    // IP entries prefer the saved IP over the detected one. Alive means the
                    // configured port (9100 if unset) or 631 answers within 1 s.
                    string curIp = !string.IsNullOrEmpty(g.Ip) ? g.Ip : (target != null ? target.DetectedIp : "");
                    bool alive = !string.IsNullOrEmpty(curIp) && (TcpProbe(curIp, g.PortNumber > 0 ? g.PortNumber : 9100, 1000).Item1 || TcpProbe(curIp, 631, 1000).Item1);

                    // IP tracking after a DHCP change: try the saved hostname first, then search
                    // by MAC, which can run a full subnet sweep that takes far longer than the
                    // other checks. A new address reruns ConnectOrStabilizeIpPrinter, which also
                    // saves it to config.
                    if (!alive && cfg.AutoTrackIp)
                    {
                        string foundIp = "";
                        if (!string.IsNullOrEmpty(g.Hostname))
                        {
                            string hIp = ResolveHostname(g.Hostname);
                            if (!string.IsNullOrEmpty(hIp) && (TcpProbe(hIp, 9100, 800).Item1 || TcpProbe(hIp, 631, 800).Item1)) foundIp = hIp;
                        }
                        if (string.IsNullOrEmpty(foundIp) && !string.IsNullOrEmpty(g.Mac))
                        {
                            foundIp = FindIpByMac(g.Mac, true);
                        }

                        if (!string.IsNullOrEmpty(foundIp) && foundIp != curIp)
                        {
                            curIp = foundIp;
                            alive = true;
                            var connR = ConnectOrStabilizeIpPrinter(g.Name, foundIp, g.Mac, g.Hostname, target != null ? target.DriverName : "", g.Mode, g.PortNumber, g.IppPath, false);
                            if (connR.Ok) actions.Add("«" + g.Name + "»: смена IP по DHCP -> обновлён на " + foundIp);
                            else warnings.Add(connR.Message);
                        }
                    }

                    if (alive) onlineCount++;

                    // A live printer whose queue is missing, or still on a WSD port, is rebuilt on
                    // the current IP.
                    if (alive && !string.IsNullOrEmpty(curIp))
                    {
                        if (target == null || target.IsWsd)
                        {
                            var rep = ConnectOrStabilizeIpPrinter(g.Name, curIp, g.Mac, g.Hostname, target != null ? target.DriverName : "", g.Mode, g.PortNumber, g.IppPath, false);
                            if (rep.Ok) actions.Add("«" + g.Name + "»: переведён на стабильный IPv4 (" + curIp + ")");
                            else warnings.Add(rep.Message);
                        }
                    }

                    // Disables SNMP on whatever TCP/IP port the queue uses, and also writes curIp
                    // as the port's host when it is known.
                    if (target != null && target.IsTcpIp && target.SnmpEnabled)
                    {
                        if (DisableTcpIpSnmpInRegistry(target.PortName, curIp, g.PortNumber > 0 ? g.PortNumber : 9100))
                            actions.Add("«" + g.Name + "»: отключён SNMP-опрос на порту " + target.PortName);
                    }

                    if (target != null && cfg.AutoFixOffline)
                    {
                        if (target.WorkOffline || target.IsPaused)
                        {
                            var fix = BringPrinterOnline(target.Name, false);
                            if (fix.Ok) actions.Add("«" + g.Name + "»: снят статус Offline/Пауза");
                        }
                    }

                    // Stuck jobs are those whose status text matches Error, Offline, Blocked or
                    // PaperOut, or that were submitted more than StuckJobMinutes ago. The script
                    // prints DEL:n, and an action is recorded only when n is above zero; a failed
                    // script simply yields no match.
                    if (target != null && cfg.AutoClearStuckJobs && target.JobCount > 0)
                    {
                        string psClear = "$cutoff = (Get-Date).AddMinutes(-" + cfg.StuckJobMinutes + "); $c = 0; Get-PrintJob -PrinterName " + PsQuote(target.Name) + " -ErrorAction SilentlyContinue | ForEach-Object { if ((\"$($_.JobStatus)\" -match 'Error|Offline|Blocked|PaperOut') -or ($_.SubmittedTime -and $_.SubmittedTime -lt $cutoff)) { Remove-PrintJob -InputObject $_ -ErrorAction SilentlyContinue; $c++ } }; Write-Output ('DEL:' + $c)";
                        var pr = RunPowerShell(psClear, 15000);
                        var m = Regex.Match(pr.Item2, @"DEL:(\d+)");
                        if (m.Success && int.Parse(m.Groups[1].Value) > 0) actions.Add("«" + g.Name + "»: очищено зависших заданий (" + m.Groups[1].Value + ")");
                    }

                    if (!alive) warnings.Add("Принтер «" + g.Name + "» не отвечает по сети (" + (string.IsNullOrEmpty(curIp) ? "IP неизвестен" : curIp) + ").");
                }
            }

            // Status is offline when there are warnings and no printer answered; otherwise it is
            // healed if any action ran, warning if any warning remains, and ok if neither.
            // Example: two guarded printers, one healed by an IP update and one unreachable, give
            // onlineCount 1, so the status is healed. Ok is true only for ok and healed.
            string status = warnings.Count > 0 && onlineCount == 0 ? "offline" : actions.Count > 0 ? "healed" : warnings.Count > 0 ? "warning" : "ok";
            // The summary texts are Russian; with no guarded printers, the summary says there is
            // nothing under protection.
            string summary = guarded.Count == 0 ? "Нет принтеров под защитой." : (actions.Count > 0 ? ("Выполнено автовосстановление (" + actions.Count + " действий). В сети: " + onlineCount + "/" + guarded.Count) : ("Проверено принтеров: " + guarded.Count + " (в сети: " + onlineCount + ")."));

            var ws = new WatchdogState { Status = status, Summary = summary, GuardedCount = guarded.Count, OnlineCount = onlineCount, Actions = actions, Warnings = warnings };
            ws.Save();

            if (actions.Count > 0 || warnings.Count > 0) AppMeta.AppendLogFile("Watchdog [" + status + "]: " + summary + " | " + string.Join("; ", actions.Concat(warnings)));
            var allDetails = new List<string>();
            allDetails.AddRange(actions);
            allDetails.AddRange(warnings);
            return new ActionResult { Ok = status == "ok" || status == "healed", Message = summary, Details = allDetails };
        }

        #endregion

        #region One-Click Autopilot & Profiles

        /// <summary>
        /// Four-step setup with progress messages: secure the spooler, inventory printers and scan
        /// the network, connect or stabilize printers, then install and run the watchdog. anyError
        /// is set only by a failed connect or stabilize, or a failed task install; the spooler step
        /// and the watchdog run do not affect Ok.
        /// </summary>
        public static ActionResult RunOneClickAutopilot(Action<string> progress = null)
        {
            var details = new List<string>();
            bool anyError = false;

            if (progress != null) progress("1/4 Проверка и защита службы печати Spooler...");
            var sp = GetSpoolerInfo();
            if (!sp.Item1.Equals("Running", StringComparison.OrdinalIgnoreCase))
            {
                // A stopped spooler is restarted with its queue cleared; a running one only gets
                // its start type and failure actions set.
                var r = RestartSpooler(true, true);
                details.Add(r.Message);
            }
            else
            {
                RunExe("sc.exe", "config Spooler start= auto", 10000);
                RunExe("sc.exe", "failure Spooler reset= 86400 actions= restart/5000/restart/10000/restart/30000", 10000);
                details.Add("Служба Spooler: работает (настроен автоперезапуск при сбоях).");
            }

            if (progress != null) progress("2/4 Поиск и анализ сетевых принтеров...");
            var printers = GetWindowsPrinters(true);
            var physical = printers.Where(p => !p.IsVirtual).ToList();
            // The network scan always runs, even when installed printers exist, so its results can
            // supply an IP for a printer known only by MAC.
            var discoveries = ScanLocalNetworkPrinters();

            // With no physical queue, only the first discovery (the lowest IP in text order) is
            // connected, in auto mode, and made the default.
            if (physical.Count == 0 && discoveries.Count > 0)
            {
                var disc = discoveries[0];
                if (progress != null) progress("Подключение найденного принтера " + disc.Model + "...");
                var rConn = ConnectOrStabilizeIpPrinter(disc.Model, disc.Ip, disc.Mac, disc.Hostname, "", "auto", 9100, "/ipp/print", true);
                details.Add(rConn.Message);
                details.AddRange(rConn.Details);
                if (!rConn.Ok) anyError = true;
            }
            else
            {
                if (progress != null) progress("3/4 Стабилизация портов и снятие блокировок...");
                foreach (var p in physical)
                {
                    if (p.IsUsb)
                    {
                        var fixU = BringPrinterOnline(p.Name, p.IsDefault);
                        details.AddRange(fixU.Details);
                    }
                    else if (p.IsSmb)
                    {
                        var fixS = BringPrinterOnline(p.Name, p.IsDefault);
                        details.Add("SMB «" + p.Name + "»: " + fixS.Message);
                    }
                    else
                    {
                        string ip = p.DetectedIp;
                        string mac = p.DetectedMac;
                        string hostName = p.DetectedHostname;

                        if (string.IsNullOrEmpty(ip) && !string.IsNullOrEmpty(mac))
                        {
                            var disc = discoveries.FirstOrDefault(s => s.Mac.Equals(mac, StringComparison.OrdinalIgnoreCase));
                            if (disc != null) { ip = disc.Ip; hostName = disc.Hostname; }
                        }

                        if (!string.IsNullOrEmpty(ip))
                        {
                            // Stabilization is forced for WSD ports, TCP/IP ports with SNMP on,
                            // and printers not yet guarded; any other printer is only brought
                            // online. The default flag is passed when the printer is already the
                            // default or is the only physical printer.
                            if (p.IsWsd || (p.IsTcpIp && p.SnmpEnabled) || !p.IsGuarded)
                            {
                                var rFix = ConnectOrStabilizeIpPrinter(p.Name, ip, mac, hostName, p.DriverName, "auto", 9100, "/ipp/print", p.IsDefault || physical.Count == 1);
                                details.Add(rFix.Message);
                                details.AddRange(rFix.Details);
                                if (!rFix.Ok) anyError = true;
                            }
                            else
                            {
                                var fix = BringPrinterOnline(p.Name, p.IsDefault || physical.Count == 1);
                                details.Add("«" + p.Name + "»: порт уже стабилен (" + p.PortName + ").");
                                details.AddRange(fix.Details);
                            }
                        }
                        else
                        {
                            var fix = BringPrinterOnline(p.Name, p.IsDefault || physical.Count == 1);
                            details.Add("«" + p.Name + "»: порт уже стабилен (" + p.PortName + ").");
                            details.AddRange(fix.Details);
                        }
                    }
                }
            }

            if (progress != null) progress("4/4 Включение фонового сторожа AURAPrint...");
            var cfg = AppConfig.Load();
            // The interval comes from config, and InstallWatchdogTask clamps it to 1..60 minutes.
            var rWatch = InstallWatchdogTask(cfg.CheckIntervalMinutes);
            details.Add(rWatch.Message);
            if (!rWatch.Ok) anyError = true;

            // An immediate pass records a fresh WatchdogState; its result is not used here.
            RunWatchdogOnce();

            return new ActionResult
            {
                Ok = !anyError,
                Message = anyError ? "Автонастройка выполнена с предупреждениями (см. подробности)." : "Готово! Принтеры переведены на стабильный IPv4 и взяты под постоянную защиту AURAPrint.",
                Details = details
            };
        }

        /// <summary>
        /// Writes the whole AppConfig as JSON in UTF-8 without a byte-order mark. MaxJsonLength
        /// raises the serializer limit to 4,194,304 characters.
        /// </summary>
        public static ActionResult ExportProfile(string filePath)
        {
            try
            {
                var cfg = AppConfig.Load();
                var ser = new JavaScriptSerializer { MaxJsonLength = 4194304 };
                string json = ser.Serialize(cfg);
                File.WriteAllText(filePath, json, new UTF8Encoding(false));
                return ActionResult.Success("Профиль принтеров сохранён: " + filePath, new[] { "Откройте этот файл на другом ПК через «Импорт профиля», чтобы подключить те же принтеры в 1 клик." });
            }
            catch (Exception ex)
            {
                return ActionResult.Fail("Ошибка экспорта: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads a profile written by ExportProfile, replaces the local config with it, then
        /// connects each printer: SMB entries by path or name, IP entries only when they have an
        /// IP, and IP entries without one are skipped silently. The profile's preferred default
        /// decides which printer gets setDefault. Individual connect failures appear only in the
        /// details, and the overall result is still success.
        /// </summary>
        public static ActionResult ImportAndApplyProfile(string filePath)
        {
            try
            {
                string json = File.ReadAllText(filePath, Encoding.UTF8);
                var ser = new JavaScriptSerializer { MaxJsonLength = 4194304 };
                var incoming = ser.Deserialize<AppConfig>(json);
                // A null or empty printer list is rejected before anything is saved, so such a
                // file cannot wipe the local config.
                if (incoming == null || incoming.GuardedPrinters == null || incoming.GuardedPrinters.Count == 0)
                {
                    return ActionResult.Fail("Файл профиля не содержит принтеров.");
                }

                // Saved before connecting, because each connect call reloads and saves config and
                // should update this profile rather than the previous one.
                if (!incoming.Save()) return ActionResult.Fail("Не удалось сохранить профиль в " + AppMeta.ConfigPath);
                var details = new List<string>();

                foreach (var g in incoming.GuardedPrinters)
                {
                    if (g.Kind == "smb")
                    {
                        var rs = ConnectSmbPrinter(!string.IsNullOrEmpty(g.SmbPath) ? g.SmbPath : g.Name, "", "", false);
                        details.Add(rs.Message);
                    }
                    else if (!string.IsNullOrEmpty(g.Ip))
                    {
                        var ri = ConnectOrStabilizeIpPrinter(g.Name, g.Ip, g.Mac, g.Hostname, "", g.Mode, g.PortNumber, g.IppPath, g.Name.Equals(incoming.PreferredDefaultPrinter, StringComparison.OrdinalIgnoreCase));
                        details.Add(ri.Message);
                    }
                }

                return ActionResult.Success("Профиль импортирован и применён (" + incoming.GuardedPrinters.Count + " принтеров).", details.ToArray());
            }
            catch (Exception ex)
            {
                return ActionResult.Fail("Ошибка импорта профиля: " + ex.Message);
            }
        }

        #endregion

        #region Advanced Diagnostic Reporting

        /// <summary>
        /// Builds a plain-text diagnostic report in Russian from a fresh CollectSnapshot, with the
        /// same side effects as that call: live probing, PowerShell runs and, on a first run,
        /// seeding of the guarded list. Sections: a header with score, spooler, fix and watchdog
        /// state; one block per physical printer; then the alert list or a no-problems line.
        /// </summary>
        public static string BuildFullDiagnosticText()
        {
            var sb = new StringBuilder();
            var snap = CollectSnapshot();

            sb.AppendLine("=== AURAPRINT v2.0 — ПОЛНЫЙ ДИАГНОСТИЧЕСКИЙ ПАСПОРТ ===");
            sb.AppendLine("Время: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " | ПК: " + Environment.MachineName + " | Права админа: " + (AppMeta.IsAdmin() ? "ДА" : "НЕТ"));
            sb.AppendLine("Индекс стабильности печати: " + snap.HealthScore + "%");
            sb.AppendLine("Служба Spooler: " + snap.SpoolerStatus + " (запуск: " + snap.SpoolerStartType + ")");
            sb.AppendLine("Фикс Windows 11 SMB/RPC (0x0000011b): " + (snap.SmbRpcFixApplied ? "ВКЛЮЧЁН" : "Не применён"));
            sb.AppendLine("Фоновый сторож: " + (snap.WatchdogTask.Installed ? ("УСТАНОВЛЕН (" + snap.WatchdogTask.State + ", последний: " + snap.WatchdogTask.LastRun + ")") : "НЕ УСТАНОВЛЕН"));
            sb.AppendLine("Активные сетевые интерфейсы: " + (snap.ActiveSubnets.Count > 0 ? string.Join(", ", snap.ActiveSubnets) : "нет"));
            sb.AppendLine();

            sb.AppendLine("--- ФИЗИЧЕСКИЕ ПРИНТЕРЫ ---");
            foreach (var p in snap.Printers.Where(x => !x.IsVirtual))
            {
                sb.AppendLine("• " + p.Name + (p.IsDefault ? " [ПО УМОЛЧАНИЮ]" : "") + (p.IsGuarded ? " [ПОД ЗАЩИТОЙ]" : ""));
                sb.AppendLine("  Драйвер: " + p.DriverName);
                sb.AppendLine("  Порт: " + p.PortName + " (" + p.PortDescription + ")" + (p.IsTcpIp ? " | SNMP: " + (p.SnmpEnabled ? "ВКЛ!" : "ВЫКЛ") : ""));
                sb.AppendLine("  Сеть: IP=" + (string.IsNullOrEmpty(p.DetectedIp) ? "-" : p.DetectedIp) + " | MAC=" + (string.IsNullOrEmpty(p.DetectedMac) ? "-" : p.DetectedMac) + " | Host=" + (string.IsNullOrEmpty(p.DetectedHostname) ? "-" : p.DetectedHostname));
                sb.AppendLine("  Живой опрос: " + (p.LiveReachable ? ("В СЕТИ (" + p.LatencyMs + " мс, 9100:" + (p.Port9100Open ? "OK" : "-") + " 631:" + (p.Port631Open ? "OK" : "-") + ")") : "НЕТ ОТВЕТА") + " | Статус: " + p.StatusText + " | Очередь: " + p.JobCount);
                // LiveIpp is null unless port 631 answered during the snapshot's probe.
                if (p.LiveIpp != null && p.LiveIpp.Reachable)
                {
                    sb.AppendLine("  IPP-модель: " + p.LiveIpp.Model + " | Состояние: " + p.LiveIpp.StateText);
                }
                if (p.RiskHints.Count > 0) sb.AppendLine("  Риски: " + string.Join("; ", p.RiskHints));
            }
            sb.AppendLine();

            sb.AppendLine("--- ВЫЯВЛЕННЫЕ ПРОБЛЕМЫ ---");
            if (snap.GlobalAlerts.Count == 0) sb.AppendLine("  Проблем не обнаружено! Система печати настроена идеально.");
            else foreach (var a in snap.GlobalAlerts) sb.AppendLine("  [!] " + a);

            return sb.ToString();
        }

        #endregion
    }
}
