using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using Microsoft.Win32;
using Xunit;

namespace AuraPrint.Tests
{
    // The jobs that read the print spooler, on the winspool.drv / iphlpapi.dll stand-ins of stubs/:
    // queues in the stand-in's file, port and printer keys in Mono's registry, all at 127.0.0.1.
    public class SpoolerTests : IDisposable
    {
        private const string PortsKey = @"SYSTEM\CurrentControlSet\Control\Print\Monitors\Standard TCP/IP Port\Ports\";
        private const string PrintersKey = @"SYSTEM\CurrentControlSet\Control\Print\Printers\";
        private readonly string _queuesFile = Path.GetTempFileName();
        private readonly List<string> _keys = new List<string>();

        public SpoolerTests()
        {
            Host.ResetData();
            Environment.SetEnvironmentVariable("AURAPRINT_SPOOLER_FILE", _queuesFile);
        }

        public void Dispose()
        {
            foreach (string key in _keys) Registry.LocalMachine.DeleteSubKeyTree(key, false);
            File.Delete(_queuesFile);
            Host.ResetData();
        }

        [Fact]
        public void Overview_TellsQueuesApartAndGuardsPhysicalOnFirstRun()
        {
            Queues(Queue("WSD Office", "Canon Generic Plus UFR II", "WSD-5a1b", "fe80::211:22ff:fe33:4455"),
                   Queue("Canon TCP", "Canon Generic Plus UFR II", "AURA_TCP_test", isDefault: true),
                   Queue("Offline HP", "HP Universal Printing PCL 6", "IP_127.0.0.1", attributes: 0x400, status: 0x1),
                   Queue("USB Brother", "Brother HL-L2300D", "USB001"),
                   Queue("Microsoft Print to PDF", "Microsoft Print To PDF", "PORTPROMPT:"));
            TcpIpPort("AURA_TCP_test", true);

            SystemSnapshot snap = PrinterEngine.CollectSnapshot();
            Dictionary<string, WindowsPrinterInfo> p = snap.Printers.ToDictionary(x => x.Name);
            Assert.True(p["WSD Office"].IsWsd);
            Assert.Equal("00-11-22-33-44-55", p["WSD Office"].DetectedMac);
            Assert.Equal(new[] { "Нестабильный WSD-порт — частая причина отвала", "Привязка к IPv6 link-local (теряется при смене Wi-Fi/LAN)" }, p["WSD Office"].RiskHints);
            Assert.True(p["Canon TCP"].IsTcpIp && p["Canon TCP"].SnmpEnabled && p["Canon TCP"].IsDefault);
            Assert.Equal("127.0.0.1", p["Canon TCP"].DetectedIp);
            Assert.Equal(new[] { "Включён SNMP-опрос (ложный статус «Не в сети»)" }, p["Canon TCP"].RiskHints);
            Assert.True(p["Offline HP"].WorkOffline && p["Offline HP"].IsPaused);
            Assert.Equal("Не в сети (Offline)", p["Offline HP"].StatusText);
            Assert.Equal(new[] { "Включён режим «Работать автономно» (Offline)", "Очередь печати на паузе" }, p["Offline HP"].RiskHints);
            Assert.True(p["USB Brother"].IsUsb);
            Assert.Empty(p["USB Brother"].RiskHints);
            Assert.True(p["Microsoft Print to PDF"].IsVirtual);

            Assert.Equal(5, snap.HealthScore);
            Assert.Contains("Служба печати (Spooler) остановлена.", snap.GlobalAlerts);
            Assert.Contains("Принтер «WSD Office» использует нестабильный WSD-порт — переведите на прямой IPv4.", snap.GlobalAlerts);
            Assert.Contains("Принтер «Offline HP» находится в состоянии Offline/Пауза.", snap.GlobalAlerts);
            Assert.Contains("Принтер «Canon TCP» сейчас не отвечает по сети (127.0.0.1).", snap.GlobalAlerts);
            Assert.DoesNotContain(snap.GlobalAlerts, a => a.Contains("USB Brother") || a.Contains("PDF"));

            AppConfig cfg = AppConfig.Load();
            Assert.Equal(new[] { "WSD Office", "Canon TCP", "Offline HP" }, cfg.GuardedPrinters.Select(g => g.Name));
            Assert.Equal("Canon TCP", cfg.PreferredDefaultPrinter);
            Assert.True(p["Offline HP"].IsGuarded);
        }

        [Fact]
        public void TcpIpPortSetByAddress_GivesItsIp()
        {
            Queues(Queue("Canon TCP", "Canon Generic Plus UFR II", "AURA_TCP_test"));
            TcpIpPort("AURA_TCP_test", false, hostName: "");
            Assert.Equal("127.0.0.1", PrinterEngine.GetWindowsPrinters(false).Single().DetectedIp);
        }

        [Fact]
        public void HealthIndex_SubtractsEachRiskFromHundred()
        {
            // spooler stopped (-40), watchdog not installed (-15) and no physical printer (-30)
            Queues(Queue("Microsoft Print to PDF", "Microsoft Print To PDF", "PORTPROMPT:"));
            Assert.Equal(15, PrinterEngine.CollectSnapshot().HealthScore);

            // spooler, watchdog, SNMP on (-10), not answering (-20), basic IPP driver (-8)
            Queues(Queue("Office IPP", "Microsoft IPP Class Driver", "AURA_TCP_test"));
            TcpIpPort("AURA_TCP_test", true);
            Assert.Equal(7, PrinterEngine.CollectSnapshot().HealthScore);
        }

        [Fact]
        public void DiagnosticPassport_ListsPhysicalQueuesWithRisksAndAlerts()
        {
            Queues(Queue("Canon TCP", "Canon Generic Plus UFR II", "AURA_TCP_test", isDefault: true),
                   Queue("Microsoft Print to PDF", "Microsoft Print To PDF", "PORTPROMPT:"));
            TcpIpPort("AURA_TCP_test", true);

            string text = PrinterEngine.BuildFullDiagnosticText();
            Assert.Contains("• Canon TCP [ПО УМОЛЧАНИЮ] [ПОД ЗАЩИТОЙ]", text);
            Assert.Contains("Порт: AURA_TCP_test (Standard TCP/IP Port) | SNMP: ВКЛ!", text);
            Assert.Contains("Риски: Включён SNMP-опрос (ложный статус «Не в сети»)", text);
            Assert.Contains("[!] У «Canon TCP» включён SNMP-опрос на TCP-порту (причина ложного Offline).", text);
            Assert.DoesNotContain("Microsoft Print to PDF", text);
        }

        [Fact]
        public void WatchdogOnce_HealsAnsweringQueueAndReportsSilentOne()
        {
            Queues(Queue("Canon TCP", "Canon Generic Plus UFR II", "AURA_TCP_test", attributes: 0x400));
            TcpIpPort("AURA_TCP_test", true);
            PrinterAttributes("Canon TCP", 0x400);
            TcpListener printer = Host.Listen(out int port);
            AppConfig cfg = new AppConfig { AutoTrackIp = false };
            cfg.GuardedPrinters.Add(new GuardedPrinterConfig { Name = "Canon TCP", Ip = "127.0.0.1", PortNumber = port });
            cfg.GuardedPrinters.Add(new GuardedPrinterConfig { Name = "Lost HP", Ip = "127.0.0.1", PortNumber = Host.ClosedPort() });
            cfg.Save();

            try { Assert.True(PrinterEngine.RunWatchdogOnce().Ok); }
            finally { printer.Stop(); }

            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(PortsKey + "AURA_TCP_test")) Assert.Equal(0, k.GetValue("SNMP Enabled"));
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(PrintersKey + "Canon TCP")) Assert.Equal(0, k.GetValue("Attributes"));
            WatchdogState state = WatchdogState.Load();
            Assert.Equal("healed", state.Status);
            Assert.Equal(1, state.OnlineCount);
            Assert.Contains("«Canon TCP»: отключён SNMP-опрос на порту AURA_TCP_test", state.Actions);
            Assert.Contains("«Canon TCP»: снят статус Offline/Пауза", state.Actions);
            Assert.Contains("Принтер «Lost HP» не отвечает по сети (127.0.0.1).", state.Warnings);
        }

        [Fact]
        public void PinAsDefault_ClearsOfflineResumesQueueAndSetsDefault()
        {
            Queues(Queue("Canon TCP", "Canon Generic Plus UFR II", "AURA_TCP_test", isDefault: true),
                   Queue("Office HP", "HP Universal Printing PCL 6", "USB001", status: 0x1));
            PrinterAttributes("Office HP", 0x440);

            ActionResult r = PrinterEngine.BringPrinterOnline("Office HP", true);
            Assert.Contains("Снят флаг «Работать автономно» (WorkOffline).", r.Details);
            Assert.Contains("Очередь печати активна (снята пауза).", r.Details);
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(PrintersKey + "Office HP")) Assert.Equal(0x40, k.GetValue("Attributes"));
            Assert.Equal("Office HP", PrinterEngine.GetDefaultPrinterName());
            WindowsPrinterInfo hp = PrinterEngine.GetWindowsPrinters(false).Single(x => x.Name == "Office HP");
            Assert.False(hp.IsPaused);
            Assert.True(hp.IsDefault);
        }

        [Fact]
        public void ConnectIp_ChoosesIppWithoutVendorDriverAndRawPortWithOne()
        {
            Queues(Queue("Canon TCP", "Canon Generic Plus UFR II", "AURA_TCP_old"));
            TcpListener printer = Host.Listen(out int port);
            try
            {
                ActionResult ipp = PrinterEngine.ConnectOrStabilizeIpPrinter("New Printer", "127.0.0.1", "", "", "", "auto", port, "/ipp/print", false);
                Assert.StartsWith("Не удалось подключить прямой IPv4 IPP-порт (http://127.0.0.1:631/ipp/print): ", ipp.Message);

                ActionResult raw = PrinterEngine.ConnectOrStabilizeIpPrinter("Canon TCP", "127.0.0.1", "", "", "", "auto", port, "/ipp/print", false);
                Assert.StartsWith("Не удалось настроить TCP/IP порт (127.0.0.1:" + port + "): ", raw.Message);
            }
            finally { printer.Stop(); }
        }

        // name, driver, port, location, attributes, status, jobs, default: one line of the stand-in's file
        private static string Queue(string name, string driver, string port, string location = "", int attributes = 0, int status = 0, bool isDefault = false)
            => string.Join("\t", name, driver, port, location, attributes, status, 0, isDefault ? 1 : 0);

        private void Queues(params string[] queues) => File.WriteAllLines(_queuesFile, queues);

        private RegistryKey Key(string path)
        {
            _keys.Add(path);
            return Registry.LocalMachine.CreateSubKey(path);
        }

        private void TcpIpPort(string port, bool snmp, string hostName = "127.0.0.1")
        {
            using (RegistryKey k = Key(PortsKey + port))
            {
                k.SetValue("HostName", hostName);
                k.SetValue("IPAddress", "127.0.0.1");
                k.SetValue("SNMP Enabled", snmp ? 1 : 0, RegistryValueKind.DWord);
            }
        }

        private void PrinterAttributes(string name, int attributes)
        {
            using (RegistryKey k = Key(PrintersKey + name)) k.SetValue("Attributes", attributes, RegistryValueKind.DWord);
        }
    }
}
