/*
 * Runs the window's user actions, either directly on the UI thread or through
 * RunActionWithRefreshAsync. That method runs an ActionResult-producing delegate on a worker
 * thread and then re-collects the printer snapshot into _snap. It then re-renders the window,
 * shows a banner and writes the result message and its details to the log. OnSaveWatchdog reads
 * _snap to decide whether the scheduled watchdog task needs re-installing. CaptureScreenshotsAsync
 * fills the network, diagnostics and driver views with live data, saves one PNG per tab and then
 * closes the window.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Controls;
using Microsoft.Win32;

namespace AuraPrint
{
    public partial class MainWindow : Window
    {
        private async void OnImport(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog { Title = "Импорт профиля AURAPrint", Filter = "Профиль AURAPrint|*.json" };
            // ShowDialog returns a nullable bool, so cancelling or closing the dialog returns
            // false or null, and the import is skipped.
            if (dlg.ShowDialog() != true) return;
            await RunActionWithRefreshAsync("Импорт профиля и автоподключение принтеров...", () =>
                PrinterEngine.ImportAndApplyProfile(dlg.FileName));
        }

        private async void OnSaveWatchdog(object sender, RoutedEventArgs e)
        {
            var cfg = AppConfig.Load();
            cfg.AutoTrackIp = _chkTrackIp.IsChecked == true;
            cfg.AutoFixOffline = _chkFixOffline.IsChecked == true;
            cfg.AutoRestartSpooler = _chkFixSpooler.IsChecked == true;
            cfg.AutoClearStuckJobs = _chkClearJobs.IsChecked == true;
            cfg.KeepDefaultPrinter = _chkKeepDefault.IsChecked == true;
            // A non-numeric interval falls back to 2, and the result is clamped to 1..60: "0"
            // becomes 1, "90" becomes 60 and "abc" becomes 2.
            int interval = 2;
            if (!int.TryParse(_txtInterval.Text, out interval)) interval = 2;
            cfg.CheckIntervalMinutes = Math.Max(1, Math.Min(60, interval));
            // A failed save stops here, so the scheduled task is never rescheduled with settings
            // that were not persisted.
            if (!cfg.Save()) { ShowBannerResult(false, "Не удалось сохранить настройки сторожа в " + AppMeta.ConfigPath); return; }

            // The task is only rescheduled if the last snapshot shows it installed; otherwise
            // saving the config is the whole action.
            if (_snap.WatchdogTask.Installed)
            {
                await RunActionWithRefreshAsync("Обновление расписания сторожа...", () =>
                    PrinterEngine.InstallWatchdogTask(cfg.CheckIntervalMinutes));
            }
            else
            {
                ShowBannerResult(true, "Настройки сторожа сохранены.");
            }
        }

        private async void OnBuildDiagnostic(object sender, RoutedEventArgs e)
        {
            SetBusy(true, "Снятие диагностического паспорта...", false);
            try
            {
                // Only this handler builds the report on a worker thread; the finally clears the
                // busy state even if building the report throws.
                string report = await Task.Run(() => PrinterEngine.BuildFullDiagnosticText());
                _txtDiagBox.Text = report;
                ShowBannerResult(true, "Диагностический паспорт сформирован.");
            }
            finally { SetBusy(false, null, true); }
        }

        /// <summary>
        /// Returns at once if another action is marked busy, so a second click is dropped rather
        /// than queued. The snapshot is refreshed after the action even when it reports failure, so
        /// the window always shows the resulting state. An exception from the action or the
        /// snapshot skips rendering and shows an error banner instead.
        /// </summary>
        private async Task RunActionWithRefreshAsync(string title, Func<ActionResult> action)
        {
            if (_isBusyNow) return;
            SetBusy(true, title, false);
            try
            {
                // Awaiting resumes on the UI thread, which is what lets the following lines touch
                // controls.
                var res = await Task.Run(action);
                _snap = await Task.Run(() => PrinterEngine.CollectSnapshot());
                RenderSnapshot();
                ShowBannerResult(res.Ok, res.Message);
                AppendLog(res.Message);
                foreach (var d in res.Details) AppendLog("  • " + d);
            }
            catch (Exception ex)
            {
                ShowBannerResult(false, "Ошибка: " + ex.Message);
                AppendLog("Ошибка: " + ex.Message);
            }
            finally { SetBusy(false, null, true); }
        }

        private async Task CaptureScreenshotsAsync(string dir)
        {
            try
            {
                if (!System.IO.Directory.Exists(dir)) System.IO.Directory.CreateDirectory(dir);

                _discovered = await Task.Run(() => PrinterEngine.ScanLocalNetworkPrinters(null));
                _radarResultsPanel.Children.Clear();
                foreach (var d in _discovered) _radarResultsPanel.Children.Add(BuildDiscoveredCard(d));
                _lblRadarHint.Text = "Найдено сетевых принтеров: " + _discovered.Count + ". Нажмите «Подключить» на нужном устройстве.";
                SetBadge(_badgeNet, _discovered.Count > 0 ? _discovered.Count.ToString() : "");

                string report = await Task.Run(() => PrinterEngine.BuildFullDiagnosticText());
                _txtDiagBox.Text = report;

                string catMsg = "";
                _onlineDrivers = await Task.Run(() =>
                {
                    // catMsg is assigned through the out parameter inside the worker lambda and
                    // read only after the await completes.
                    return DriverEngine.SearchMicrosoftCatalog("Canon - Printer", out catMsg);
                });
                RenderOnlineDrivers(catMsg);

                // Hidden so the activity banner does not appear in any of the captured images.
                _activityBanner.Visibility = Visibility.Collapsed;

                string[] names = { "tab0_cockpit.png", "tab1_network.png", "tab2_drivers.png", "tab3_repair.png" };
                // The names array is indexed by tab number, so the loop bound must match its four
                // entries.
                for (int t = 0; t < 4; t++)
                {
                    SwitchTab(t);
                    UpdateLayout();
                    // UpdateLayout forces measure and arrange, and the short delay gives rendering
                    // time before the window is saved.
                    await Task.Delay(300);
                    SaveWindowPng(System.IO.Path.Combine(dir, names[t]));
                }
            }
            catch { }
            finally { Close(); }
        }
    }
}
