using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace AuraPrint.Tests
{
    // The jobs that need no spooler: PrinterEngine and DriverEngine called as the window calls them.
    public class EngineTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "auraprint_tests_" + Guid.NewGuid().ToString("N"));

        public EngineTests()
        {
            Directory.CreateDirectory(_dir);
            Host.ResetData();
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
            Host.ResetData();
        }

        [Fact]
        public void ConnectIpPrinter_RefusesMissingAddressAndSilentPrinter()
        {
            Assert.Equal("Не указан IP-адрес принтера.", PrinterEngine.ConnectOrStabilizeIpPrinter("Office", " ", "", "", "", "auto", 9100, "/ipp/print", true).Message);

            int port = Host.ClosedPort();
            ActionResult r = PrinterEngine.ConnectOrStabilizeIpPrinter("Office", "127.0.0.1", "", "", "", "auto", port, "/ipp/print", true);
            Assert.False(r.Ok);
            Assert.Equal("Принтер по адресу 127.0.0.1 сейчас не отвечает (порты " + port + " и 631 закрыты).", r.Message);
        }

        [Fact]
        public void ConnectSmbPrinter_ChecksPathThenAdvisesRpcFix()
        {
            Assert.StartsWith("Укажите корректный сетевой путь", PrinterEngine.ConnectSmbPrinter("localhost\\Office", "", "", true).Message);

            ActionResult r = PrinterEngine.ConnectSmbPrinter("\\\\localhost\\Office", "", "", true);
            Assert.False(r.Ok);
            Assert.StartsWith("Не удалось подключить общий SMB-принтер \\\\localhost\\Office: ", r.Message);
            Assert.Contains("примените «Фикс Windows 11 SMB/RPC»", r.Message);
        }

        [Fact]
        public void Profile_ExportThenImportSavesGuardedPrinters()
        {
            AppConfig cfg = new AppConfig();
            cfg.GuardedPrinters.Add(new GuardedPrinterConfig { Name = "Office IP", Ip = "127.0.0.1", PortNumber = Host.ClosedPort() });
            cfg.GuardedPrinters.Add(new GuardedPrinterConfig { Name = "\\\\localhost\\Office", Kind = "smb", SmbPath = "\\\\localhost\\Office" });
            cfg.Save();
            string profile = Path.Combine(_dir, "AURAPrint_Profile.json");

            Assert.True(PrinterEngine.ExportProfile(profile).Ok);
            Assert.Contains("\"Office IP\"", File.ReadAllText(profile));

            File.Delete(AppMeta.ConfigPath);
            ActionResult r = PrinterEngine.ImportAndApplyProfile(profile);
            Assert.Equal("Профиль импортирован и применён (2 принтеров).", r.Message);
            Assert.Equal(new[] { "Office IP", "\\\\localhost\\Office" }, AppConfig.Load().GuardedPrinters.Select(g => g.Name));

            File.Delete(AppMeta.ConfigPath);
            Directory.CreateDirectory(AppMeta.ConfigPath);
            try { Assert.Equal("Не удалось сохранить профиль в " + AppMeta.ConfigPath, PrinterEngine.ImportAndApplyProfile(profile).Message); }
            finally { Directory.Delete(AppMeta.ConfigPath); }

            File.WriteAllText(profile, "{\"GuardedPrinters\":[]}");
            Assert.Equal("Файл профиля не содержит принтеров.", PrinterEngine.ImportAndApplyProfile(profile).Message);
        }

        [Fact]
        public void RunExe_KillsChildThatOutlivesTimeout()
        {
            Tuple<int, string, string> r = PrinterEngine.RunExe("sleep", "5", 300);
            Assert.Equal(-1, r.Item1);
            Assert.Equal("Timeout", r.Item3);
        }

        [Fact]
        public void SmbRpcFix_AppliesAndReverts()
        {
            try
            {
                Assert.True(PrinterEngine.ApplyWindows11SmbRpcFix(true).Ok);
                Assert.True(PrinterEngine.IsSmbRpcFixApplied());
                Assert.True(PrinterEngine.ApplyWindows11SmbRpcFix(false).Ok);
                Assert.False(PrinterEngine.IsSmbRpcFixApplied());
            }
            finally
            {
                Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Policies\Microsoft\Windows NT\Printers\RPC", false);
            }
        }

        [Fact]
        public void InstallDriverPackage_RefusesWhatHoldsNoPrinterDriver()
        {
            Assert.StartsWith("Файл или папка не найдены: ", DriverEngine.InstallDriverFromPath(Path.Combine(_dir, "missing.inf"), "", false).Message);

            string readme = Path.Combine(_dir, "readme.txt");
            File.WriteAllText(readme, "driver");
            Assert.Equal("Неподдерживаемый формат файла: .txt", DriverEngine.InstallDriverFromPath(readme, "", false).Message);

            string folder = Path.Combine(_dir, "netcard");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "netcard.inf"), "[Version]\r\nClass=Net\r\n[Manufacturer]\r\nIntel=Intel\r\n[Intel]\r\n\"Intel Ethernet\" = Install\r\n");
            string zip = Path.Combine(_dir, "netcard.zip");
            ZipFile.CreateFromDirectory(folder, zip);
            const string refusal = "В папке/архиве не найдено INF-файлов драйверов принтеров (Class=Printer).";
            Assert.Equal(refusal, DriverEngine.InstallDriverFromPath(folder, "", false).Message);
            Assert.Equal(refusal, DriverEngine.InstallDriverFromPath(zip, "", false).Message);
        }

        [Fact]
        public void ParseInfModels_ResolvesDecoratedSectionsAndStrings()
        {
            string inf = Path.Combine(_dir, "cnp60.inf");
            File.WriteAllText(inf,
                "[Version]\r\nSignature=\"$Windows NT$\"\r\nClass=Printer\r\n" +
                "[Manufacturer]\r\n%Canon%=Canon,NTamd64\r\n" +
                "[Canon.NTamd64]\r\n\"%C3326%\" = DriverInstall, USBPRINT\\CanonC3326 ; colour\r\n\"Canon LBP6030\" = DriverInstall\r\n" +
                "[DriverInstall]\r\nCopyFiles=Files\r\n" +
                "[Strings]\r\nCanon=\"Canon\"\r\nC3326=\"Canon iR-ADV C3326 UFR II\"\r\n" +
                "[Strings.0419]\r\nC3326=\"Canon iR-ADV C3326 (RU)\"\r\n");
            Assert.Equal(new List<string> { "Canon iR-ADV C3326 UFR II", "Canon LBP6030" }, DriverEngine.ParseInfModels(inf));

            File.WriteAllText(inf, File.ReadAllText(inf).Replace("Class=Printer", "Class=Image"));
            Assert.Empty(DriverEngine.ParseInfModels(inf));
        }

        [Fact]
        public void VendorPortal_FollowsPrinterModel()
        {
            Assert.Contains("canon-europe.com", DriverEngine.GetVendorPortal("Canon iR-ADV C3326 localhost").Item2);
            Assert.Contains("support.hp.com", DriverEngine.GetVendorPortal("HP LaserJet Pro M404 ").Item2);
            Assert.Contains("kyoceradocumentsolutions", DriverEngine.GetVendorPortal("ECOSYS P2040dn ").Item2);
            Assert.Equal("https://www.catalog.update.microsoft.com/", DriverEngine.GetVendorPortal("Office printer ").Item2);
        }

        [Fact]
        public async Task ProbeIpp_ReadsLivePrinterAndDropsBadSupplyLevels()
        {
            byte[] answer = IppResponse(
                Attr(0x42, "printer-name", Encoding.UTF8.GetBytes("OfficeMFP")),
                Attr(0x41, "printer-make-and-model", Encoding.UTF8.GetBytes("Canon iR-ADV C3326")),
                Attr(0x23, "printer-state", Int(3)),
                Attr(0x42, "marker-names", Encoding.UTF8.GetBytes("Black Toner")),
                Attr(0x42, "", Encoding.UTF8.GetBytes("Cyan Toner")),
                Attr(0x42, "", Encoding.UTF8.GetBytes("Waste Toner")),
                Attr(0x21, "marker-levels", Int(80)),
                Attr(0x21, "", Int(150)),
                Attr(0x21, "", Int(-2)));
            TcpListener printer = Host.Listen(out int port);
            Task<byte[]> request = Task.Run(() => AnswerOnce(printer, answer));
            IppProbeResult r;
            try { r = PrinterEngine.ProbeIpp("127.0.0.1", port, "/ipp/print", 5000); }
            finally { printer.Stop(); }

            Assert.Equal(0x0B, (await request)[3]);
            Assert.True(r.Reachable);
            Assert.Equal("Canon iR-ADV C3326", r.Model);
            Assert.Equal("OfficeMFP", r.Name);
            Assert.Equal("Готов (Idle)", r.StateText);
            IppSupplyInfo toner = Assert.Single(r.Supplies);
            Assert.Equal("Black Toner", toner.Name);
            Assert.Equal(80, toner.Level);

            Assert.False(PrinterEngine.ProbeIpp("127.0.0.1", Host.ClosedPort(), "/ipp/print", 1000).Reachable);
        }

        [Fact]
        public void CatalogSearch_EmptyQueryOnlyPrompts()
        {
            Assert.Empty(DriverEngine.SearchMicrosoftCatalog("  ", out string status));
            Assert.StartsWith("Введите запрос", status);
        }

        [Fact]
        public void Rules_MacsQuotesVirtualQueuesIppDriversAndConfigDefaults()
        {
            Assert.Equal("AA-BB-CC-DD-EE-0F", PrinterEngine.NormalizeMac("aa:bb:cc:dd:ee:0f"));
            Assert.Equal("", PrinterEngine.NormalizeMac("aa:bb:cc:dd:ee"));
            Assert.Equal("00-11-22-33-44-55", PrinterEngine.MacFromIpv6Eui64("fe80::211:22ff:fe33:4455%12"));
            Assert.Equal("", PrinterEngine.MacFromIpv6Eui64("fe80::1c2a:3b4c:5d6e:7f80"));
            Assert.Equal("'O''Brien ‘‘Lab’’'", PrinterEngine.PsQuote("O'Brien ‘Lab’"));

            Assert.True(PrinterEngine.IsVirtualPrinter("Microsoft Print to PDF", "Microsoft Print To PDF", "PORTPROMPT:"));
            Assert.True(PrinterEngine.IsVirtualPrinter("Office", "Generic / Text Only", "nul:"));
            Assert.False(PrinterEngine.IsVirtualPrinter("Office", "Canon Generic Plus UFR II", "IP_127.0.0.1"));
            Assert.True(PrinterEngine.IsIppOnlyDriver("Microsoft IPP Class Driver"));
            Assert.False(PrinterEngine.IsIppOnlyDriver("Canon Generic Plus UFR II"));

            File.WriteAllText(AppMeta.ConfigPath, "{\"CheckIntervalMinutes\":0,\"StuckJobMinutes\":-3,\"AutoTrackIp\":false}");
            AppConfig cfg = AppConfig.Load();
            Assert.Equal(2, cfg.CheckIntervalMinutes);
            Assert.Equal(5, cfg.StuckJobMinutes);
            Assert.False(cfg.AutoTrackIp);
        }

        private static byte[] Int(int value) => new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };

        private static byte[] Attr(byte tag, string name, byte[] value)
        {
            byte[] n = Encoding.UTF8.GetBytes(name);
            return new[] { tag, (byte)(n.Length >> 8), (byte)n.Length }.Concat(n).Concat(new[] { (byte)(value.Length >> 8), (byte)value.Length }).Concat(value).ToArray();
        }

        private static byte[] IppResponse(params byte[][] printerAttributes)
        {
            // version 2.0, status successful-ok, request id 1, then the printer-attributes group
            byte[] head = { 0x02, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x01, 0x04 };
            return head.Concat(printerAttributes.SelectMany(a => a)).Concat(new byte[] { 0x03 }).ToArray();
        }

        private static byte[] AnswerOnce(TcpListener listener, byte[] ippBody)
        {
            using (TcpClient client = listener.AcceptTcpClient())
            {
                NetworkStream stream = client.GetStream();
                List<byte> head = new List<byte>();
                while (head.Count < 4 || Encoding.ASCII.GetString(head.Skip(head.Count - 4).ToArray()) != "\r\n\r\n")
                {
                    int b = stream.ReadByte();
                    if (b < 0) break;
                    head.Add((byte)b);
                }
                string headers = Encoding.ASCII.GetString(head.ToArray());
                if (headers.IndexOf("100-continue", StringComparison.OrdinalIgnoreCase) >= 0) Write(stream, Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"));
                byte[] body = new byte[int.Parse(Regex.Match(headers, @"Content-Length:\s*(\d+)", RegexOptions.IgnoreCase).Groups[1].Value)];
                for (int read = 0; read < body.Length;) read += stream.Read(body, read, body.Length - read);
                Write(stream, Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: application/ipp\r\nContent-Length: " + ippBody.Length + "\r\nConnection: close\r\n\r\n"));
                Write(stream, ippBody);
                return body;
            }
        }

        private static void Write(NetworkStream stream, byte[] data) => stream.Write(data, 0, data.Length);
    }
}
