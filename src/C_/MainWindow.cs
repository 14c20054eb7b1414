using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.ServiceProcess;
using System.IO.Compression;
using System.Security.Principal;
using System.Windows.Threading;
using MenuItem = System.Windows.Controls.MenuItem;
using Grid = System.Windows.Controls.Grid;

namespace AuraPrint
{
    public partial class MainWindow : Window
    {
        private async void OnSaveTargetPrinterProfileClick(object sender, RoutedEventArgs e)
        {
            string prn = (_cmbTargetPrinter.SelectedItem ?? "").ToString();
            string drv = (_cmbInstalledDrivers.SelectedItem ?? "").ToString();

            if (string.IsNullOrEmpty(prn) || string.IsNullOrEmpty(drv)) return;

            await RunActionWithRefreshAsync($"Смена драйвера на {drv}...", () =>
            {
                return PrinterEngine.ChangePrinterTargetDriver(prn, drv);
            });
        }

        private async void OnCatalogSearchClick(object sender, RoutedEventArgs e)
        {
            await SearchCatalogAsync();
        }

        private async void OnImportProfileClick(object sender, RoutedEventArgs e)
        {
            await ImportProfileDialogAsync();
        }

        private async void OnFixRpcClick(object sender, RoutedEventArgs e)
        {
            bool target = !_snap.SmbRpcFixApplied;
            await RunActionWithRefreshAsync("Настройка параметров RPC Windows 11...", () =>
            {
                return PrinterEngine.ApplyWindows11SmbRpcFix(target);
            });
        }

        private async void OnRestartSpoolerClick(object sender, RoutedEventArgs e)
        {
            await RunActionWithRefreshAsync("Турбо-сброс службы печати Spooler...", () =>
            {
                return PrinterEngine.RestartSpooler(true, true);
            });
        }

        private async void OnWatchdogRunOnceClick(object sender, RoutedEventArgs e)
        {
            await RunActionWithRefreshAsync("Выполнение проверки всех защищаемых принтеров...", () =>
            {
                return PrinterEngine.RunWatchdogOnce();
            });
        }

        private async void OnSaveWatchdogSettingsClick(object sender, RoutedEventArgs e)
        {
            await SaveWatchdogSettingsAsync();
        }

        private async void OnRefreshDiagnosticsClick(object sender, RoutedEventArgs e)
        {
            await LoadDiagnosticsTextAsync();
        }

        private async Task RefreshSnapshotAsync()
        {
            SetBusy(true, "Анализ принтеров, сети и службы печати...");
            try
            {
                _snap = await Task.Run(() => PrinterEngine.CollectSnapshot());
                RenderSnapshot();
                AppendLog($"Обновлено. Индекс стабильности: {_snap.HealthScore}%");
            }
            catch (Exception ex)
            {
                AppendLog($"Ошибка обновления: {ex.Message}");
            }
            finally
            {
                SetBusy(false);
            }
        }

        private async Task QuickConnectAsync()
        {
            if (_isBusyNow) return;
            SetBusy(true, "Запуск автопилота AURAPrint...");
            try
            {
                ActionResult res = await Task.Run(() => PrinterEngine.AutoConnectAll());
                _snap = await Task.Run(() => PrinterEngine.CollectSnapshot());
                RenderSnapshot();
                ShowBannerResult(res.Ok, res.Message);
                foreach (var d in res.Details) AppendLog($"  • {d}");
            }
            finally { SetBusy(false, null, true); }
        }

        private void BuildPrinterCard(WindowsPrinterInfo p)
        {
            Card card = new Card { Margin = new Thickness(0, 0, 0, 16) };
            card.BorderBrush = (p.PingOk == true || p.IsDefault) ? (Brush)FindResource("ThemeBrightCyan") : (Brush)FindResource("ThemeWarningOrange");

            StackPanel sp = new StackPanel();

            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            StackPanel infoPanel = new StackPanel();
            infoPanel.Children.Add(new TextBlock { Text = p.Name, Style = (Style)FindResource("SubheadingTextStyle"), FontSize = 16 });

            string displayTag = p.IsSmb ? "[Сетевая расшар-ка SMB]" : "[Сетевой TCP/IP порт]";
            infoPanel.Children.Add(new TextBlock { Text = $"{displayTag} | Драйвер: {p.DriverName}", Style = (Style)FindResource("CaptionTextStyle"), Margin = new Thickness(0, 4, 0, 0) });
            Grid.SetColumn(infoPanel, 0);
            grid.Children.Add(infoPanel);

            StackPanel btnPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };

            Button btnFix = new Button { Content = "Починить связь", Tag = p, Padding = new Thickness(12, 6, 12, 6), Cursor = Cursors.Hand, Margin = new Thickness(0, 0, 12, 0) };
            btnFix.Click += async (s, e) =>
            {
                await FixSinglePrinterAsync(p);
            };

            Button btnTest = new Button { Content = "🖨 Тест", Tag = p, Padding = new Thickness(12, 6, 12, 6), Cursor = Cursors.Hand, Margin = new Thickness(0, 0, 8, 0) };
            btnTest.Click += (s, e) => {
                ActionResult res = PrinterEngine.PrintTestPage(p.Name);
                ShowBannerResult(res.Ok, res.Message);
            };

            Button btnWeb = new Button { Content = "◈ Веб", Tag = p, Padding = new Thickness(12, 6, 12, 6), Cursor = Cursors.Hand };
            btnWeb.Click += (s, e) => {
                var probe = PrinterEngine.TcpProbe(p.DetectedIp, 8000, 500);
                OpenUrl(probe.Item1 ? "http://" + p.DetectedIp + ":8000/rps/" : "http://" + p.DetectedIp + "/");
            };

            Button btnDefault = new Button { Content = "Закрепить по умолчанию", Tag = p, Padding = new Thickness(12, 6, 12, 6), Cursor = Cursors.Hand, Margin = new Thickness(12, 0, 0, 0) };
            btnDefault.Click += async (s, e) => {
                await RunActionWithRefreshAsync("Закрепление принтера по умолчанию...", () => PrinterEngine.BringPrinterOnline(p.Name, true));
            };

            foreach (Button btn in new[] { btnFix, btnTest, btnWeb, btnDefault })
            { btn.Background = (Brush)FindResource("ThemeGlassPanel"); btn.Foreground = Brushes.White; }

            btnPanel.Children.Add(btnFix);
            btnPanel.Children.Add(btnTest);
            btnPanel.Children.Add(btnWeb);
            btnPanel.Children.Add(btnDefault);
            Grid.SetColumn(btnPanel, 1);
            grid.Children.Add(btnPanel);

            sp.Children.Add(grid);
            card.Content = sp;
            _printersCardsPanel.Children.Add(card);
        }

        private async void OnCheckUpdateClick(object sender, RoutedEventArgs e)
        {
            await CheckWindowsUpdateAsync();
        }

        private async Task FixSinglePrinterAsync(WindowsPrinterInfo p)
        {
            await RunActionWithRefreshAsync("Починка...", () =>
            {
                if (!p.IsSmb && !string.IsNullOrEmpty(p.DetectedIp))
                    return PrinterEngine.ConnectOrStabilizeIpPrinter(p.Name, p.DetectedIp, p.DetectedMac, p.DetectedHostname, p.DriverName, "auto", 9100, "/ipp/print", p.IsDefault);
                else
                    return PrinterEngine.BringPrinterOnline(p.Name, p.IsDefault);
            });
        }
    }
}
