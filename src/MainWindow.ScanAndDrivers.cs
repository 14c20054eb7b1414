/*
 * Connects the window's network scan, watchdog toggle, driver search and driver install actions to
 * PrinterEngine and DriverEngine. Each step either goes through RunActionWithRefreshAsync with a
 * status text and a delegate, or runs between SetBusy(true, ...) and SetBusy(false, ...) with the
 * engine call moved to the thread pool by Task.Run. Scan and search results are stored in the
 * shared fields _discovered and _onlineDrivers before the panels are rebuilt from them.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Forms;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Microsoft.Win32;
using Clipboard = System.Windows.Clipboard;
using Control = System.Windows.Controls.Control;
using Application = System.Windows.Application;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;

namespace AuraPrint {
    public partial class MainWindow : Window {
        private async Task StabilizeDiscoveredPrinter(WindowsPrinterInfo p) {
            await RunActionWithRefreshAsync("Стабилизация принтера «" + p.Name + "»...", () => PrinterEngine.InstallWatchdogTask(AppConfig.Load().CheckIntervalMinutes));
        }

        private async Task ToggleWatchdogAsync() {
            var cfg = AppConfig.Load();
            // The branch follows the cached _snap state, not a fresh query. cfg is loaded up
            // front, but only the install branch reads its interval.
            if (_snap.WatchdogTask.Installed) {
                await RunActionWithRefreshAsync("Отключение фонового сторожа...", () => PrinterEngine.RemoveWatchdogTask());
            } else {
                await RunActionWithRefreshAsync("Регистрация фонового сторожа (SYSTEM)...", () => PrinterEngine.InstallWatchdogTask(cfg.CheckIntervalMinutes));
            }
        }

        private async Task RunGlobalScan() {
            // A second scan request made while a scan is running returns at once instead of
            // starting another scan.
            if (_isBusyNow) return;
            SetBusy(true, "Сканирование локальной подсети (порты 9100 / 631 / IPP / MAC)...", false);
            // The finally block clears the busy state even when the scan throws. The success
            // banner is shown only when the scan completes without an error.
            try {
                // The scan runs off the UI thread. After the await, the code is back on the UI
                // thread, so the panel and badge updates below are made there.
                _discovered = await Task.Run(() => DoScanNetwork());
                _radarResultsPanel.Children.Clear();
                // With 3 printers found, the badge shows "3". With none, it gets an empty string
                // instead of "0".
                SetBadge(_badgeNet, _discovered.Count > 0 ? _discovered.Count.ToString() : "");
                _lblRadarHint.Text = "Найдено сетевых принтеров: " + _discovered.Count + ". Нажмите «Подключить» на нужном устройстве.";
                if (_discovered.Count == 0) {
                    _radarResultsPanel.Children.Add(new TextBlock { Text = "Сетевых принтеров с открытыми портами 9100/631 не найдено. Проверьте подключение к сети или введите IP вручную ниже.", FontSize = 11.4, Foreground = B(ColTextMuted), Margin = new Thickness(4, 12, 4, 12) });
                } else {
                    foreach (DiscoveredPrinter d in _discovered) { _radarResultsPanel.Children.Add(BuildDiscoveredCard(d)); }
                }
                ShowBannerResult(true, "Сканирование сети завершено: найдено устройств — " + _discovered.Count);
            } finally { SetBusy(false, null, true); }
        }

        /// <summary>
        /// Only fills the manual IP form with the model and address, so the user can edit them
        /// before connecting.
        /// </summary>
        private void OnFillIpFromScan(object s, RoutedEventArgs e, DiscoveredPrinter d) { _txtIpName.Text = d.Model; _txtIpAddr.Text = d.Ip; }
        private async void OnConnectScanned(object s, RoutedEventArgs e, DiscoveredPrinter d) {
            // Every scanned device is connected with the same fixed arguments: an empty string,
            // "auto", port 9100, "/ipp/print" and true. Only the model, IP, MAC and hostname come
            // from the scan.
            await RunActionWithRefreshAsync("Подключение " + d.Model + " (" + d.Ip + ")...", () => PrinterEngine.ConnectOrStabilizeIpPrinter(d.Model, d.Ip, d.Mac, d.Hostname, "", "auto", 9100, "/ipp/print", true));
        }

        private async Task RunOnlineSearch() {
            var q = _txtCatSearch.Text.Trim();
            SetBusy(true, "Поиск «" + q + "» в Microsoft Update Catalog...", false);
            try {
                string msg = "";
                // The lambda captures msg, and its out argument sets msg on the worker thread.
                // After the await, msg holds the text the engine returned for both the list and
                // the banner.
                _onlineDrivers = await Task.Run(() => DriverEngine.SearchMicrosoftCatalog(q, out msg));
                RenderOnlineDrivers(msg); ShowBannerResult(true, msg);
            } finally { SetBusy(false, null, true); }
        }

        private async Task RunWuScan() {
            SetBusy(true, "Проверка обновлений драйверов принтеров через Windows Update...", false);
            try {
                string msg = "";
                _onlineDrivers = await Task.Run(() => DriverEngine.CheckWindowsUpdateDrivers(out msg));
                RenderOnlineDrivers(msg);
                ShowBannerResult(true, msg);
            } finally { SetBusy(false, null, true); }
        }

        private async void OnInstallDrv(object s, RoutedEventArgs e, OnlineDriverItem driver) {
            // With no target printer selected, an empty string is passed on as the printer name.
            var prn = _cmbTargetPrinter.SelectedItem != null ? _cmbTargetPrinter.SelectedItem.ToString() : "";
            // Only the exact source string "Windows Update" takes this path. Every other source
            // goes to the catalog installer, which reports progress through AppendLog.
            if (driver.Source == "Windows Update") {
                await RunActionWithRefreshAsync("Установка через Windows Update...", () => DriverEngine.InstallWindowsUpdateDriver(driver.Id));
            } else {
                await RunActionWithRefreshAsync("Скачивание и установка WHQL-драйвера...", () => DriverEngine.InstallCatalogDriver(driver.Id, prn, false, msg => AppendLog(msg)));
            }
        }

        private async Task RunLocalPackageInstall() {
            var dlg = new Microsoft.Win32.OpenFileDialog {
                Title = "Выберите пакет драйвера принтера (.exe, .zip, .cab, .inf)",
                Filter = "Пакеты драйверов|*.exe;*.zip;*.cab;*.inf|Все файлы|*.*"
            };

            // ShowDialog returns bool?, so a cancelled dialog and a null result both skip the
            // install.
            if (dlg.ShowDialog() == true) {
                var prn = _cmbTargetPrinter.SelectedItem != null ? _cmbTargetPrinter.SelectedItem.ToString() : "";
                await RunActionWithRefreshAsync("Установка драйвера из " + System.IO.Path.GetFileName(dlg.FileName) + "...",
                    () => DriverEngine.InstallDriverFromPath(dlg.FileName, prn, true));
            }
        }

        private async Task RunLocalFolderInstall() {
            var dlg = new FolderBrowserDialog {
                Description = "Выберите папку с распакованным драйвером (.inf)"
            };

            // The dialog is disposed only after the awaited install has finished.
            using (dlg) {
                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK) {
                    var prn = _cmbTargetPrinter.SelectedItem != null ? _cmbTargetPrinter.SelectedItem.ToString() : "";
                    await RunActionWithRefreshAsync("Установка драйвера из папки...", () => DriverEngine.InstallDriverFromPath(dlg.SelectedPath, prn, true));
                }
            }
        }

        private async Task RunRestoreProfile() {
            var dlg = new Microsoft.Win32.OpenFileDialog { Title = "Выберите файл профиля AURA (.json)", Filter = "Профили AURA|*.json|Все файлы|*.*" };
            // If the file dialog is cancelled, no profile is imported.
            if (dlg.ShowDialog() == true) { await RunActionWithRefreshAsync("Восстановление профиля конфигурации...", () => PrinterEngine.ImportAndApplyProfile(dlg.FileName)); }
        }
    }
}
