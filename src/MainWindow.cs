using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Markup;
using System.Windows.Shapes;
using System.Windows.Shell;
using System.Web.Script.Serialization;

namespace AuraPrint
{
    public partial class MainWindow : Window
    {
        private const string ColWhite = "#FFFFFF";
        private const string ColCeramic = "#FAF9F7";
        private const string ColRowBg = "#F6F4F1";
        private const string ColRowHover = "#EFECE7";
        private const string ColBorder = "#CFCAC2";
        private const string ColHairline = "#E6E2DC";

        private const string ColInk = "#161514";
        private const string ColTextMuted = "#625E57";
        private const string ColTextDim = "#8C877F";

        private const string ColGraphite1 = "#2B2927";
        private const string ColGraphite2 = "#141312";

        private const string ColBronze = "#9C6D3B";
        private const string ColBronzeDark = "#7E552A";
        private const string ColBronzeSoft = "#F7EFE5";
        private const string ColBronzeLine = "#D7B996";

        private const string ColLedGreen = "#15803D";
        private const string ColGreenSoft = "#EEF8F1";
        private const string ColLedAmber = "#B45309";
        private const string ColAmberSoft = "#FDF6E7";
        private const string ColLedRed = "#B91C1C";
        private const string ColRedSoft = "#FDF2F2";

        private const string IcoPrinter   = "M6,9 V2 H18 V9 M6,18 H4 A2,2 0 0,1 2,16 V11 A2,2 0 0,1 4,9 H20 A2,2 0 0,1 22,11 V16 A2,2 0 0,1 20,18 H18 M6,14 H18 V22 H6 Z";
        private const string IcoRadar     = "M12,2 A10,10 0 1,0 22,12 M12,6 A6,6 0 1,0 18,12 M12,12 L19,5 M12,12 m-1.5,0 a1.5,1.5 0 1,0 3,0 a1.5,1.5 0 1,0 -3,0";
        private const string IcoShield    = "M12,3 L20,6 V12 C20,16.5 16.5,20 12,21.5 C7.5,20 4,16.5 4,12 V6 Z";
        private const string IcoWrench    = "M14.7,6.3 A4.5,4.5 0 0,0 8.3,12.7 L3.5,17.5 A1.5,1.5 0 0,0 5.6,19.6 L10.4,14.8 A4.5,4.5 0 0,0 16.8,8.4 L14,11.2 L12,9.2 Z";
        private const string IcoDownload  = "M12,3 V15 M7,10 L12,15 L17,10 M4,20 H20";
        private const string IcoRefresh   = "M21,12 A9,9 0 1,1 18.36,5.64 L21,8 M21,3 V8 H16";
        private const string IcoBolt      = "M13,2 L4,14 H12 L11,22 L20,10 H12 Z";
        private const string IcoCheck     = "M5,13 L9,17 L19,7";
        private const string IcoLink      = "M14,3 H21 V10 M10,14 L21,3 M18,13 V19 A2,2 0 0,1 16,21 H5 A2,2 0 0,1 3,19 V8 A2,2 0 0,1 5,6 H11";
        private const string IcoFolder    = "M3,7 A2,2 0 0,1 5,5 H9 L11,7 H19 A2,2 0 0,1 21,9 V18 A2,2 0 0,1 19,20 H5 A2,2 0 0,1 3,18 Z";
        private const string IcoCopy      = "M9,9 H20 V20 H9 Z M5,15 H4 A1,1 0 0,1 3,14 V4 A1,1 0 0,1 4,3 H14 A1,1 0 0,1 15,4 V5";
        private const string IcoFile      = "M14,2 H6 A2,2 0 0,0 4,4 V20 A2,2 0 0,0 6,22 H18 A2,2 0 0,0 20,20 V8 Z M14,2 V8 H20";
        private const string IcoWifi      = "M5,12.55 A11,11 0 0,1 19,12.55 M8.5,16.1 A6,6 0 0,1 15.5,16.1 M12,20 H12.01";

        private readonly Brush _brushedChassis;
        private readonly Brush _brushedHeader;
        private readonly Brush _brushedSidebar;
        private readonly string _captureDir;
        private SystemSnapshot _snap = new SystemSnapshot();
        private List<DiscoveredPrinter> _discovered = new List<DiscoveredPrinter>();
        private List<OnlineDriverItem> _onlineDrivers = new List<OnlineDriverItem>();
        private int _activeTab = 0;
        private bool _logExpanded = false;
        private bool _isBusyNow = false;

        private TextBlock _lblTopSubtitle, _lblTopStatus;
        private Ellipse _dotTopStatus;
        private readonly List<Button> _navItems = new List<Button>();
        private readonly List<Border> _navActiveBars = new List<Border>();
        private TextBlock _badgePrinters, _badgeNet, _badgeDrv;
        private Ellipse _dotSideGuard;
        private TextBlock _lblSideGuardStatus, _lblSideGuardBtn, _lblSideMode;
        private Button _btnSideGuard;

        private FrameworkElement _activityBanner;
        private Ellipse _bannerLed;
        private TextBlock _lblProgressTitle, _lblProgressPct;
        private Button _btnBannerClose;
        private ProgressBar _globalProgress;

        private RowDefinition _logRowDef;
        private TextBlock _lblLastLog;
        private Button _btnToggleLog;
        private Border _logDrawerBody;
        private TextBox _txtLog;

        private readonly List<FrameworkElement> _tabPanels = new List<FrameworkElement>();

        private TextBlock _lblHealthPct;
        private System.Windows.Shapes.Path _healthArcPath;
        private TextBlock _lblHeroStatus, _lblHeroSub;
        private TextBlock _kpiTotalVal, _kpiStableVal, _kpiGuardVal, _kpiSpoolVal;
        private Button _btnAutopilot;
        private TextBlock _lblAutopilotText;
        private Border _alertStrip;
        private TextBlock _lblAlertStrip;

        private StackPanel _printerCardsPanel;
        private StackPanel _radarResultsPanel;
        private TextBlock _lblRadarHint;

        private TextBox _txtIpName, _txtIpAddr, _txtSmbPath, _txtSmbUser;
        private PasswordBox _txtSmbPass;
        private ComboBox _cmbIpMode, _cmbTargetPrinter;
        private TextBlock _lblCurDriverInfo;
        private ComboBox _cmbInstalledDrivers;

        private Button _btnVendorPortal;
        private TextBlock _lblVendorPortal;
        private TextBox _txtCatSearch;
        private StackPanel _onlineDriversPanel;
        private TextBlock _lblOnlineHint;

        private TextBlock _lblSmbFixState;
        private Button _btnSmbFix;
        private TextBlock _lblSmbFixBtn;
        private TextBlock _lblRouterHint;

        private TextBox _txtInterval;
        private CheckBox _chkTrackIp, _chkFixOffline, _chkFixSpooler, _chkClearJobs, _chkKeepDefault;

        private TextBox _txtDiagBox;

        public MainWindow(string captureDir = null)
        {
            _captureDir = captureDir;
            _brushedChassis = CreateBrushedTitaniumBrush(234, 224, 229, 5);
            _brushedHeader = CreateBrushedTitaniumBrush(246, 237, 240, 3);
            _brushedSidebar = CreateBrushedTitaniumBrush(240, 232, 236, 4);

            Title = AppMeta.AppTitle + " " + AppMeta.Badge;
            Rect wa = SystemParameters.WorkArea;
            Width = Math.Min(1100, Math.Max(980, wa.Width - 40));
            Height = Math.Min(700, Math.Max(620, wa.Height - 40));
            MinWidth = 960; MinHeight = 610;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            WindowStyle = System.Windows.WindowStyle.None;
            ResizeMode = ResizeMode.CanResize;

            Background = _brushedChassis;
            Foreground = B(ColInk);
            FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI");
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
            TextOptions.SetTextRenderingMode(this, TextRenderingMode.ClearType);

            WindowChrome.SetWindowChrome(this, new WindowChrome
            {
                CaptionHeight = 0,
                CornerRadius = new CornerRadius(0),
                GlassFrameThickness = new Thickness(0),
                ResizeBorderThickness = new Thickness(6),
                UseAeroCaptionButtons = false
            });

            ApplyIndustrialStyles();
            BuildLayout();
            Loaded += OnLoaded;
        }

        private void ApplyIndustrialStyles()
        {
            try
            {
                ResourceDictionary overrideDict = (ResourceDictionary)XamlReader.Parse(@"
<ResourceDictionary xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
                    xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>
  <Style TargetType='ScrollBar'>
    <Setter Property='Width' Value='6'/>
    <Setter Property='MinWidth' Value='6'/>
    <Setter Property='Background' Value='Transparent'/>
    <Setter Property='Template'>
      <Setter.Value>
        <ControlTemplate TargetType='ScrollBar'>
          <Grid Background='Transparent' Margin='2,4,0,4'>
            <Track x:Name='PART_Track' IsDirectionReversed='True'>
              <Track.Thumb>
                <Thumb>
                  <Thumb.Template>
                    <ControlTemplate TargetType='Thumb'>
                      <Border Background='#BEB9B1' CornerRadius='3'/>
                    </ControlTemplate>
                  </Thumb.Template>
                </Thumb>
              </Track.Thumb>
            </Track>
          </Grid>
        </ControlTemplate>
      </Setter.Value>
    </Setter>
  </Style>
  <Style TargetType='TextBox'>
    <Setter Property='Background' Value='#FAF9F7'/>
    <Setter Property='Foreground' Value='#161514'/>
    <Setter Property='BorderBrush' Value='#CFCAC2'/>
    <Setter Property='BorderThickness' Value='1'/>
    <Setter Property='Padding' Value='8,5'/>
    <Setter Property='FontSize' Value='11.5'/>
    <Setter Property='VerticalContentAlignment' Value='Center'/>
  </Style>
  <Style TargetType='PasswordBox'>
    <Setter Property='Background' Value='#FAF9F7'/>
    <Setter Property='Foreground' Value='#161514'/>
    <Setter Property='BorderBrush' Value='#CFCAC2'/>
    <Setter Property='BorderThickness' Value='1'/>
    <Setter Property='Padding' Value='8,5'/>
    <Setter Property='FontSize' Value='11.5'/>
    <Setter Property='VerticalContentAlignment' Value='Center'/>
  </Style>
  <Style TargetType='ComboBoxItem'>
    <Setter Property='Background' Value='#FFFFFF'/>
    <Setter Property='Foreground' Value='#161514'/>
    <Setter Property='Padding' Value='9,6'/>
    <Setter Property='Template'>
      <Setter.Value>
        <ControlTemplate TargetType='ComboBoxItem'>
          <Border x:Name='Bd' Background='{TemplateBinding Background}' Padding='{TemplateBinding Padding}' CornerRadius='6' Margin='2,1'>
            <ContentPresenter VerticalAlignment='Center'/>
          </Border>
          <ControlTemplate.Triggers>
            <Trigger Property='IsHighlighted' Value='True'>
              <Setter TargetName='Bd' Property='Background' Value='#F2EFEA'/>
            </Trigger>
            <Trigger Property='IsSelected' Value='True'>
              <Setter TargetName='Bd' Property='Background' Value='#1D1B1A'/>
              <Setter Property='Foreground' Value='#FFFFFF'/>
            </Trigger>
          </ControlTemplate.Triggers>
        </ControlTemplate>
      </Setter.Value>
    </Setter>
  </Style>
  <Style TargetType='ComboBox'>
    <Setter Property='Foreground' Value='#161514'/>
    <Setter Property='Background' Value='#F6F4F1'/>
    <Setter Property='BorderBrush' Value='#CFCAC2'/>
    <Setter Property='BorderThickness' Value='1'/>
    <Setter Property='FontSize' Value='11.5'/>
    <Setter Property='Height' Value='30'/>
    <Setter Property='Template'>
      <Setter.Value>
        <ControlTemplate TargetType='ComboBox'>
          <Grid>
            <ToggleButton Focusable='False'
                          IsChecked='{Binding IsDropDownOpen, Mode=TwoWay, RelativeSource={RelativeSource TemplatedParent}}'
                          ClickMode='Press'
                          Background='{TemplateBinding Background}'
                          BorderBrush='{TemplateBinding BorderBrush}'
                          BorderThickness='{TemplateBinding BorderThickness}'>
              <ToggleButton.Template>
                <ControlTemplate TargetType='ToggleButton'>
                  <Border Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}' CornerRadius='8'>
                    <Grid>
                      <Grid.ColumnDefinitions>
                        <ColumnDefinition Width='*'/>
                        <ColumnDefinition Width='24'/>
                      </Grid.ColumnDefinitions>
                      <Path Grid.Column='1' HorizontalAlignment='Center' VerticalAlignment='Center' Fill='#625E57' Data='M 0 0 L 4 4.5 L 8 0 Z'/>
                    </Grid>
                  </Border>
                </ControlTemplate>
              </ToggleButton.Template>
            </ToggleButton>
            <ContentPresenter IsHitTestVisible='False'
                              Content='{TemplateBinding SelectionBoxItem}'
                              ContentTemplate='{TemplateBinding SelectionBoxItemTemplate}'
                              Margin='9,0,24,0' VerticalAlignment='Center' HorizontalAlignment='Left'/>
            <Popup Placement='Bottom' IsOpen='{TemplateBinding IsDropDownOpen}' AllowsTransparency='True' Focusable='False' PopupAnimation='Fade'>
              <Border Margin='0,4,0,0' MinWidth='{TemplateBinding ActualWidth}' MaxHeight='210'
                      Background='#FFFFFF' BorderBrush='#CFCAC2' BorderThickness='1' CornerRadius='8' Padding='2'>
                <ScrollViewer VerticalScrollBarVisibility='Auto'>
                  <StackPanel IsItemsHost='True'/>
                </ScrollViewer>
              </Border>
            </Popup>
          </Grid>
        </ControlTemplate>
      </Setter.Value>
    </Setter>
  </Style>
  <Style TargetType='CheckBox'>
    <Setter Property='Foreground' Value='#3D3A35'/>
    <Setter Property='FontSize' Value='11.4'/>
    <Setter Property='Cursor' Value='Hand'/>
    <Setter Property='VerticalContentAlignment' Value='Center'/>
  </Style>
  <Style TargetType='ProgressBar'>
    <Setter Property='Height' Value='9'/>
    <Setter Property='Background' Value='#E3DFDA'/>
    <Setter Property='BorderBrush' Value='#CCC6BE'/>
    <Setter Property='BorderThickness' Value='1'/>
    <Setter Property='Template'>
      <Setter.Value>
        <ControlTemplate TargetType='ProgressBar'>
          <Grid x:Name='TemplateRoot' SnapsToDevicePixels='True'>
            <Border x:Name='PART_Track' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}' CornerRadius='4.5'/>
            <Border CornerRadius='4' Margin='1' ClipToBounds='True'>
              <Decorator x:Name='PART_Indicator' HorizontalAlignment='Left'>
                <Border CornerRadius='4'>
                  <Border.Background>
                    <LinearGradientBrush StartPoint='0,0' EndPoint='1,0'>
                      <GradientStop Color='#855829' Offset='0.0'/>
                      <GradientStop Color='#AD7A42' Offset='0.55'/>
                      <GradientStop Color='#CFA06B' Offset='1.0'/>
                    </LinearGradientBrush>
                  </Border.Background>
                </Border>
              </Decorator>
            </Border>
          </Grid>
        </ControlTemplate>
      </Setter.Value>
    </Setter>
  </Style>
</ResourceDictionary>");
                Resources.MergedDictionaries.Add(overrideDict);
            }
            catch { }
        }

        private void BuildLayout()
        {
            Border mainFrame = new Border
            {
                BorderBrush = MakeChromeBezelBrush(),
                BorderThickness = new Thickness(1.5),
                Background = _brushedChassis
            };

            Grid applicationGrid = new Grid();
            applicationGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(44) }); 
            applicationGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            
            _logRowDef = new RowDefinition { Height = new GridLength(29) };
            applicationGrid.RowDefinitions.Add(_logRowDef);

            Border titleBar = BuildTopTitleBar();
            Grid.SetRow(titleBar, 0);
            applicationGrid.Children.Add(titleBar);

            Grid workspaceGrid = new Grid();
            workspaceGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(206) }); 
            workspaceGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); 

            Border leftSidebar = BuildLeftSidebar();
            Grid.SetColumn(leftSidebar, 0);
            workspaceGrid.Children.Add(leftSidebar);

            Grid dynamicArea = new Grid();
            dynamicArea.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            dynamicArea.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); 

            _activityBanner = BuildActivityBanner();
            Grid.SetRow(_activityBanner, 0);
            dynamicArea.Children.Add(_activityBanner);

            Grid tabContentHost = new Grid { Margin = new Thickness(14, 11, 14, 11) };
            
            _tabPanels.Add(BuildTabCockpit());
            _tabPanels.Add(BuildTabNetwork());
            _tabPanels.Add(BuildTabDrivers());
            _tabPanels.Add(BuildTabRepair());

            foreach (FrameworkElement panel in _tabPanels)
            {
                tabContentHost.Children.Add(panel);
            }

            Grid.SetRow(tabContentHost, 1);
            dynamicArea.Children.Add(tabContentHost);

            Grid.SetColumn(dynamicArea, 1);
            workspaceGrid.Children.Add(dynamicArea);

            Grid.SetRow(workspaceGrid, 1);
            applicationGrid.Children.Add(workspaceGrid);

            Border footerStripBar = BuildStatusStrip();
            Grid.SetRow(footerStripBar, 2);
            applicationGrid.Children.Add(footerStripBar);

            mainFrame.Child = applicationGrid;
            Content = mainFrame;

            SwitchTab(0);
        }
    }
}
