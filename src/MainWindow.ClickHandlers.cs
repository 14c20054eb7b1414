/*
 * Connects the main window's buttons to printer, driver and print-spooler operations. Five
 * handlers read the current selections or snapshot and pass a background operation, with a status
 * message, to RunActionWithRefreshAsync. The rest forward to search, import, update,
 * watchdog-settings or diagnostics helpers. RefreshSnapshotAsync and QuickConnectAsync collect a
 * fresh snapshot on a worker thread, store it in the shared _snap field and then render it.
 * SetBusy wraps their work in try/finally, so the busy state is cleared even when a step throws.
 */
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
        private async void OnApplyDriverClick(object sender, RoutedEventArgs e)
        {
            // A null selection becomes an empty string through ?? "", so the guard below silently
            // ignores the click when either combo box has nothing selected.
            string prn = (_cmbTargetPrinter.SelectedItem ?? "").ToString();
            string drv = (_cmbInstalledDrivers.SelectedItem ?? "").ToString();

            if (string.IsNullOrEmpty(prn) || string.IsNullOrEmpty(drv)) return;

            await RunActionWithRefreshAsync($"Смена драйвера на {drv}...", () =>
            {
                return DriverEngine.SwitchPrinterDriver(prn, drv, true);
            });
        }

        private async void OnCatalogSearchClick(object sender, RoutedEventArgs e)
        {
            await RunOnlineSearch();
        }

        private async void OnImportProfileClick(object sender, RoutedEventArgs e)
        {
            await ImportProfileDialogAsync();
        }

        private async void OnFixRpcClick(object sender, RoutedEventArgs e)
        {
            // The RPC fix acts as a toggle: it requests the opposite of the state recorded in the
            // last snapshot, so its effect depends on _snap being current.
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

        private void OnSaveWatchdogSettingsClick(object sender, RoutedEventArgs e)
        {
            OnSaveWatchdog(sender, e);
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
                // Collection runs through Task.Run, and RenderSnapshot is called only after the
                // await, once _snap holds the new data.
                _snap = await Task.Run(() => PrinterEngine.CollectSnapshot());
                RenderSnapshot();
                AppendLog($"Обновлено. Индекс стабильности: {_snap.HealthScore}%");
            }
            catch (Exception ex)
            {
                // Failures are only logged, so the previous _snap and its rendering stay in place.
                AppendLog($"Ошибка обновления: {ex.Message}");
            }
            finally
            {
                SetBusy(false);
            }
        }

        private async Task QuickConnectAsync()
        {
            // Returns at once while another operation is marked busy, so repeated clicks don't
            // start overlapping runs.
            if (_isBusyNow) return;
            SetBusy(true, "Запуск автопилота AURAPrint...");
            try
            {
                // There is no catch here: an exception from DoOneClick or from snapshot collection
                // propagates to the caller after finally has cleared the busy state.
                ActionResult res = await Task.Run(() => DoOneClick());
                _snap = await Task.Run(() => PrinterEngine.CollectSnapshot());
                RenderSnapshot();
                ShowBannerResult(res.Ok, res.Message);
                foreach (var d in res.Details) AppendLog($"  • {d}");
            }
            finally { SetBusy(false, null, true); }
        }

        private async void OnCheckUpdateClick(object sender, RoutedEventArgs e)
        {
            await CheckWindowsUpdateAsync();
        }

        private async Task FixSinglePrinterAsync(WindowsPrinterInfo p)
        {
            await RunActionWithRefreshAsync("Починка...", () =>
            {
                // Non-SMB printers with a detected IP go through the IP connect-or-stabilize path
                // with port 9100 and "/ipp/print"; SMB printers, and printers without a detected
                // IP, are only brought back online.
                if (!p.IsSmb && !string.IsNullOrEmpty(p.DetectedIp))
                    return PrinterEngine.ConnectOrStabilizeIpPrinter(p.Name, p.DetectedIp, p.DetectedMac, p.DetectedHostname, p.DriverName, "auto", 9100, "/ipp/print", p.IsDefault);
                else
                    return PrinterEngine.BringPrinterOnline(p.Name, p.IsDefault);
            });
        }
    }
}
