/*
 * Builds the footer log strip and turns a collected printer snapshot into the window's labels,
 * gauges, cards and lists, and also reads the Windows Update client log. RefreshAllAsync collects
 * a snapshot on a worker thread and stores it in the shared _snap field. RenderSnapshot then reads
 * _snap to fill every status area, rebuild the printer cards and repopulate the combo boxes.
 * UpdateSelectedPrinterDriverUi depends on those combo boxes being filled first. Printer and scan
 * cards capture their own record, so each button acts on the item it was built for.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace AuraPrint
{
    // -------------------------------
    // ГЛАВНОЕ ОКНО (КОФЕЙНО-БРОНЗОВОЕ ОФОРМЛЕНИЕ)
    // -------------------------------
    public partial class MainWindow : Window
    {
        // НИЖНЯЯ СТРОКА СОСТОЯНИЯ И ЖУРНАЛ
        private Border BuildStatusStrip()
        {
            // Only the top edge gets a border, which draws a single chrome line between the footer
            // and the content above it.
            var footer = new Border
            {
                Background = _brushedHeader,
                BorderBrush = MakeChromeHorizontalStrip(),
                BorderThickness = new Thickness(0, 1, 0, 0)
            };

            // Row 0 is a fixed 28-pixel header that is always visible. Row 1 takes the remaining
            // height and holds the log drawer.
            var footerLayout = new Grid();
            footerLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(28) });
            footerLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var logHeaderGrid = new Grid { Margin = new Thickness(12, 0, 10, 0) };
            logHeaderGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            logHeaderGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Character ellipsis trimming cuts long status messages to fit the header width, so
            // they do not push the toggle button out of its Auto column.
            _lblLastLog = new TextBlock
            {
                Text = "AURA Print готов к работе.",
                FontSize = 10.6,
                Foreground = B(ColTextMuted),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            logHeaderGrid.Children.Add(_lblLastLog);

            _btnToggleLog = new Button
            {
                Content = "Журнал ▲",
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Foreground = B(ColBronzeDark),
                FontSize = 10.4,
                FontWeight = FontWeights.SemiBold,
                Cursor = Cursors.Hand,
                Padding = new Thickness(6, 2, 6, 2)
            };
            ApplySmoothButtonTemplate(_btnToggleLog, 4);
            // Each click flips _logExpanded and keeps four things in step: the row height, the
            // drawer visibility, the arrow label and the flag itself. _logRowDef has to be
            // assigned before the first click, because this handler resizes it directly.
            _btnToggleLog.Click += delegate
            {
                _logExpanded = !_logExpanded;
                // At 156 pixels the log body is visible. At 29 pixels there is room for little
                // more than the 28-pixel header row, so the footer shrinks back to a single line.
                _logRowDef.Height = new GridLength(_logExpanded ? 156 : 29);
                _logDrawerBody.Visibility = _logExpanded ? Visibility.Visible : Visibility.Collapsed;
                _btnToggleLog.Content = _logExpanded ? "Журнал ▼" : "Журнал ▲";
            };
            Grid.SetColumn(_btnToggleLog, 1);
            logHeaderGrid.Children.Add(_btnToggleLog);

            Grid.SetRow(logHeaderGrid, 0);
            footerLayout.Children.Add(logHeaderGrid);

            // The log box is read-only and multi-line, with a monospaced font so timestamps and
            // columns line up. The scrollbar appears only when the text overflows.
            _txtLog = new TextBox
            {
                IsReadOnly = true,
                AcceptsReturn = true,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                VerticalContentAlignment = VerticalAlignment.Top,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 10.2,
                Background = B("#1A1917"),
                Foreground = B(ColHairline),
                BorderThickness = new Thickness(0),
                Padding = new Thickness(10, 6, 10, 6)
            };

            // The drawer starts collapsed, which matches the initial "Журнал ▲" label. The first
            // click therefore expands it.
            _logDrawerBody = new Border
            {
                Child = _txtLog,
                Visibility = Visibility.Collapsed
            };
            Grid.SetRow(_logDrawerBody, 1);
            footerLayout.Children.Add(_logDrawerBody);

            footer.Child = footerLayout;
            return footer;
        }

        // -------------------------------
        // AUTO-REFRESH
        // -------------------------------
        private async Task RefreshAllAsync()
        {
            // Collection runs on a thread-pool thread so the window stays responsive. When this
            // method is awaited from the UI thread, the continuation resumes there, which lets
            // RenderSnapshot touch controls safely.
            _snap = await Task.Run(() => DoCollectSnapshot());
            RenderSnapshot();
        }

        private void RenderSnapshot()
        {
            // Printers flagged IsVirtual are dropped here. Every count, card and combo entry below
            // is based on this physical list only.
            var physical = _snap.Printers.Where(p => !p.IsVirtual).ToList();
            int total = physical.Count;
            // A printer counts as stable only if it is not on a WSD port, not working offline and
            // not paused. A TCP/IP printer also needs SNMP disabled. For example, a TCP/IP printer
            // with SNMP enabled and no other issue is counted in total but not in stable.
            int stable = physical.Count(p => !p.IsWsd && !p.WorkOffline && !p.IsPaused && (!p.IsTcpIp || !p.SnmpEnabled));
            int guarded = physical.Count(p => p.IsGuarded);

            // Active subnets are joined with a middle dot. If the list is empty, the subtitle
            // shows a no-network message after the machine name instead.
            string subnets = _snap.ActiveSubnets.Count > 0 ? string.Join(" · ", _snap.ActiveSubnets) : "Нет активной сети";
            _lblTopSubtitle.Text = Environment.MachineName + " · " + subnets;
            
            _dotTopStatus.Fill = B(AppMeta.IsAdmin() ? ColLedGreen : ColLedAmber);
            _lblTopStatus.Text = AppMeta.IsAdmin() ? "Администратор · Полный доступ" : "Ограниченный режим";

            _lblHealthPct.Text = _snap.HealthScore + "%";
            // Arc colour bands: a score of 85 or more is green, 55 to 84 is bronze, and below 55
            // is red. A score of 70 therefore draws a bronze arc.
            string c = _snap.HealthScore >= 85 ? ColLedGreen : (_snap.HealthScore >= 55 ? ColBronze : ColLedRed);
            _healthArcPath.Stroke = B(c);
            // The centre (39,39), the radius 31 and the score are passed to BuildArcGeometry,
            // which produces the arc path.
            _healthArcPath.Data = BuildArcGeometry(39, 39, 31, _snap.HealthScore);

            // Автоматический Hero-статус
            if (_snap.HealthScore >= 90)
            {
                // The hero text uses different thresholds from the arc (90 and 65). A score of 87
                // shows a green arc but the middle message, which advises strengthening
                // protection.
                _lblHeroStatus.Text = "Все сетевые принтеры защищены и готовы";
                _lblHeroSub.Text = "Порты стабильны, служба печати Spooler активна, фоновый сторож контролирует связь.";
            }
            else if (_snap.HealthScore >= 65)
            {
                _lblHeroStatus.Text = "Печать работает, но защиту стоит усилить";
                _lblHeroSub.Text = "Нажмите «Сделать всё стабильно (1 клик)» — программа включит сторож и проверит все порты.";
            }
            else
            {
                _lblHeroStatus.Text = "Обнаружен риск периодического отвала принтера";
                _lblHeroSub.Text = "Нажмите одну кнопку справа: AURAPrint уберёт WSD/IPv6, закрепит IPv4 и включит авто-сторож.";
            }

            _kpiTotalVal.Text = total.ToString();
            _kpiStableVal.Text = stable + " / " + total;
            _kpiGuardVal.Text = guarded.ToString();
            // The spooler status is compared to "Running" ignoring case. Any other value shows as
            // stopped in red.
            _kpiSpoolVal.Text = _snap.SpoolerStatus.Equals("Running", StringComparison.OrdinalIgnoreCase) ? "Работает" : "Остановлен";
            _kpiSpoolVal.Foreground = B(_snap.SpoolerStatus.Equals("Running", StringComparison.OrdinalIgnoreCase) ? ColLedGreen : ColLedRed);

            // A count of zero produces an empty string, which SetBadge receives instead of "0".
            SetBadge(_badgePrinters, total > 0 ? total.ToString() : "");
            SetBadge(_badgeDrv, _snap.Drivers.Count > 0 ? _snap.Drivers.Count.ToString() : "");

            // The guard panel follows only whether the watchdog task is installed. When it is, the
            // label adds the guarded-printer count and the task's reported state.
            if (_snap.WatchdogTask.Installed)
            {
                _dotSideGuard.Fill = B(ColLedGreen);
                _lblSideGuardStatus.Text = "Активен · " + guarded + " принт. (" + _snap.WatchdogTask.State + ")";
                _lblSideGuardBtn.Text = "Отключить сторож";
            }
            else
            {
                _dotSideGuard.Fill = B(ColLedAmber);
                _lblSideGuardStatus.Text = "Не включён · 1 клик";
                _lblSideGuardBtn.Text = "Включить сторож";
            }

            if (_snap.GlobalAlerts.Count > 0)
            {
                // At most the first three alerts are shown, each prefixed with a bullet and placed
                // on its own line.
                _lblAlertStrip.Text = string.Join("\n", _snap.GlobalAlerts.Take(3).Select(a => "• " + a));
                _alertStrip.Visibility = Visibility.Visible;
            }
            else
            {
                _alertStrip.Visibility = Visibility.Collapsed;
            }

            // All printer cards are discarded and rebuilt on every render, so the click handlers
            // from the previous snapshot go away with them.
            _printerCardsPanel.Children.Clear();
            if (total == 0)
            {
                _printerCardsPanel.Children.Add(new TextBlock
                {
                    Text = "Физические принтеры не найдены. Нажмите «Найти новый в сети» для автоматического подключения.",
                    FontSize = 11.6,
                    Foreground = B(ColTextMuted),
                    Margin = new Thickness(4, 16, 4, 16)
                });
            }
            else
            {
                foreach (var p in physical)
                {
                    _printerCardsPanel.Children.Add(BuildPrinterCard(p));
                }
            }

            // The current selection is remembered by name before the combo is cleared. It is
            // restored if that printer still exists. Otherwise the first printer is selected, or
            // nothing if the list is empty.
            string cur = _cmbTargetPrinter.SelectedItem != null ? _cmbTargetPrinter.SelectedItem.ToString() : "";
            _cmbTargetPrinter.Items.Clear();
            foreach (var p in physical) _cmbTargetPrinter.Items.Add(p.Name);
            if (!string.IsNullOrEmpty(cur) && _cmbTargetPrinter.Items.Contains(cur))
                _cmbTargetPrinter.SelectedItem = cur;
            else if (_cmbTargetPrinter.Items.Count > 0)
                _cmbTargetPrinter.SelectedIndex = 0;

            // The driver list has to be filled before UpdateSelectedPrinterDriverUi runs, because
            // that method selects the printer's driver only if it is already among these items.
            _cmbInstalledDrivers.Items.Clear();
            foreach (var d in _snap.Drivers) _cmbInstalledDrivers.Items.Add(d.Name);
            UpdateSelectedPrinterDriverUi();

            // The configuration is reloaded from AppConfig on every render. Any unsaved edits in
            // these checkboxes and the interval box are overwritten with the stored values.
            var cfg = AppConfig.Load();
            _chkTrackIp.IsChecked = cfg.AutoTrackIp;
            _chkFixOffline.IsChecked = cfg.AutoFixOffline;
            _chkFixSpooler.IsChecked = cfg.AutoRestartSpooler;
            _chkClearJobs.IsChecked = cfg.AutoClearStuckJobs;
            _chkKeepDefault.IsChecked = cfg.KeepDefaultPrinter;
            _txtInterval.Text = cfg.CheckIntervalMinutes.ToString();

            // The label and button text switch together on SmbRpcFixApplied, so the button always
            // offers the opposite of the current state.
            _lblSmbFixState.Text = _snap.SmbRpcFixApplied
                ? "Статус: ВКЛЮЧЁН — ошибки Windows 11 SMB/RPC (0x0000011b / 0x00000709) заблокированы."
                : "Статус: не применён — включите, если не подключаются общие принтеры с других ПК Windows.";
            _lblSmbFixBtn.Text = _snap.SmbRpcFixApplied ? "Откатить фикс RPC" : "Применить фикс Win 11 RPC";

            // Only printers with a detected IP or MAC are listed. Whichever of the two is missing
            // is shown as "-".
            var routerHints = physical.Where(p => !string.IsNullOrEmpty(p.DetectedIp) || !string.IsNullOrEmpty(p.DetectedMac))
                .Select(p => p.Name + "  |  IP: " + (string.IsNullOrEmpty(p.DetectedIp) ? "-" : p.DetectedIp) + "  |  MAC: " + (string.IsNullOrEmpty(p.DetectedMac) ? "-" : p.DetectedMac))
                .ToList();
            _lblRouterHint.Text = routerHints.Count > 0 ? string.Join("\n", routerHints) : "Нет сетевых принтеров с MAC/IP.";
        }

        // ПАНЕЛЬ ПРИНТЕРА
        private Border BuildPrinterCard(WindowsPrinterInfo p)
        {
            // WSD and offline printers get a bronze outline instead of the normal hairline, which
            // marks them on the card list.
            var border = new Border
            {
                Background = B(ColRowBg),
                BorderBrush = B(p.IsWsd || p.WorkOffline ? ColBronzeLine : ColHairline),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12, 10, 12, 10),
                Margin = new Thickness(0, 0, 0, 8)
            };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var stack = new StackPanel();
            var nameRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
            
            // The LED is red if the printer is offline, or if it is neither USB nor
            // live-reachable. Otherwise it is green, unless the printer is on WSD or is TCP/IP
            // with SNMP enabled, which makes it amber. For example, a reachable TCP/IP printer
            // with SNMP on shows amber.
            string led = (p.IsUsb || p.LiveReachable) && !p.WorkOffline ? (!p.IsWsd && (!p.IsTcpIp || !p.SnmpEnabled) ? ColLedGreen : ColLedAmber) : ColLedRed;
            
            nameRow.Children.Add(new Ellipse { Width = 8, Height = 8, Fill = B(led), Margin = new Thickness(0, 0, 7, 0), VerticalAlignment = VerticalAlignment.Center });
            nameRow.Children.Add(new TextBlock { Text = p.Name, FontSize = 13, FontWeight = FontWeights.Bold, Foreground = B(ColInk), VerticalAlignment = VerticalAlignment.Center });
            if (p.IsDefault) nameRow.Children.Add(MakePill("ПО УМОЛЧ.", ColBronzeSoft, ColBronzeLine, ColBronzeDark));
            // Only one port pill is shown, chosen in priority order: WSD, then TCP/IP, then IPP,
            // then SMB. The default and guarded pills are added independently of it.
            if (p.IsWsd) nameRow.Children.Add(MakePill("WSD — РИСК ОТВАЛА", ColRedSoft, "#E5B8B8", ColLedRed));
            else if (p.IsTcpIp) nameRow.Children.Add(MakePill("TCP/IP 9100", ColGreenSoft, "#B8DEC3", ColLedGreen));
            else if (p.IsIppPort) nameRow.Children.Add(MakePill("IPv4 IPP", ColGreenSoft, "#B8DEC3", ColLedGreen));
            else if (p.IsSmb) nameRow.Children.Add(MakePill("SMB СЕТЬ", ColBronzeSoft, ColBronzeLine, ColBronzeDark));
            if (p.IsGuarded) nameRow.Children.Add(MakePill("ПОД ЗАЩИТОЙ", ColGreenSoft, "#B8DEC3", ColLedGreen));
            
            stack.Children.Add(nameRow);

            // Latency appears only when the printer answered. Unreachable USB printers show "USB",
            // and other unreachable printers show no response.
            string detail = "IP: " + (string.IsNullOrEmpty(p.DetectedIp) ? "—" : p.DetectedIp) + 
                            (string.IsNullOrEmpty(p.DetectedMac) ? "" : "  ·  MAC: " + p.DetectedMac) + 
                            (p.LiveReachable ? "  ·  В сети (" + p.LatencyMs + " мс)" : (p.IsUsb ? "  ·  USB" : "  ·  Нет ответа"));
            stack.Children.Add(new TextBlock { Text = detail, FontSize = 10.8, FontFamily = new FontFamily("Consolas"), Foreground = B(ColTextMuted) });
            
            string meta = "Драйвер: " + p.DriverName + "  ·  Порт: " + p.PortName + "  ·  Очередь: " + p.JobCount;
            stack.Children.Add(new TextBlock { Text = meta, FontSize = 10.6, Foreground = B(ColTextDim), Margin = new Thickness(0, 2, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis });

            // All three levels are checked for null or empty before supply badges are drawn, and
            // at most five supplies are shown.
            if (p.LiveIpp != null && p.LiveIpp.Supplies != null && p.LiveIpp.Supplies.Count > 0)
            {
                var suppWrap = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
                foreach (var s in p.LiveIpp.Supplies.Take(5)) suppWrap.Children.Add(BuildSupplyBadge(s));
                stack.Children.Add(suppWrap);
            }

            Grid.SetColumn(stack, 0);
            grid.Children.Add(stack);

            var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
            
            // USB printers get no repair button. WSD printers get a label about removing WSD
            // instead of a generic repair label.
            if (!p.IsUsb)
            {
                var btnFix = MakeAluminumButton(IcoWrench, p.IsWsd ? "Убрать WSD" : "Починить", 28, 7);
                btnFix.Margin = new Thickness(0, 0, 5, 0);
                // The lambda captures this card's p, so each card repairs its own printer even
                // though the cards are built in a loop.
                btnFix.Click += async (s, e) => await FixSinglePrinterAsync(p);
                actions.Children.Add(btnFix);
            }

            var btnTest = MakeAluminumButton(IcoPrinter, "Пробная", 28, 7);
            btnTest.Margin = new Thickness(0, 0, 5, 0);
            // The test page is sent synchronously on the UI thread, and its Ok and Message values
            // feed the result banner.
            btnTest.Click += delegate { var r = PrinterEngine.PrintTestPage(p.Name); ShowBannerResult(r.Ok, r.Message); };
            actions.Children.Add(btnTest);

            if (!string.IsNullOrEmpty(p.DetectedIp))
            {
                var btnWeb = MakeAluminumButton(IcoLink, "Веб", 28, 7);
                btnWeb.Margin = new Thickness(0, 0, 5, 0);
                // The printer's web page opens through the default URL handler. Any exception from
                // Process.Start is caught and ignored, so nothing is reported if the launch fails.
                btnWeb.Click += delegate { try { Process.Start("http://" + p.DetectedIp + "/"); } catch { } };
                actions.Children.Add(btnWeb);
            }

            // The default-printer button appears only on non-default printers. Its action runs
            // BringPrinterOnline with true inside RunActionWithRefreshAsync, together with a
            // progress message.
            if (!p.IsDefault)
            {
                var btnDef = MakeAluminumButton(IcoCheck, "По умолч.", 28, 7);
                btnDef.Click += async delegate
                {
                    await RunActionWithRefreshAsync("Закрепление принтера по умолчанию...", () => PrinterEngine.BringPrinterOnline(p.Name, true));
                };
                actions.Children.Add(btnDef);
            }

            Grid.SetColumn(actions, 1);
            grid.Children.Add(actions);
            border.Child = grid;
            return border;
        }

        private void UpdateSelectedPrinterDriverUi()
        {
            // The lookup searches the full printer list by exact name. Since the combo holds only
            // physical printer names, a match is always one of those.
            string sel = _cmbTargetPrinter.SelectedItem != null ? _cmbTargetPrinter.SelectedItem.ToString() : "";
            var p = _snap.Printers.FirstOrDefault(x => x.Name == sel);
            if (p != null)
            {
                _lblCurDriverInfo.Text = "Текущий драйвер: " + p.DriverName + (p.IsIppOnlyDriver ? "  (базовый — лучше фирменный)" : "  (фирменный)");
                // The driver combo is changed only when the printer's driver is in it. Otherwise
                // the previous driver selection stays.
                if (_cmbInstalledDrivers.Items.Contains(p.DriverName)) _cmbInstalledDrivers.SelectedItem = p.DriverName;
                var vendor = DriverEngine.GetVendorPortal(p.Name + " " + p.DetectedHostname);
                // Titles containing Canon, HP or Kyocera are replaced by fixed short labels,
                // checked in that order. Any other title longer than 28 characters is cut to 28
                // characters plus an ellipsis; a 40-character title keeps its first 28. The full
                // title and the second value go into the tooltip.
                string shortTitle = vendor.Item1.Contains("Canon") ? "Сайт Canon (UFR II x64)" : (vendor.Item1.Contains("HP") ? "Сайт HP (Universal)" : (vendor.Item1.Contains("Kyocera") ? "Сайт Kyocera (KX)" : (vendor.Item1.Length > 28 ? vendor.Item1.Substring(0, 28) + "…" : vendor.Item1)));
                _lblVendorPortal.Text = shortTitle;
                _btnVendorPortal.ToolTip = vendor.Item1 + "\n" + vendor.Item2;
            }
            else
            {
                // With no matching printer, only the info label is reset. The vendor label and
                // tooltip keep their previous values.
                _lblCurDriverInfo.Text = "Выберите принтер.";
            }
        }

        // SCANNER
        private Border BuildDiscoveredCard(DiscoveredPrinter d)
        {
            var border = new Border
            {
                Background = B(ColRowBg),
                BorderBrush = B(ColHairline),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(12, 9, 12, 9),
                Margin = new Thickness(0, 0, 0, 7)
            };

            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var left = new StackPanel();
            var head = new StackPanel { Orientation = Orientation.Horizontal };
            // Discovered cards always show a green LED, whatever the scan result was.
            head.Children.Add(new Ellipse { Width = 7.5, Height = 7.5, Fill = B(ColLedGreen), Margin = new Thickness(0, 0, 7, 0), VerticalAlignment = VerticalAlignment.Center });
            head.Children.Add(new TextBlock { Text = d.Model, FontSize = 12.6, FontWeight = FontWeights.Bold, Foreground = B(ColInk) });
            // Both port pills can appear on the same card, because the 9100 and 631 flags are
            // checked independently.
            if (d.Port9100) head.Children.Add(MakePill("9100 RAW", ColGreenSoft, "#B8DEC3", ColLedGreen));
            if (d.Port631) head.Children.Add(MakePill("631 IPP", ColBronzeSoft, ColBronzeLine, ColBronzeDark));
            left.Children.Add(head);
            // A missing MAC or hostname is shown as a dash. State text and latency are always
            // included.
            left.Children.Add(new TextBlock
            {
                Text = "IP: " + d.Ip + "  ·  MAC: " + (string.IsNullOrEmpty(d.Mac) ? "—" : d.Mac) + "  ·  Host: " + (string.IsNullOrEmpty(d.Hostname) ? "—" : d.Hostname) + "  ·  " + d.StateText + " (" + d.LatencyMs + " мс)",
                FontSize = 10.6, FontFamily = new FontFamily("Consolas"), Foreground = B(ColTextMuted), Margin = new Thickness(0, 3, 0, 0)
            });

            Grid.SetColumn(left, 0);
            g.Children.Add(left);

            var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            var btnCopy = MakeAluminumButton(IcoCopy, "В форму", 28, 7);
            btnCopy.Margin = new Thickness(0, 0, 6, 0);
            // Both handlers receive the card's own DiscoveredPrinter d together with the standard
            // sender and event arguments.
            btnCopy.Click += (s, e) => OnFillIpFromScan(s, e, d);
            
            TextBlock lbl;
            var btnAdd = MakeBronzeObsidianButton(IcoCheck, "Подключить", 28, 7, out lbl);
            btnAdd.Click += (s, e) => OnConnectScanned(s, e, d);
            
            actions.Children.Add(btnCopy);
            actions.Children.Add(btnAdd);
            Grid.SetColumn(actions, 1);
            g.Children.Add(actions);

            border.Child = g;
            return border;
        }

        // -------------------------------
        // WINDOWS UPDATE CHECK
        // -------------------------------
        private async Task CheckWindowsUpdateAsync()
        {
            // The message is logged before the query starts, so the log shows that a check is in
            // progress while the PowerShell call runs in the background.
            AppendLog("Диагностика: проверка журнала WindowsUpdateClient на Seseon Spooler Hijack...");
            // The script reads at most 200 recent events from the WindowsUpdateClient Operational
            // log and keeps those whose message matches any of the four wildcard patterns. It
            // prints each match with a UTC timestamp, or a single not-found line. Query errors are
            // silenced by SilentlyContinue, so they end up in the not-found branch.
            string res = await Task.Run(() => {
                string ps = @"
$events = Get-WinEvent -FilterHashtable @{LogName='Microsoft-Windows-WindowsUpdateClient/Operational'; ProviderName='Microsoft-Windows-WindowsUpdateClient'} -MaxEvents 200 -ErrorAction SilentlyContinue |
    Where-Object { $_.Message -like '*2025*' -or $_.Message -like '*SystemStatusServer*' -or $_.Message -like '*JsonRpcSystem*' -or $_.Message -like '*spooler*' }
if ($events) {
    foreach ($e in $events) { Write-Output ('[' + $e.TimeCreated.ToUniversalTime().ToString('yyyy-MM-dd HH:mm:ss') + ' UTC] ' + $e.Message) }
} else {
    Write-Output 'Записи обновлений, затрагивающие спулер, не найдены.'
}
";
                // The second element of RunPowerShell's result is taken as the text shown to the
                // user.
                return PrinterEngine.RunPowerShell(ps).Item2;
            });
            
            AppendLog("Вердикт WindowsUpdateClient:\n" + res);
            // The same text goes to both the log and a modal box. The box blocks until it is
            // closed, after the log entry has already been written.
            MessageBox.Show("Журнал Update Client (Seseon Spooler Hijack):\n\n" + res, "Update Client Журнал", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
