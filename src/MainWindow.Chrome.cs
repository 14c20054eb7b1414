using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace AuraPrint
{
    public partial class MainWindow : Window
    {
        private Border BuildTopTitleBar()
        {
            Border titleBar = new Border
            {
                Background = _brushedHeader,
                BorderBrush = MakeChromeHorizontalStrip(),
                BorderThickness = new Thickness(0, 0, 0, 1.5),
                Padding = new Thickness(14, 0, 10, 0)
            };
            titleBar.MouseLeftButtonDown += (s, e) =>
            {
                if (e.ClickCount == 2) { WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized; return; }
                if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) { try { DragMove(); } catch { } }
            };

            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            StackPanel leftPanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            System.Windows.Media.ImageSource appIconSrc = LoadEmbeddedIcon();
            if (appIconSrc != null)
            {
                leftPanel.Children.Add(new System.Windows.Controls.Image
                {
                    Source = appIconSrc,
                    Width = 25,
                    Height = 25,
                    Margin = new Thickness(0, 0, 8, 0),
                    VerticalAlignment = VerticalAlignment.Center
                });
            }
            leftPanel.Children.Add(new TextBlock { Text = "AURA", FontSize = 14, FontWeight = FontWeights.ExtraBold, Foreground = B(ColInk), VerticalAlignment = VerticalAlignment.Center });
            leftPanel.Children.Add(new TextBlock { Text = " Print", FontSize = 13.5, FontWeight = FontWeights.Medium, Foreground = B(ColTextMuted), VerticalAlignment = VerticalAlignment.Center });
            
            leftPanel.Children.Add(new Border 
            { 
                Background = B(ColBronzeSoft), 
                BorderBrush = B(ColBronzeLine), 
                BorderThickness = new Thickness(1), 
                CornerRadius = new CornerRadius(5), 
                Padding = new Thickness(6, 1, 6, 1), 
                Margin = new Thickness(8, 0, 0, 0), 
                VerticalAlignment = VerticalAlignment.Center, 
                Child = new TextBlock { Text = AppMeta.Badge, FontSize = 9.2, FontFamily = new System.Windows.Media.FontFamily("Consolas"), FontWeight = FontWeights.Bold, Foreground = B(ColBronzeDark) } 
            });
            
            Grid.SetColumn(leftPanel, 0);
            grid.Children.Add(leftPanel);

            _lblTopSubtitle = new TextBlock { Text = Environment.MachineName + " · Сканирование подсистемы печати...", FontSize = 11.2, Foreground = B(ColTextDim), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(16, 0, 16, 0) };
            Grid.SetColumn(_lblTopSubtitle, 1);
            grid.Children.Add(_lblTopSubtitle);

            StackPanel rightPanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            Border statusPill = new Border
            {
                Background = B(ColWhite),
                BorderBrush = B(ColBorder),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(11),
                Padding = new Thickness(9, 3, 10, 3),
                Margin = new Thickness(0, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            StackPanel spStat = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            _dotTopStatus = new System.Windows.Shapes.Ellipse { Width = 6.5, Height = 6.5, Fill = B(ColBronze), Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
            _lblTopStatus = new TextBlock { Text = AppMeta.IsAdmin() ? "Администратор" : "Стандартный режим", FontSize = 10.6, FontWeight = FontWeights.SemiBold, Foreground = B(ColTextMuted), VerticalAlignment = VerticalAlignment.Center };
            spStat.Children.Add(_dotTopStatus);
            spStat.Children.Add(_lblTopStatus);
            statusPill.Child = spStat;
            rightPanel.Children.Add(statusPill);

            Button btnMin = MakeWinBtn("—");
            btnMin.Click += (s, e) => WindowState = WindowState.Minimized;
            Button btnMax = MakeWinBtn("☐");
            btnMax.Click += (s, e) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
            Button btnClose = MakeWinBtn("✕", true);
            btnClose.Click += (s, e) => this.Close();
            
            rightPanel.Children.Add(btnMin);
            rightPanel.Children.Add(btnMax);
            rightPanel.Children.Add(btnClose);
            Grid.SetColumn(rightPanel, 2);
            grid.Children.Add(rightPanel);

            titleBar.Child = grid;
            return titleBar;
        }

        private Border BuildLeftSidebar()
        {
            Border sideBorder = new Border
            {
                Background = _brushedSidebar,
                BorderBrush = B(ColBorder),
                BorderThickness = new Thickness(0, 0, 1, 0),
                Padding = new Thickness(10, 12, 10, 10)
            };

            DockPanel dockPanel = new DockPanel();

            StackPanel bottomPanel = new StackPanel();
            Border networksGuardPlate = new Border
            {
                Background = B(ColWhite),
                BorderBrush = B(ColBorder),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(11),
                Padding = new Thickness(10, 9, 10, 10),
                Margin = new Thickness(0, 0, 0, 8)
            };
            StackPanel gpStack = new StackPanel();
            Grid titleGr = new Grid { Margin = new Thickness(0, 0, 0, 4) };
            titleGr.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            titleGr.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            _dotSideGuard = new System.Windows.Shapes.Ellipse { Width = 7.5, Height = 7.5, Fill = B(ColLedAmber), Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
            titleGr.Children.Add(_dotSideGuard);
            TextBlock txtGTitle = new TextBlock { Text = "Сторож AURA", FontSize = 11.6, FontWeight = FontWeights.Bold, Foreground = B(ColInk), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(txtGTitle, 1);
            titleGr.Children.Add(txtGTitle);
            gpStack.Children.Add(titleGr);
            _lblSideGuardStatus = new TextBlock { Text = "Проверка задачи...", FontSize = 10.2, Foreground = B(ColTextMuted), Margin = new Thickness(0, 0, 0, 8), TextTrimming = TextTrimming.CharacterEllipsis };
            gpStack.Children.Add(_lblSideGuardStatus);
            _btnSideGuard = MakeGraphiteButton(IcoShield, "Включить защиту", 30, 7, out _lblSideGuardBtn);
            _btnSideGuard.FontSize = 11.0;
            _btnSideGuard.HorizontalAlignment = HorizontalAlignment.Stretch;
            _btnSideGuard.Click += async (s, e) =>
            {
                bool taskInstalled = _snap.WatchdogTask.Installed;
                if (taskInstalled)
                {
                    var r = MessageBox.Show("Системная задача AURA уже зарегистрирована в Планировщике.\n\nВыполнить проверку и восстановление зависших очередей печати?", AppMeta.AppTitle, MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (r == MessageBoxResult.Yes) await RunActionWithRefreshAsync("Проверка и восстановление службы печати...", () => PrinterEngine.RestartSpooler(false, true));
                }
                else
                {
                    MessageBox.Show($"Будет автоматически создана задача в Планировщике Windows с именем «{AppMeta.TaskName}».\n\n• Запускается при каждом входе пользователя в Windows.\n• Тихо очищает зависшие очереди, удаляет заблокированные JOB-задания и перезапускает службу спулера.\n• Не имеет гарантии 100-процентного предотвращения зависаний, но значительно снижает их частоту.", "Включение Сторожа", MessageBoxButton.OK, MessageBoxImage.Information);
                    await RunActionWithRefreshAsync("Регистрация фонового сторожа (SYSTEM)...", () => PrinterEngine.InstallWatchdogTask(AppConfig.Load().CheckIntervalMinutes));
                }
            };
            gpStack.Children.Add(_btnSideGuard);
            networksGuardPlate.Child = gpStack;
            bottomPanel.Children.Add(networksGuardPlate);

            Grid stampGrid = new Grid { Margin = new Thickness(2, 0, 2, 0) };
            stampGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            stampGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _lblSideMode = new TextBlock { Text = "Все пользователи", FontSize = 10.0, Foreground = B(ColTextMuted), VerticalAlignment = VerticalAlignment.Center };
            stampGrid.Children.Add(_lblSideMode);
            Button btnLogs = new Button { Content = "Логи", Background = System.Windows.Media.Brushes.Transparent, BorderThickness = new Thickness(0), Foreground = B(ColBronzeDark), FontSize = 10.4, FontWeight = FontWeights.SemiBold, Cursor = System.Windows.Input.Cursors.Hand };
            ApplySmoothButtonTemplate(btnLogs, 4);
            btnLogs.Click += (s, e) => OpenFolder(AppMeta.DataDir);
            Grid.SetColumn(btnLogs, 1);
            stampGrid.Children.Add(btnLogs);
            bottomPanel.Children.Add(stampGrid);

            DockPanel.SetDock(bottomPanel, Dock.Bottom);
            dockPanel.Children.Add(bottomPanel);

            StackPanel navStack = new StackPanel();
            navStack.Children.Add(new TextBlock { Text = "УПРАВЛЕНИЕ ПЕЧАТЬЮ", FontSize = 9.4, FontWeight = FontWeights.Bold, Foreground = B(ColTextDim), Margin = new Thickness(8, 0, 0, 8) });
            navStack.Children.Add(MakeSidebarNavItem(0, IcoPrinter, "Обзор (1 клик)", out _badgePrinters));
            navStack.Children.Add(MakeSidebarNavItem(1, IcoRadar, "Сеть и IP / SMB", out _badgeNet));
            navStack.Children.Add(MakeSidebarNavItem(2, IcoDownload, "Драйверы", out _badgeDrv));
            navStack.Children.Add(MakeSidebarNavItem(3, IcoWrench, "Ремонт и Сторож", out _));
            dockPanel.Children.Add(navStack);

            sideBorder.Child = dockPanel;
            return sideBorder;
        }

        private Button MakeSidebarNavItem(int idx, string icoPath, string label, out TextBlock badgeText)
        {
            Button btn = new Button
            {
                Cursor = System.Windows.Input.Cursors.Hand,
                Height = 41,
                Margin = new Thickness(0, 0, 0, 4),
                Padding = new Thickness(0),
                Background = System.Windows.Media.Brushes.Transparent,
                BorderBrush = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new Thickness(1),
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Stretch
            };

            Grid navContent = new Grid();
            navContent.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4) });
            navContent.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });
            navContent.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            navContent.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            Border activeBar = new Border { Width = 3, Height = 20, CornerRadius = new CornerRadius(1.5), Background = B(ColBronze), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, 0, 0, 0), Visibility = Visibility.Collapsed };
            _navActiveBars.Add(activeBar);
            Grid.SetColumn(activeBar, 0);
            navContent.Children.Add(activeBar);

            Viewbox iconVb = MakeVectorIcon(icoPath, ColTextMuted, 15, new Thickness(6, 0, 0, 0));
            iconVb.HorizontalAlignment = HorizontalAlignment.Center;
            Grid.SetColumn(iconVb, 1);
            navContent.Children.Add(iconVb);

            TextBlock lbl = new TextBlock { Text = label, FontSize = 12.0, FontWeight = FontWeights.SemiBold, Foreground = B(ColInk), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 4, 0) };
            Grid.SetColumn(lbl, 2);
            navContent.Children.Add(lbl);

            Border badgeBg = new Border
            {
                Background = B(ColRowHover),
                BorderBrush = B(ColHairline),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(6, 1, 6, 1),
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Visibility = Visibility.Collapsed
            };
            badgeText = new TextBlock { Text = "", FontSize = 9.8, FontFamily = new System.Windows.Media.FontFamily("Consolas"), FontWeight = FontWeights.Bold, Foreground = B(ColTextMuted) };
            badgeBg.Child = badgeText;
            Grid.SetColumn(badgeBg, 3);
            navContent.Children.Add(badgeBg);

            btn.Content = navContent;
            ApplySmoothButtonTemplate(btn, 9);
            btn.Click += (s, e) => SwitchTab(idx);
            _navItems.Add(btn);
            return btn;
        }

        private void SwitchTab(int idx)
        {
            _activeTab = idx;
            for (int i = 0; i < _tabPanels.Count; i++)
            {
                _tabPanels[i].Visibility = i == idx ? Visibility.Visible : Visibility.Collapsed;
            }

            for (int i = 0; i < _navItems.Count; i++)
            {
                bool isSel = (i == idx);
                _navItems[i].Background = isSel ? B(ColWhite) : System.Windows.Media.Brushes.Transparent;
                _navItems[i].BorderBrush = isSel ? B(ColBorder) : System.Windows.Media.Brushes.Transparent;
                _navActiveBars[i].Visibility = isSel ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private FrameworkElement BuildActivityBanner()
        {
            StackPanel innerStack = new StackPanel();

            Grid bannerGrid = new Grid();
            bannerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            bannerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            bannerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            bannerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            _bannerLed = new System.Windows.Shapes.Ellipse { Width = 7.5, Height = 7.5, Fill = B(ColBronze), Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
            bannerGrid.Children.Add(_bannerLed);

            _lblProgressTitle = new TextBlock { Text = "Выполняется операция...", FontSize = 11.6, FontWeight = FontWeights.SemiBold, Foreground = B(ColInk), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            Grid.SetColumn(_lblProgressTitle, 1);
            bannerGrid.Children.Add(_lblProgressTitle);

            _lblProgressPct = new TextBlock { Text = "•••", FontSize = 11.5, FontWeight = FontWeights.ExtraBold, FontFamily = new System.Windows.Media.FontFamily("Consolas"), Foreground = B(ColBronzeDark), Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(_lblProgressPct, 2);
            bannerGrid.Children.Add(_lblProgressPct);

            _btnBannerClose = new Button { Content = "✕", Width = 22, Height = 22, Margin = new Thickness(8, 0, 0, 0), Cursor = System.Windows.Input.Cursors.Hand, Background = System.Windows.Media.Brushes.Transparent, BorderThickness = new Thickness(0), Foreground = B(ColTextMuted), FontSize = 11.0, FontWeight = FontWeights.Bold, Visibility = Visibility.Collapsed };
            ApplySmoothButtonTemplate(_btnBannerClose, 5);
            _btnBannerClose.Click += (s, e) => _activityBanner.Visibility = Visibility.Collapsed;
            Grid.SetColumn(_btnBannerClose, 3);
            bannerGrid.Children.Add(_btnBannerClose);

            innerStack.Children.Add(bannerGrid);

            _globalProgress = new ProgressBar { Height = 8, Minimum = 0, Maximum = 100, IsIndeterminate = true, Margin = new Thickness(0, 6, 0, 0) };
            innerStack.Children.Add(_globalProgress);

            Grid bannerOuter = MakeCeramicPlate(innerStack, 10, new Thickness(13, 8, 13, 8), new Thickness(14, 10, 14, 0));
            bannerOuter.Visibility = Visibility.Collapsed;
            return bannerOuter;
        }
    }
}
