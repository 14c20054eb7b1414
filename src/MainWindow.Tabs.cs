using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace AuraPrint
{
    public partial class MainWindow : Window
    {
        private FrameworkElement BuildTabCockpit()
        {
            Grid tab = new Grid();
            tab.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            tab.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            tab.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            tab.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            tab.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            Grid heroGrid = new Grid();
            heroGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            heroGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            heroGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            Grid ring = new Grid { Width = 78, Height = 78, Margin = new Thickness(0, 0, 14, 0) };
            ring.Children.Add(new System.Windows.Shapes.Ellipse { Width = 69, Height = 69, Stroke = B(ColHairline), StrokeThickness = 7, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
            _healthArcPath = new System.Windows.Shapes.Path { Stroke = B(ColBronze), StrokeThickness = 7, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, Data = BuildArcGeometry(39, 39, 31, 0) };
            ring.Children.Add(_healthArcPath);
            _lblHealthPct = new TextBlock { Text = "—", FontSize = 17, FontWeight = FontWeights.ExtraBold, Foreground = B(ColInk), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            ring.Children.Add(_lblHealthPct);
            heroGrid.Children.Add(ring);

            StackPanel heroText = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            heroText.Children.Add(new TextBlock { Text = "ИНДЕКС СТАБИЛЬНОСТИ ПЕЧАТИ", FontSize = 8.8, FontWeight = FontWeights.Bold, Foreground = B(ColTextDim) });
            _lblHeroStatus = new TextBlock { Text = "Анализ подсистемы печати...", FontSize = 15, FontWeight = FontWeights.Bold, Foreground = B(ColInk), Margin = new Thickness(0, 3, 0, 3), TextWrapping = TextWrapping.Wrap };
            heroText.Children.Add(_lblHeroStatus);
            _lblHeroSub = new TextBlock { Text = "", FontSize = 11.2, Foreground = B(ColTextMuted), TextWrapping = TextWrapping.Wrap };
            heroText.Children.Add(_lblHeroSub);
            Grid.SetColumn(heroText, 1);
            heroGrid.Children.Add(heroText);

            _btnAutopilot = MakeBronzeObsidianButton(IcoBolt, "Сделать всё стабильно (1 клик)", 40, 9, out _lblAutopilotText);
            _btnAutopilot.Margin = new Thickness(14, 0, 0, 0);
            _btnAutopilot.Click += OnAutopilot;
            Grid.SetColumn(_btnAutopilot, 2);
            heroGrid.Children.Add(_btnAutopilot);

            Grid hero = MakeCeramicPlate(heroGrid, 12, new Thickness(16, 13, 16, 13), new Thickness(0, 0, 0, 10));
            tab.Children.Add(hero);

            System.Windows.Controls.Primitives.UniformGrid kpiRow = new System.Windows.Controls.Primitives.UniformGrid { Columns = 4, Margin = new Thickness(0, 0, 0, 10) };
            kpiRow.Children.Add(MakeKpiTile("ФИЗИЧЕСКИХ ПРИНТЕРОВ", out _kpiTotalVal, new Thickness(0, 0, 5, 0)));
            kpiRow.Children.Add(MakeKpiTile("СТАБИЛЬНЫЙ ПОРТ", out _kpiStableVal, new Thickness(5, 0, 5, 0)));
            kpiRow.Children.Add(MakeKpiTile("ПОД ЗАЩИТОЙ", out _kpiGuardVal, new Thickness(5, 0, 5, 0)));
            kpiRow.Children.Add(MakeKpiTile("СЛУЖБА SPOOLER", out _kpiSpoolVal, new Thickness(5, 0, 0, 0)));
            Grid.SetRow(kpiRow, 1);
            tab.Children.Add(kpiRow);

            _lblAlertStrip = new TextBlock { FontSize = 11.2, Foreground = B(ColLedAmber), TextWrapping = TextWrapping.Wrap };
            _alertStrip = new Border
            {
                Background = B(ColAmberSoft),
                BorderBrush = B(ColBronzeLine),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(12, 8, 12, 8),
                Margin = new Thickness(0, 0, 0, 10),
                Visibility = Visibility.Collapsed,
                Child = _lblAlertStrip
            };
            Grid.SetRow(_alertStrip, 2);
            tab.Children.Add(_alertStrip);

            Grid listHeader = new Grid { Margin = new Thickness(2, 0, 0, 8) };
            listHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            listHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            listHeader.Children.Add(new TextBlock { Text = "Принтеры этого ПК", FontSize = 13, FontWeight = FontWeights.Bold, Foreground = B(ColInk), VerticalAlignment = VerticalAlignment.Center });
            StackPanel listActions = new StackPanel { Orientation = Orientation.Horizontal };
            Button btnRefresh = MakeAluminumButton(IcoRefresh, "Обновить", 28, 7);
            btnRefresh.Margin = new Thickness(0, 0, 6, 0);
            btnRefresh.Click += OnRefresh;
            listActions.Children.Add(btnRefresh);
            Button btnScan = MakeAluminumButton(IcoRadar, "Найти новый в сети", 28, 7);
            btnScan.Click += OnScan;
            listActions.Children.Add(btnScan);
            Grid.SetColumn(listActions, 1);
            listHeader.Children.Add(listActions);
            Grid.SetRow(listHeader, 3);
            tab.Children.Add(listHeader);

            _printerCardsPanel = new StackPanel();
            ScrollViewer cardsScroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _printerCardsPanel };
            Grid.SetRow(cardsScroll, 4);
            tab.Children.Add(cardsScroll);
            return tab;
        }

        private FrameworkElement BuildTabNetwork()
        {
            Grid tab = new Grid();
            tab.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            tab.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            Grid radarGrid = new Grid();
            radarGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            radarGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            radarGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            radarGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            StackPanel radarHead = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
            radarHead.Children.Add(new TextBlock { Text = "Радар сетевых принтеров", FontSize = 13, FontWeight = FontWeights.Bold, Foreground = B(ColInk) });
            _lblRadarHint = new TextBlock { Text = "Поиск устройств с открытыми портами 9100 (RAW) и 631 (IPP) в вашей подсети.", FontSize = 11.2, Foreground = B(ColTextMuted), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0) };
            radarHead.Children.Add(_lblRadarHint);
            radarGrid.Children.Add(radarHead);
            Button btnRescan = MakeGraphiteButton(IcoRadar, "Сканировать сеть", 30, 7, out _);
            btnRescan.Margin = new Thickness(10, 0, 0, 8);
            btnRescan.Click += OnRescan;
            Grid.SetColumn(btnRescan, 1);
            radarGrid.Children.Add(btnRescan);
            _radarResultsPanel = new StackPanel();
            ScrollViewer radarScroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _radarResultsPanel };
            Grid.SetRow(radarScroll, 1);
            Grid.SetColumnSpan(radarScroll, 2);
            radarGrid.Children.Add(radarScroll);
            Grid radar = MakeCeramicPlate(radarGrid, 12, new Thickness(14, 12, 14, 12), new Thickness(0, 0, 0, 10));
            tab.Children.Add(radar);

            Grid forms = new Grid();
            forms.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            forms.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            Grid ipForm = MakeFormGrid("Прямое подключение по IPv4", 96);
            _txtIpName = new TextBox { Margin = new Thickness(0, 0, 0, 6) };
            AddFormRow(ipForm, 1, "Имя принтера", _txtIpName);
            _txtIpAddr = new TextBox { Margin = new Thickness(0, 0, 0, 6) };
            AddFormRow(ipForm, 2, "IP-адрес", _txtIpAddr);
            _cmbIpMode = new ComboBox { Margin = new Thickness(0, 0, 0, 6) };
            _cmbIpMode.Items.Add("Авто (рекомендуется)");
            _cmbIpMode.Items.Add("TCP/IP RAW 9100");
            _cmbIpMode.Items.Add("IPP (порт 631)");
            _cmbIpMode.SelectedIndex = 0;
            AddFormRow(ipForm, 3, "Режим порта", _cmbIpMode);
            Button btnIpConnect = MakeBronzeObsidianButton(IcoCheck, "Подключить", 30, 7, out _);
            btnIpConnect.HorizontalAlignment = HorizontalAlignment.Right;
            btnIpConnect.Click += OnIpConnect;
            Grid.SetRow(btnIpConnect, 4);
            Grid.SetColumn(btnIpConnect, 1);
            ipForm.Children.Add(btnIpConnect);
            forms.Children.Add(MakeCeramicPlate(ipForm, 12, new Thickness(14, 12, 14, 12), new Thickness(0, 0, 5, 0)));

            Grid smbForm = MakeFormGrid("Общий принтер Windows (SMB)", 96);
            _txtSmbPath = new TextBox { Text = "\\\\", Margin = new Thickness(0, 0, 0, 6) };
            AddFormRow(smbForm, 1, "Сетевой путь", _txtSmbPath);
            _txtSmbUser = new TextBox { Margin = new Thickness(0, 0, 0, 6) };
            AddFormRow(smbForm, 2, "Пользователь", _txtSmbUser);
            _txtSmbPass = new PasswordBox { Margin = new Thickness(0, 0, 0, 6) };
            AddFormRow(smbForm, 3, "Пароль", _txtSmbPass);
            Button btnSmbConnect = MakeBronzeObsidianButton(IcoCheck, "Подключить", 30, 7, out _);
            btnSmbConnect.HorizontalAlignment = HorizontalAlignment.Right;
            btnSmbConnect.Click += OnSmbConnect;
            Grid.SetRow(btnSmbConnect, 4);
            Grid.SetColumn(btnSmbConnect, 1);
            smbForm.Children.Add(btnSmbConnect);
            Grid smbPlate = MakeCeramicPlate(smbForm, 12, new Thickness(14, 12, 14, 12), new Thickness(5, 0, 0, 0));
            Grid.SetColumn(smbPlate, 1);
            forms.Children.Add(smbPlate);

            Grid.SetRow(forms, 1);
            tab.Children.Add(forms);
            return tab;
        }

        private FrameworkElement BuildTabDrivers()
        {
            Grid tab = new Grid();
            tab.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            tab.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            Grid drvForm = MakeFormGrid("Драйвер выбранного принтера", 150);
            _cmbTargetPrinter = new ComboBox { Margin = new Thickness(0, 0, 0, 6) };
            _cmbTargetPrinter.SelectionChanged += (s, e) => UpdateSelectedPrinterDriverUi();
            AddFormRow(drvForm, 1, "Принтер", _cmbTargetPrinter);
            _lblCurDriverInfo = new TextBlock { Text = "Выберите принтер.", FontSize = 11.2, Foreground = B(ColTextMuted), Margin = new Thickness(0, 0, 0, 6), TextTrimming = TextTrimming.CharacterEllipsis };
            Grid.SetRow(_lblCurDriverInfo, 2);
            Grid.SetColumn(_lblCurDriverInfo, 1);
            drvForm.Children.Add(_lblCurDriverInfo);
            _cmbInstalledDrivers = new ComboBox { Margin = new Thickness(0, 0, 0, 6) };
            AddFormRow(drvForm, 3, "Установленный драйвер", _cmbInstalledDrivers);
            StackPanel drvActions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            Button btnApplyDrv = MakeBronzeObsidianButton(IcoCheck, "Применить драйвер", 30, 7, out _);
            btnApplyDrv.Margin = new Thickness(0, 0, 6, 0);
            btnApplyDrv.Click += OnApplyDriverClick;
            drvActions.Children.Add(btnApplyDrv);
            _btnVendorPortal = MakeGraphiteButton(IcoLink, "Сайт производителя", 30, 7, out _lblVendorPortal);
            _btnVendorPortal.Click += (s, e) =>
            {
                WindowsPrinterInfo p = _snap.Printers.FirstOrDefault(x => x.Name == (_cmbTargetPrinter.SelectedItem ?? "").ToString());
                OpenUrl(DriverEngine.GetVendorPortal(p != null ? p.Name + " " + p.DetectedHostname : "").Item2);
            };
            drvActions.Children.Add(_btnVendorPortal);
            Grid.SetRow(drvActions, 4);
            Grid.SetColumn(drvActions, 1);
            drvForm.Children.Add(drvActions);
            tab.Children.Add(MakeCeramicPlate(drvForm, 12, new Thickness(14, 12, 14, 12), new Thickness(0, 0, 0, 10)));

            Grid onlineGrid = new Grid();
            onlineGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            onlineGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            onlineGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            onlineGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            onlineGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            onlineGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            TextBlock onlineTitle = new TextBlock { Text = "Поиск и установка драйверов", FontSize = 12.4, FontWeight = FontWeights.Bold, Foreground = B(ColInk), Margin = new Thickness(0, 0, 0, 8) };
            Grid.SetColumnSpan(onlineTitle, 2);
            onlineGrid.Children.Add(onlineTitle);
            _txtCatSearch = new TextBox { Text = "Canon - Printer", Margin = new Thickness(0, 0, 6, 0) };
            Grid.SetRow(_txtCatSearch, 1);
            onlineGrid.Children.Add(_txtCatSearch);
            StackPanel searchActions = new StackPanel { Orientation = Orientation.Horizontal };
            Button btnCatalog = MakeGraphiteButton(IcoDownload, "Microsoft Update Catalog", 30, 7, out _);
            btnCatalog.Margin = new Thickness(0, 0, 6, 0);
            btnCatalog.Click += OnCatalogSearchClick;
            searchActions.Children.Add(btnCatalog);
            Button btnWu = MakeAluminumButton(IcoRefresh, "Windows Update", 30, 7);
            btnWu.Margin = new Thickness(0, 0, 6, 0);
            btnWu.Click += async (s, e) => await RunWuScan();
            searchActions.Children.Add(btnWu);
            Button btnPackage = MakeAluminumButton(IcoFile, "Пакет (.exe/.zip/.cab/.inf)", 30, 7);
            btnPackage.Margin = new Thickness(0, 0, 6, 0);
            btnPackage.Click += async (s, e) => await RunLocalPackageInstall();
            searchActions.Children.Add(btnPackage);
            Button btnFolder = MakeAluminumButton(IcoFolder, "Из папки", 30, 7);
            btnFolder.Click += async (s, e) => await RunLocalFolderInstall();
            searchActions.Children.Add(btnFolder);
            Grid.SetRow(searchActions, 1);
            Grid.SetColumn(searchActions, 1);
            onlineGrid.Children.Add(searchActions);
            _lblOnlineHint = new TextBlock { Text = "Найдите WHQL-драйвер в каталоге Microsoft, в Windows Update или установите пакет производителя с диска.", FontSize = 11.2, Foreground = B(ColTextMuted), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) };
            Grid.SetRow(_lblOnlineHint, 2);
            Grid.SetColumnSpan(_lblOnlineHint, 2);
            onlineGrid.Children.Add(_lblOnlineHint);
            _onlineDriversPanel = new StackPanel();
            ScrollViewer onlineScroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _onlineDriversPanel };
            Grid.SetRow(onlineScroll, 3);
            Grid.SetColumnSpan(onlineScroll, 2);
            onlineGrid.Children.Add(onlineScroll);
            Grid online = MakeCeramicPlate(onlineGrid, 12, new Thickness(14, 12, 14, 12), new Thickness(0));
            Grid.SetRow(online, 1);
            tab.Children.Add(online);
            return tab;
        }

        private FrameworkElement BuildTabRepair()
        {
            Grid tab = new Grid();
            tab.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            tab.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            StackPanel left = new StackPanel();

            StackPanel fixStack = new StackPanel();
            fixStack.Children.Add(new TextBlock { Text = "Фикс Windows 11 SMB/RPC и служба печати", FontSize = 12.4, FontWeight = FontWeights.Bold, Foreground = B(ColInk) });
            _lblSmbFixState = new TextBlock { Text = "Статус: проверка...", FontSize = 11.2, Foreground = B(ColTextMuted), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 8) };
            fixStack.Children.Add(_lblSmbFixState);
            WrapPanel fixActions = new WrapPanel();
            _btnSmbFix = MakeBronzeObsidianButton(IcoShield, "Применить фикс Win 11 RPC", 30, 7, out _lblSmbFixBtn);
            _btnSmbFix.Margin = new Thickness(0, 0, 6, 0);
            _btnSmbFix.Click += OnFixRpcClick;
            fixActions.Children.Add(_btnSmbFix);
            Button btnSpooler = MakeAluminumButton(IcoRefresh, "Перезапуск Spooler + очистка очереди", 30, 7);
            btnSpooler.Click += OnRestartSpoolerClick;
            fixActions.Children.Add(btnSpooler);
            fixStack.Children.Add(fixActions);
            left.Children.Add(MakeCeramicPlate(fixStack, 12, new Thickness(14, 12, 14, 12), new Thickness(0, 0, 5, 10)));

            StackPanel guardStack = new StackPanel();
            guardStack.Children.Add(new TextBlock { Text = "Фоновый сторож AURA", FontSize = 12.4, FontWeight = FontWeights.Bold, Foreground = B(ColInk), Margin = new Thickness(0, 0, 0, 6) });
            _chkTrackIp = new CheckBox { Content = "Следить за сменой IP (DHCP) по MAC и имени", Margin = new Thickness(0, 0, 0, 4) };
            guardStack.Children.Add(_chkTrackIp);
            _chkFixOffline = new CheckBox { Content = "Снимать Offline / паузу очереди", Margin = new Thickness(0, 0, 0, 4) };
            guardStack.Children.Add(_chkFixOffline);
            _chkFixSpooler = new CheckBox { Content = "Перезапускать остановленную службу Spooler", Margin = new Thickness(0, 0, 0, 4) };
            guardStack.Children.Add(_chkFixSpooler);
            _chkClearJobs = new CheckBox { Content = "Удалять зависшие задания печати", Margin = new Thickness(0, 0, 0, 4) };
            guardStack.Children.Add(_chkClearJobs);
            _chkKeepDefault = new CheckBox { Content = "Закреплять принтер по умолчанию", Margin = new Thickness(0, 0, 0, 6) };
            guardStack.Children.Add(_chkKeepDefault);
            Grid intervalGrid = new Grid { Margin = new Thickness(0, 0, 0, 4) };
            intervalGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            intervalGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });
            _txtInterval = new TextBox { Text = "2" };
            AddFormRow(intervalGrid, 0, "Интервал проверки, мин (1–60)", _txtInterval);
            guardStack.Children.Add(intervalGrid);
            WrapPanel guardActions = new WrapPanel();
            Button btnSaveGuard = MakeGraphiteButton(IcoCheck, "Сохранить", 30, 7, out _);
            btnSaveGuard.Margin = new Thickness(0, 0, 6, 6);
            btnSaveGuard.Click += OnSaveWatchdog;
            guardActions.Children.Add(btnSaveGuard);
            Button btnRunOnce = MakeAluminumButton(IcoRefresh, "Проверить сейчас", 30, 7);
            btnRunOnce.Margin = new Thickness(0, 0, 6, 6);
            btnRunOnce.Click += OnWatchdogRunOnceClick;
            guardActions.Children.Add(btnRunOnce);
            Button btnToggleGuard = MakeAluminumButton(IcoShield, "Вкл. / выкл. сторож", 30, 7);
            btnToggleGuard.Margin = new Thickness(0, 0, 0, 6);
            btnToggleGuard.Click += OnWatchdog;
            guardActions.Children.Add(btnToggleGuard);
            guardStack.Children.Add(guardActions);
            left.Children.Add(MakeCeramicPlate(guardStack, 12, new Thickness(14, 12, 14, 8), new Thickness(0, 0, 5, 10)));

            StackPanel routerStack = new StackPanel();
            routerStack.Children.Add(new TextBlock { Text = "Резервирование IP в роутере (DHCP)", FontSize = 12.4, FontWeight = FontWeights.Bold, Foreground = B(ColInk), Margin = new Thickness(0, 0, 0, 4) });
            _lblRouterHint = new TextBlock { Text = "", FontSize = 10.6, FontFamily = new FontFamily("Consolas"), Foreground = B(ColTextMuted), TextWrapping = TextWrapping.Wrap };
            routerStack.Children.Add(_lblRouterHint);
            left.Children.Add(MakeCeramicPlate(routerStack, 12, new Thickness(14, 12, 14, 12), new Thickness(0, 0, 5, 0)));

            tab.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = left });

            Grid diagGrid = new Grid();
            diagGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            diagGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            diagGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            diagGrid.Children.Add(new TextBlock { Text = "Профиль, паспорт и журналы", FontSize = 12.4, FontWeight = FontWeights.Bold, Foreground = B(ColInk), Margin = new Thickness(0, 0, 0, 8) });
            WrapPanel diagActions = new WrapPanel { Margin = new Thickness(0, 0, 0, 4) };
            Button btnExport = MakeAluminumButton(IcoCopy, "Экспорт профиля", 28, 7);
            btnExport.Click += (s, e) => ExportProfileDialog();
            Button btnImport = MakeAluminumButton(IcoFolder, "Импорт профиля", 28, 7);
            btnImport.Click += OnImport;
            Button btnDiag = MakeGraphiteButton(IcoFile, "Диагностический паспорт", 28, 7, out _);
            btnDiag.Click += OnBuildDiagnostic;
            Button btnGuardLog = MakeAluminumButton(IcoFile, "Журнал сторожа", 28, 7);
            btnGuardLog.Click += (s, e) => LoadWatchdogLogText();
            Button btnWuLog = MakeAluminumButton(IcoRefresh, "Журнал Windows Update", 28, 7);
            btnWuLog.Click += OnCheckUpdateClick;
            foreach (Button b in new[] { btnExport, btnImport, btnDiag, btnGuardLog, btnWuLog })
            {
                b.Margin = new Thickness(0, 0, 6, 6);
                diagActions.Children.Add(b);
            }
            Grid.SetRow(diagActions, 1);
            diagGrid.Children.Add(diagActions);
            _txtDiagBox = new TextBox
            {
                IsReadOnly = true,
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                VerticalContentAlignment = VerticalAlignment.Top,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 10.4,
                Text = "Нажмите «Диагностический паспорт», чтобы собрать полный отчёт о печати на этом ПК."
            };
            Grid.SetRow(_txtDiagBox, 2);
            diagGrid.Children.Add(_txtDiagBox);
            Grid diag = MakeCeramicPlate(diagGrid, 12, new Thickness(14, 12, 14, 12), new Thickness(5, 0, 0, 0));
            Grid.SetColumn(diag, 1);
            tab.Children.Add(diag);
            return tab;
        }

        // Форма «подпись — поле»: заголовок в строке 0, строки 1–4 для AddFormRow и кнопок.
        private static Grid MakeFormGrid(string title, double labelWidth)
        {
            Grid form = new Grid();
            form.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(labelWidth) });
            form.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            for (int i = 0; i < 5; i++) form.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            TextBlock caption = new TextBlock { Text = title, FontSize = 12.4, FontWeight = FontWeights.Bold, Foreground = B(ColInk), Margin = new Thickness(0, 0, 0, 8) };
            Grid.SetColumnSpan(caption, 2);
            form.Children.Add(caption);
            return form;
        }
    }
}
