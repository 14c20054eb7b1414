/*
 * Supplies the window's code-built button template, palette brushes, shell-launch helpers and the
 * thin event handlers behind its controls. Each handler reads its inputs from the window's
 * controls on the UI thread, then hands the work to a PrinterEngine call, usually wrapped by
 * RunActionWithRefreshAsync or RunGlobalScan, which are defined elsewhere in the class. On load,
 * the window first refreshes its data and only then, when a capture directory is set, takes
 * screenshots. The brush helpers parse hex strings with ColorConverter and return new brush
 * instances on every call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace AuraPrint
{
    public partial class MainWindow : Window
    {
        // ═══════════════════════════════════════════════════════════
        // SMOOTH PROFESSIONAL BUTTON TEMPLATE (iOS-inspired minimalism)
        // ═══════════════════════════════════════════════════════════

        private static void ApplySmoothButtonTemplate(Button btn, double cornerRadius, bool elevatedShadow = false, string shadowHex = "#1A1918", double shadowOpacity = 0.16)
        {
            // The template is built in code rather than XAML: a Grid holds a Border named "bd" and
            // a ContentPresenter, and the triggers below target "bd" by name so only the plate
            // fades while the content keeps full opacity.
            var template = new ControlTemplate(typeof(Button));
            FrameworkElementFactory gridFactory = new FrameworkElementFactory(typeof(Grid));
            
            // Основная чистая графитовая плата
            FrameworkElementFactory borderFactory = new FrameworkElementFactory(typeof(Border), "bd");
            borderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(cornerRadius));
            // TemplateBinding ties the plate to the button's own Background, BorderBrush and
            // BorderThickness, so changing those properties later restyles the button without
            // rebuilding the template.
            borderFactory.SetValue(Border.BackgroundProperty, new System.Windows.TemplateBindingExtension(Button.BackgroundProperty));
            borderFactory.SetValue(Border.BorderBrushProperty, new System.Windows.TemplateBindingExtension(Button.BorderBrushProperty));
            borderFactory.SetValue(Border.BorderThicknessProperty, new System.Windows.TemplateBindingExtension(Button.BorderThicknessProperty));
            borderFactory.SetValue(UIElement.SnapsToDevicePixelsProperty, true);
            
            // Дополнительная мягкая тень
            if (elevatedShadow)
            {
                // The shadow colour comes from shadowHex through ColorConverter, so that string
                // must be a colour format the converter accepts.
                borderFactory.SetValue(UIElement.EffectProperty, new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = (Color)ColorConverter.ConvertFromString(shadowHex),
                    BlurRadius = 10, 
                    ShadowDepth = 2, 
                    Opacity = shadowOpacity
                });
            }

            // Текст
            FrameworkElementFactory presenterFactory = new FrameworkElementFactory(typeof(ContentPresenter));
            // The button's Padding becomes the presenter's Margin, which insets the content inside
            // the rounded plate.
            presenterFactory.SetValue(FrameworkElement.MarginProperty, new System.Windows.TemplateBindingExtension(Control.PaddingProperty));
            presenterFactory.SetValue(FrameworkElement.HorizontalAlignmentProperty, new System.Windows.TemplateBindingExtension(Control.HorizontalContentAlignmentProperty));
            presenterFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, new System.Windows.TemplateBindingExtension(Control.VerticalContentAlignmentProperty));

            // Append order sets the z-order: the border is added first, so the presenter draws on
            // top of it.
            gridFactory.AppendChild(borderFactory);
            gridFactory.AppendChild(presenterFactory);
            template.VisualTree = gridFactory;

            // Soft native Hover состояние
            Trigger hoverTrigger = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            // Hover dims only the plate, to 0.88.
            hoverTrigger.Setters.Add(new Setter(UIElement.OpacityProperty, 0.88, "bd"));
            template.Triggers.Add(hoverTrigger);

            // Pressed состояние
            Trigger pressTrigger = new Trigger { Property = System.Windows.Controls.Primitives.ButtonBase.IsPressedProperty, Value = true };
            // This trigger is added after the hover trigger, so when the button is pressed while
            // hovered, WPF's later-trigger precedence gives 0.74 rather than 0.88.
            pressTrigger.Setters.Add(new Setter(UIElement.OpacityProperty, 0.74, "bd"));
            template.Triggers.Add(pressTrigger);

            // Assigning Template replaces whatever template the button had, so each button needs
            // its own call.
            btn.Template = template;
        }

        // ═══════════════════════════════════════════════════════════
        // CHROMA LUMIÈRE PALETTE
        // ═══════════════════════════════════════════════════════════
        
        private static SolidColorBrush B(string hex) => new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        /// <summary>
        /// Runs from top-centre (0.5, 0) to bottom-centre (0.5, 1), giving a two-stop vertical fade
        /// from topHex to botHex.
        /// </summary>
        private static LinearGradientBrush MakeVertGrad(string topHex, string botHex) =>
            new LinearGradientBrush(
                (Color)ColorConverter.ConvertFromString(topHex),
                (Color)ColorConverter.ConvertFromString(botHex),
                new Point(0.5, 0), new Point(0.5, 1));
        /// <summary>
        /// Produces the same top-to-bottom two-stop gradient geometry as MakeVertGrad.
        /// </summary>
        private static LinearGradientBrush MakeTopHighlightBorder(string topHex, string botHex) =>
            new LinearGradientBrush(
                (Color)ColorConverter.ConvertFromString(topHex),
                (Color)ColorConverter.ConvertFromString(botHex),
                new Point(0.5, 0), new Point(0.5, 1));

        /// <summary>Металлическая диагональная окантовка в духе Chroma Lumière (чистый, премиальный серебряный бок)</summary>
        private static LinearGradientBrush MakeChromeBezelBrush()
        {
            // Runs diagonally from the top-left corner to the bottom-right corner. Light and dark
            // stops alternate along that line, and it starts and ends on ColWhite.
            var g = new LinearGradientBrush
            {
                StartPoint = new Point(0.0, 0.0), EndPoint = new Point(1.0, 1.0)
            };
            g.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString(ColWhite), 0.00)); // Сверкающий блик
            g.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString("#D6D3CE"), 0.24)); // Серебро
            g.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString("#76726C"), 0.48)); // Фактурная тень от хрома
            g.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString(ColCeramic), 0.68)); // Керамика
            g.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString("#ABA69E"), 0.86)); // Мягкий графит
            g.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString(ColWhite), 1.00)); // Второй блик в угле
            return g;
        }

        /// <summary>
        /// Runs across the horizontal midline. Dark tones sit at the ends and near the centre, at
        /// 0.48, with white peaks at 0.22 and 0.74.
        /// </summary>
        private static LinearGradientBrush MakeChromeHorizontalStrip()
        {
            var g = new LinearGradientBrush
            {
                StartPoint = new Point(0.0, 0.5), EndPoint = new Point(1.0, 0.5)
            };
            g.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString("#C2BDB5"), 0.00));
            g.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString(ColWhite), 0.22));
            g.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString("#7D7972"), 0.48));
            g.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString(ColWhite), 0.74));
            g.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString("#BDB8B0"), 1.00));
            return g;
        }

        /// <summary>
        /// UseShellExecute lets the system's default handler open the URL; any failure is
        /// swallowed, so the caller gets no signal.
        /// </summary>
        private static void OpenUrl(string url) { try { Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true }); } catch { } }
        /// <summary>
        /// The folder is created first if it is missing, so explorer always has a target, and the
        /// path is quoted so that spaces survive as one argument; exceptions are swallowed.
        /// </summary>
        private static void OpenFolder(string path) { try { if (!Directory.Exists(path)) Directory.CreateDirectory(path); Process.Start(new ProcessStartInfo { FileName = "explorer.exe", Arguments = $"\"{path}\"", UseShellExecute = true }); } catch { } }

        /// <summary>
        /// Refresh runs before capture so the screenshots show populated data. Capture is skipped
        /// when _captureDir is null, empty or whitespace.
        /// </summary>
        private async void OnLoaded(object s, RoutedEventArgs e)
        {
            await RefreshAllAsync();
            if (!string.IsNullOrWhiteSpace(_captureDir))
            {
                await CaptureScreenshotsAsync(_captureDir);
            }
        }
        /// <summary>
        /// AppendLog is passed in as the progress callback, so autopilot messages stream into the
        /// window's log.
        /// </summary>
        private ActionResult DoOneClick() => PrinterEngine.RunOneClickAutopilot(msg => AppendLog(msg));
        private static SystemSnapshot DoCollectSnapshot() => PrinterEngine.CollectSnapshot();
        private List<DiscoveredPrinter> DoScanNetwork() => PrinterEngine.ScanLocalNetworkPrinters(msg => AppendLog(msg));
        /// <summary>
        /// Passing null as the callback runs the same scan without writing to the log.
        /// </summary>
        private static List<DiscoveredPrinter> DoQuietScan() => PrinterEngine.ScanLocalNetworkPrinters(null);
        private static string DoBuildDiagText() => PrinterEngine.BuildFullDiagnosticText();

        private async void OnWatchdog(object s, RoutedEventArgs e) => await ToggleWatchdogAsync();
        private async void OnAutopilot(object s, RoutedEventArgs e) => await QuickConnectAsync();
        private async void OnRefresh(object s, RoutedEventArgs e) => await RefreshAllAsync();
        /// <summary>
        /// The status text describes restarting the print spooler and clearing its queue; both
        /// flags are passed as true.
        /// </summary>
        private async void OnFix(object s, RoutedEventArgs e) => await RunActionWithRefreshAsync("Перезапуск службы печати и очистка очереди...", () => PrinterEngine.RestartSpooler(true, true));

        private async void OnScan(object s, RoutedEventArgs e)
        {
            // Switches to tab index 1 before scanning, whereas OnRescan scans without changing
            // tabs.
            SwitchTab(1);
            await RunGlobalScan();
        }
        private async void OnRescan(object s, RoutedEventArgs e) => await RunGlobalScan();

        private async void OnIpConnect(object s, RoutedEventArgs e)
        {
            // Maps the combo index to a mode. For example, 1 gives "tcp9100", 2 gives "ipp", and
            // anything else, including 0 or -1 with nothing selected, gives "auto".
            string mode = _cmbIpMode.SelectedIndex == 1 ? "tcp9100" : (_cmbIpMode.SelectedIndex == 2 ? "ipp" : "auto");
            string ip = _txtIpAddr.Text.Trim();
            string nm = _txtIpName.Text.Trim();
            // Port 9100 and path "/ipp/print" are passed as fixed values alongside three empty
            // strings. ip and nm are captured before the lambda, so the engine never touches the
            // controls off the UI thread.
            await RunActionWithRefreshAsync($"Подключение сетевого принтера {ip}...", () => PrinterEngine.ConnectOrStabilizeIpPrinter(nm, ip, "", "", "", mode, 9100, "/ipp/print", true));
        }

        private async void OnSmbConnect(object s, RoutedEventArgs e)
        {
            string unc = _txtSmbPath.Text.Trim();
            string usr = _txtSmbUser.Text.Trim();
            // The password is read as a plain string from the PasswordBox and is not trimmed,
            // unlike the path and user name.
            string pwd = _txtSmbPass.Password;
            await RunActionWithRefreshAsync($"Подключение SMB-принтера {unc}...", () => PrinterEngine.ConnectSmbPrinter(unc, usr, pwd, true));
        }

        /// <summary>
        /// Both driver handlers defer to dialog-driven install methods defined elsewhere in the
        /// class.
        /// </summary>
        private async void OnDriverInstall(object s, RoutedEventArgs e) => await InstallDriverFileDialogAsync();

        private async void OnDriverInstallFolder(object s, RoutedEventArgs e) => await InstallDriverFolderDialogAsync();
    }
}
