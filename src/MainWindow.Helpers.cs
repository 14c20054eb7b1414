/*
 * Partial-class helpers for the main window fill the online driver list and run file and folder
 * pickers that pass driver packages and profiles to DriverEngine and PrinterEngine. They report
 * progress and results through a shared activity banner and log, and build the styled controls
 * used across the window: pills, supply badges, KPI tiles, arc gauges, a brushed-metal brush,
 * plates and buttons. Banner and log updates go through Dispatcher.BeginInvoke, so callers on any
 * thread queue them and the UI thread runs them later. SetBusy stores a busy flag that AppendLog
 * reads to copy each message into the banner title. The static factories build new elements on
 * every call.
 */
using System;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Forms = System.Windows.Forms;
using Path = System.IO.Path;

namespace AuraPrint
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Rebuilds the list from _onlineDrivers on every call, clearing the panel first so that
        /// repeated searches replace the old rows instead of adding to them.
        /// </summary>
        private void RenderOnlineDrivers(string statusMsg)
        {
            _lblOnlineHint.Text = statusMsg;
            _onlineDriversPanel.Children.Clear();

            // An empty result shows a single hint line instead of rows and returns before the row
            // loop.
            if (_onlineDrivers.Count == 0)
            {
                _onlineDriversPanel.Children.Add(new TextBlock
                {
                    Text = "Ничего не найдено. Попробуйте другой запрос (например: Canon - Printer, HP - Printer, Kyocera) или установите драйвер с официального сайта.",
                    FontSize = 11.2, Foreground = B(ColTextMuted), Margin = new Thickness(4, 12, 4, 12)
                });
                return;
            }

            foreach (var drv in _onlineDrivers)
            {
                // Each row is a bordered two-column grid, with the driver text in the star-width
                // column and the install button in the auto-width column.
                var row = new Border
                {
                    Background = B(ColRowBg), BorderBrush = B(ColHairline), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(10, 7, 10, 7), Margin = new Thickness(0, 0, 0, 5)
                };
                var rgd = new Grid();
                rgd.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                rgd.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var left = new StackPanel();
                // The title is trimmed with an ellipsis because the star column shrinks while the
                // button column keeps its natural width.
                left.Children.Add(new TextBlock { Text = drv.Title, FontSize = 11.6, FontWeight = FontWeights.SemiBold, Foreground = B(ColInk), TextTrimming = TextTrimming.CharacterEllipsis });
                // A null or empty date is shown as a dash, so the separators stay in place.
                left.Children.Add(new TextBlock
                {
                    Text = drv.Source + "  ·  Дата: " + (string.IsNullOrEmpty(drv.Date) ? "—" : drv.Date) + "  ·  " + drv.SizeOrVersion,
                    FontSize = 10.2, FontFamily = new FontFamily("Consolas"), Foreground = B(ColTextMuted)
                });
                // Puts the text stack in column 0 and the button in column 1 of the row grid.
                Grid.SetColumn(left, 0);
                rgd.Children.Add(left);

                var btnInstall = MakeAluminumButton(IcoDownload, "Установить", 26, 6);
                // Each click handler gets the driver of its own row through this per-iteration
                // local.
                var captured = drv;
                btnInstall.Click += (s, e) => OnInstallDrv(s, e, captured);
                Grid.SetColumn(btnInstall, 1);
                rgd.Children.Add(btnInstall);

                row.Child = rgd;
                _onlineDriversPanel.Children.Add(row);
            }
        }

        private async Task InstallDriverFileDialogAsync()
        {
            // Only .inf files can be picked, and the dialog refuses names of files that do not
            // exist.
            var ofd = new Microsoft.Win32.OpenFileDialog { Title = "Выберите INF-файл драйвера", Filter = "Драйвер принтера (*.inf)|*.inf", CheckFileExists = true };
            if (ofd.ShowDialog() != true) return;
            // The path is copied into a local before the lambda, so the deferred action uses the
            // file chosen here.
            string pick = ofd.FileName;
            await RunActionWithRefreshAsync("Внедрение пакета драйвера", () => DriverEngine.InstallDriverFromPath(pick, "", false));
        }

        private async Task InstallDriverFolderDialogAsync()
        {
            // The folder dialog is disposed when the using block ends, which includes the early
            // returns.
            using (var dlg = new Forms.FolderBrowserDialog { Description = "Выберите папку со всеми компонентами драйвера (.inf и .cat)", ShowNewFolderButton = false })
            {
                if (dlg.ShowDialog() != Forms.DialogResult.OK) return;
                string picked = dlg.SelectedPath;

                // Searches every subfolder for .inf files; if none are found, it warns and stops
                // before anything is copied.
                var infFiles = Directory.GetFiles(picked, "*.inf", SearchOption.AllDirectories);
                if (infFiles.Length == 0)
                {
                    MessageBox.Show("Файл с расширением .inf в выбранной папке не найден.", AppMeta.AppTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The staging folder has a fixed name under the temp path and is deleted and
                // recreated on each run, so files from an earlier pick never mix with this one.
                string target = Path.Combine(Path.GetTempPath(), "AURAPrint_LocalDrivers");
                if (Directory.Exists(target)) Directory.Delete(target, true);
                Directory.CreateDirectory(target);
                
                // Copies the whole picked tree, every file type included, and keeps the relative
                // layout, because the .inf may refer to .cat and other files beside it.
                foreach (var file in Directory.GetFiles(picked, "*.*", SearchOption.AllDirectories))
                {
                    // The relative part is cut off after the picked path with any trailing
                    // separator removed. For example, picked "C:\Drv\" trims to "C:\Drv" (length
                    // 6), so "C:\Drv\x64\a.inf" gives "\x64\a.inf", which is appended to the
                    // staging folder.
                    string dest = target + file.Substring(picked.TrimEnd(Path.DirectorySeparatorChar).Length);
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    File.Copy(file, dest, true);
                }

                // Only the first .inf returned by the search is installed, using the path of its
                // copy in the staging folder rather than the original.
                string targetInf = target + infFiles[0].Substring(picked.TrimEnd(Path.DirectorySeparatorChar).Length);
                await RunActionWithRefreshAsync("Внедрение драйвера из каталога", () => DriverEngine.InstallDriverFromPath(targetInf, "", false));
            }
        }

        private void ExportProfileDialog()
        {
            var sfd = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Экспорт профиля AURAPrint",
                FileName = "AURAPrint_Profile.json",
                Filter = "Профиль AURAPrint|*.json"
            };
            if (sfd.ShowDialog() != true) return;
            // The export runs on the UI thread, and its Ok flag and message go straight to the
            // result banner.
            var result = PrinterEngine.ExportProfile(sfd.FileName);
            ShowBannerResult(result.Ok, result.Message);
        }

        private async Task ImportProfileDialogAsync()
        {
            var ofd = new Microsoft.Win32.OpenFileDialog { Title = "Импорт профиля AURAPrint", Filter = "Профиль AURAPrint|*.json" };
            if (ofd.ShowDialog() != true) return;
            string pick = ofd.FileName;
            // The import runs through RunActionWithRefreshAsync, like the driver installs.
            await RunActionWithRefreshAsync("Восстановление парка", () => PrinterEngine.ImportAndApplyProfile(pick));
        }

        /// <summary>Обновляет диагностический паспорт в поле вкладки «Ремонт и Сторож».</summary>
        private async Task LoadDiagnosticsTextAsync()
        {
            // The placeholder text shows before the slow build. That build runs on the thread
            // pool, and the await resumes on the UI thread, so the text box can be assigned
            // afterwards.
            _txtDiagBox.Text = "Обработка...";
            string result = await Task.Run(() => PrinterEngine.BuildFullDiagnosticText());
            _txtDiagBox.Text = result;
            AppendLog("Диагностика обновлена.");
        }

        private void LoadWatchdogLogText()
        {
            // Reads the whole log file into the shared diagnostics box; if the file does not
            // exist, a note naming its path is shown instead.
            if (File.Exists(AppMeta.LogPath))
            {
                _txtDiagBox.Text = File.ReadAllText(AppMeta.LogPath);
            }
            else
            {
                _txtDiagBox.Text = "Журнал сторожа пока пуст (" + AppMeta.LogPath + ").";
            }
        }

        private void SaveWindowPng(string path)
        {
            // Falls back to 96 DPI when the window has no presentation source yet. Otherwise it
            // scales by the device transform; for example, at 150% scaling M11 is 1.5, so dpiX is
            // 144 and an 800-unit-wide window becomes a 1200-pixel bitmap.
            double dpiX = 96, dpiY = 96;
            var source = System.Windows.PresentationSource.FromVisual(this);
            if (source != null && source.CompositionTarget != null)
            {
                dpiX = 96.0 * source.CompositionTarget.TransformToDevice.M11;
                dpiY = 96.0 * source.CompositionTarget.TransformToDevice.M22;
            }
            // The Math.Max floor keeps each pixel dimension at least 1, because RenderTargetBitmap
            // needs a positive size even when the window has not been measured.
            int pw = Math.Max(1, (int)Math.Round(this.ActualWidth * dpiX / 96.0));
            int ph = Math.Max(1, (int)Math.Round(this.ActualHeight * dpiY / 96.0));
            var bmp = new RenderTargetBitmap(pw, ph, dpiX, dpiY, PixelFormats.Pbgra32);
            bmp.Render(this);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(bmp));
            // File.Create overwrites an existing file at the path, and the stream is closed once
            // the PNG is written.
            using (var fs = File.Create(path))
            {
                enc.Save(fs);
            }
        }

        /// <summary>
        /// Because the flag and visuals are set inside the queued action, _isBusyNow changes only
        /// when the dispatcher runs it, not when SetBusy returns.
        /// </summary>
        private void SetBusy(bool busy, string title = null, bool keepBanner = false)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _isBusyNow = busy;
                // Busy mode shows an indeterminate bar, a dotted percentage, a bronze LED and no
                // close button. The title changes only when a non-empty title is given, so
                // otherwise the previous text stays.
                if (busy)
                {
                    _activityBanner.Visibility = Visibility.Visible;
                    _globalProgress.Visibility = Visibility.Visible;
                    _globalProgress.IsIndeterminate = true;
                    _lblProgressPct.Visibility = Visibility.Visible;
                    _lblProgressPct.Text = "•••";
                    _btnBannerClose.Visibility = Visibility.Collapsed;
                    _bannerLed.Fill = B(ColBronze);
                    if (!string.IsNullOrEmpty(title)) _lblProgressTitle.Text = title;
                }
                else
                {
                    // Ending busy mode normally hides the banner. With keepBanner it stays visible
                    // in the result style, without progress and with a close button, so a result
                    // shown through ShowBannerResult is not removed.
                    if (!keepBanner) _activityBanner.Visibility = Visibility.Collapsed;
                    else
                    {
                        _globalProgress.Visibility = Visibility.Collapsed;
                        _lblProgressPct.Visibility = Visibility.Collapsed;
                        _btnBannerClose.Visibility = Visibility.Visible;
                    }
                }
            }));
        }

        private void ShowBannerResult(bool ok, string message)
        {
            // Puts the banner into result mode: progress parts hidden, close button shown, LED
            // green or red depending on ok, and the message used as the title.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _activityBanner.Visibility = Visibility.Visible;
                _globalProgress.Visibility = Visibility.Collapsed;
                _lblProgressPct.Visibility = Visibility.Collapsed;
                _btnBannerClose.Visibility = Visibility.Visible;
                _bannerLed.Fill = B(ok ? ColLedGreen : ColLedRed);
                _lblProgressTitle.Text = message;
            }));
        }

        private void AppendLog(string msg)
        {
            // The timestamp is taken when AppendLog is called rather than when the queued action
            // runs, so the log line keeps the moment of the call in "[HH:mm:ss] message" form.
            string line = "[" + DateTime.Now.ToString("HH:mm:ss") + "] " + msg;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // The null checks let logging run before these controls have been created.
                if (_lblLastLog != null) _lblLastLog.Text = msg;
                // While busy, each message also replaces the banner title, which makes the banner
                // show the latest step of the running action.
                if (_isBusyNow && _lblProgressTitle != null) _lblProgressTitle.Text = msg;
                if (_txtLog != null)
                {
                    _txtLog.AppendText(line + Environment.NewLine);
                    _txtLog.ScrollToEnd();
                }
            }));
        }

        /// <summary>
        /// Expects the label to sit directly inside a Border. Empty or null text hides that border
        /// and leaves the old text in place; if the parent is not a Border, only the text is
        /// changed.
        /// </summary>
        private static void SetBadge(TextBlock tb, string text)
        {
            if (tb == null) return;
            var border = tb.Parent as Border;
            if (string.IsNullOrEmpty(text))
            {
                if (border != null) border.Visibility = Visibility.Collapsed;
            }
            else
            {
                tb.Text = text;
                if (border != null) border.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Puts the label in column 0 and the control in column 1 of the given row; the caller
        /// supplies a grid that already has those rows and columns.
        /// </summary>
        private static void AddFormRow(Grid g, int row, string label, UIElement ctrl)
        {
            var lbl = new TextBlock { Text = label, FontSize = 11.2, Foreground = B(ColTextMuted), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 6) };
            Grid.SetRow(lbl, row); Grid.SetColumn(lbl, 0);
            Grid.SetRow(ctrl, row); Grid.SetColumn(ctrl, 1);
            g.Children.Add(lbl);
            g.Children.Add(ctrl);
        }

        /// <summary>
        /// The bg, border and fg strings are each passed to B for the pill's background, outline
        /// and text.
        /// </summary>
        private static Border MakePill(string text, string bg, string border, string fg)
        {
            return new Border
            {
                Background = B(bg), BorderBrush = B(border), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(5),
                Padding = new Thickness(6, 1, 6, 1), Margin = new Thickness(7, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock { Text = text, FontSize = 8.8, FontFamily = new FontFamily("Consolas"), FontWeight = FontWeights.Bold, Foreground = B(fg) }
            };
        }

        private static Border BuildSupplyBadge(IppSupplyInfo s)
        {
            // The lower-cased name is checked in the order black, cyan, magenta, yellow, waste,
            // and the first match wins. Any other name is used as given and cut to 14 characters.
            string n = (s.Name ?? "").ToLowerInvariant();
            string shortName = n.Contains("black") ? "Чёрный" : n.Contains("cyan") ? "Cyan" : n.Contains("magenta") ? "Magenta" : n.Contains("yellow") ? "Yellow" : n.Contains("waste") ? "Отработка" : (s.Name ?? "").Length > 14 ? s.Name.Substring(0, 14) : s.Name;
            // The level is clamped to 0–100; for example, -3 shows as 0% and 120 as 100%.
            int pct = s.Level < 0 ? 0 : s.Level > 100 ? 100 : s.Level;
            // The bar is red at 15% or less, bronze from 16% to 35%, and graphite above that.
            string barColor = pct <= 15 ? ColLedRed : (pct <= 35 ? ColBronze : ColGraphite1);

            var sp = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            sp.Children.Add(new TextBlock { Text = shortName, FontSize = 9.6, FontWeight = FontWeights.SemiBold, Foreground = B(ColTextMuted), Margin = new Thickness(0, 0, 5, 0), VerticalAlignment = VerticalAlignment.Center });
            var trackB = new Border { Width = 38, Height = 6, Background = B(ColHairline), CornerRadius = new CornerRadius(3), Margin = new Thickness(0, 0, 5, 0), VerticalAlignment = VerticalAlignment.Center };
            // The fill width is 38 × pct / 100 with a 3-unit floor; for example, 50% gives 19, and
            // 0% still shows a 3-unit sliver.
            trackB.Child = new Border { Width = Math.Max(3, 38 * pct / 100.0), Height = 6, Background = B(barColor), CornerRadius = new CornerRadius(3), HorizontalAlignment = HorizontalAlignment.Left };
            sp.Children.Add(trackB);
            sp.Children.Add(new TextBlock { Text = pct + "%", FontSize = 9.4, FontFamily = new FontFamily("Consolas"), FontWeight = FontWeights.Bold, Foreground = B(pct <= 15 ? ColLedRed : ColInk), VerticalAlignment = VerticalAlignment.Center });

            // The tooltip shows the full supply name with the clamped percentage, because the
            // label may be shortened.
            return new Border { Background = B(ColWhite), BorderBrush = B(ColHairline), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Padding = new Thickness(7, 3, 7, 3), Margin = new Thickness(0, 0, 6, 4), ToolTip = s.Name + ": " + pct + "%", Child = sp };
        }

        /// <summary>
        /// The value TextBlock is returned through the out parameter so the caller can update the
        /// number later; it starts as a dash.
        /// </summary>
        private static Grid MakeKpiTile(string caption, out TextBlock valueText, Thickness margin)
        {
            var stack = new StackPanel();
            stack.Children.Add(new TextBlock { Text = caption, FontSize = 8.8, FontWeight = FontWeights.Bold, Foreground = B(ColTextDim) });
            valueText = new TextBlock { Text = "—", FontSize = 17, FontWeight = FontWeights.ExtraBold, Foreground = B(ColInk), Margin = new Thickness(0, 2, 0, 0) };
            stack.Children.Add(valueText);
            return MakeCeramicPlate(stack, 10, new Thickness(12, 9, 12, 9), margin);
        }

        private static System.Windows.Media.Geometry BuildArcGeometry(double cx, double cy, double r, int percent)
        {
            // The percent is clamped to 2–99.5. At 100 the arc's start and end points would be the
            // same and the ArcSegment would draw nothing; the floor of 2 keeps a visible stub.
            double clamped = Math.Max(2, Math.Min(99.5, percent));
            double angle = (clamped / 100.0) * 2.0 * Math.PI;
            // The arc starts at the top of the circle and runs clockwise in screen coordinates.
            // For 75%, the angle is 1.5π, so the end lands at (cx − r, cy) and the large-arc flag
            // is set because 75 > 50.
            double startAngle = -Math.PI / 2.0;
            double endAngle = startAngle + angle;
            var start = new Point(cx + r * Math.Cos(startAngle), cy + r * Math.Sin(startAngle));
            var end = new Point(cx + r * Math.Cos(endAngle), cy + r * Math.Sin(endAngle));

            var figure = new PathFigure { StartPoint = start, IsClosed = false };
            figure.Segments.Add(new ArcSegment(end, new Size(r, r), 0, clamped > 50, SweepDirection.Clockwise, true));
            return new PathGeometry { Figures = { figure } };
        }

        private static System.Windows.Media.ImageSource LoadEmbeddedIcon()
        {
            try
            {
                var asm = Assembly.GetExecutingAssembly();
                // The resource is looked up by this exact manifest name; if it is not found, the
                // method returns null.
                using (var stream = asm.GetManifestResourceStream("aura_print_emblem.png"))
                {
                    if (stream == null) return null;
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    bmp.StreamSource = stream;
                    // OnLoad decodes the image during EndInit, so the stream can be closed when
                    // the using block ends. Freeze makes the bitmap usable from other threads.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.EndInit();
                    bmp.Freeze();
                    return bmp;
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Builds a 320×256 opaque texture of horizontal grain over a vertical gradient. The fixed
        /// seed makes every call with the same arguments produce the same pixels.
        /// </summary>
        private static Brush CreateBrushedTitaniumBrush(int topLum, int midLum, int botLum, int grainAmp)
        {
            int W = 320, H = 256;
            var wb = new WriteableBitmap(W, H, 96, 96, PixelFormats.Bgra32, null);
            byte[] px = new byte[W * H * 4];
            var rng = new Random(7331);

            int[] rowOffsets = new int[H];
            // One random offset in [-grainAmp, grainAmp] per row is added to every pixel of that
            // row, which produces horizontal streaks.
            for (int y = 0; y < H; y++) rowOffsets[y] = rng.Next(-grainAmp, grainAmp + 1);

            for (int y = 0; y < H; y++)
            {
                double ny = (double)y / (H - 1);
                // Interpolates from topLum to midLum over the upper half and from midLum to botLum
                // over the lower half; at ny = 0.25, the value is topLum + (midLum − topLum) ×
                // 0.5.
                double vGrad = ny < 0.5 ? topLum + (midLum - topLum) * (ny * 2.0) : midLum + (botLum - midLum) * ((ny - 0.5) * 2.0);
                // Adds a Gaussian highlight centred at 22% of the height with a peak of +9,
                // falling to about +3.3 at 0.14 away from the centre.
                double spot = Math.Exp(-Math.Pow((ny - 0.22) / 0.14, 2.0)) * 9.0;
                double rOff = rowOffsets[y];

                for (int x = 0; x < W; x++)
                {
                    double nx = (double)x / (W - 1);
                    // A sine ripple of ±1.3 that shifts phase by 0.37 radians per row, so the rows
                    // do not line up exactly.
                    double wave = Math.Sin(nx * Math.PI * 2.0 + y * 0.37) * 1.3;
                    int L = (int)Math.Round(vGrad + spot + rOff + wave);
                    // Clamping to 3–253 keeps L − 2 and L + 1 inside the byte range before the
                    // channels are written.
                    if (L < 3) L = 3; if (L > 253) L = 253;

                    int o = (y * W + x) * 4;
                    // The bytes are in Bgra32 order: blue is L − 2, green is L and red is L + 1,
                    // which gives a slightly warm gray; alpha is always 255.
                    px[o] = (byte)(L - 2);
                    px[o + 1] = (byte)(L);
                    px[o + 2] = (byte)(L + 1 >= 255 ? 255 : L + 1);
                    px[o + 3] = 255;
                }
            }
            // The stride is W × 4 bytes because each Bgra32 pixel takes four bytes.
            wb.WritePixels(new Int32Rect(0, 0, W, H), px, W * 4, 0);
            wb.Freeze();

            // The brush stretches the texture to fill each element it paints, and it is frozen so
            // it can be shared.
            var bg = new ImageBrush(wb) { Stretch = Stretch.Fill };
            bg.Freeze();
            return bg;
        }

        private static Grid MakeCeramicPlate(UIElement content, double radius, Thickness padding, Thickness margin)
        {
            // Two stacked layers are used. The back border carries only the drop shadow and
            // ignores hit testing, and the front border holds the gradient, edge and content, so
            // the content is not rendered through the shadow effect.
            var wrap = new Grid { Margin = margin, SnapsToDevicePixels = true };
            wrap.Children.Add(new Border
            {
                Background = B(ColWhite), CornerRadius = new CornerRadius(radius), IsHitTestVisible = false,
                Effect = new DropShadowEffect { Color = (Color)ColorConverter.ConvertFromString("#1A1918"), BlurRadius = 13, ShadowDepth = 2, Opacity = 0.08 }
            });
            wrap.Children.Add(new Border
            {
                Background = MakeVertGrad(ColWhite, "#F9F7F4"),
                BorderBrush = MakeTopHighlightBorder(ColWhite, "#D1CCC4"),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(radius), Padding = padding, SnapsToDevicePixels = true, Child = content
            });
            return wrap;
        }

        private static Viewbox MakeVectorIcon(string pathData, string strokeHex, double size, Thickness margin = default(Thickness))
        {
            // The path data is drawn in a 24×24 canvas that the Viewbox scales to the requested
            // size; invalid path data makes Geometry.Parse throw.
            var geom = System.Windows.Media.Geometry.Parse(pathData);
            var p = new System.Windows.Shapes.Path { Data = geom, Stroke = B(strokeHex), StrokeThickness = 1.9, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round };
            var canvas = new Canvas { Width = 24, Height = 24 };
            canvas.Children.Add(p);
            return new Viewbox { Width = size, Height = size, Child = canvas, Margin = margin, VerticalAlignment = VerticalAlignment.Center };
        }

        /// <summary>
        /// The label is returned through the out parameter so the caller can change the button text
        /// later; the icon is added only when a path is given.
        /// </summary>
        private static Button MakeBronzeObsidianButton(string icoPath, string text, double height, double radius, out TextBlock lbl)
        {
            var btn = new Button { Cursor = Cursors.Hand, Height = height, Padding = new Thickness(15, 0, 15, 0), Background = MakeVertGrad("#AD7B43", "#835729"), BorderBrush = MakeTopHighlightBorder("#CFA26F", "#5F3E1C"), BorderThickness = new Thickness(1), Foreground = B(ColWhite), FontWeight = FontWeights.Bold, FontSize = 11.8, VerticalAlignment = VerticalAlignment.Center };
            var sp = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            if (!string.IsNullOrEmpty(icoPath)) sp.Children.Add(MakeVectorIcon(icoPath, "#FFF8EE", 13.5, new Thickness(0, 0, 6, 0)));
            lbl = new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center }; sp.Children.Add(lbl); btn.Content = sp;
            ApplySmoothButtonTemplate(btn, radius, true, "#5F3E1C", 0.22); return btn;
        }

        /// <summary>
        /// Same layout as the bronze button, with graphite colours and the template's default
        /// shadow arguments.
        /// </summary>
        private static Button MakeGraphiteButton(string icoPath, string text, double height, double radius, out TextBlock lbl)
        {
            var btn = new Button { Cursor = Cursors.Hand, Height = height, Padding = new Thickness(12, 0, 12, 0), Background = MakeVertGrad(ColGraphite1, ColGraphite2), BorderBrush = MakeTopHighlightBorder("#5C5852", "#0E0D0C"), BorderThickness = new Thickness(1), Foreground = B(ColWhite), FontWeight = FontWeights.SemiBold, FontSize = 11.4, VerticalAlignment = VerticalAlignment.Center };
            var sp = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            if (!string.IsNullOrEmpty(icoPath)) sp.Children.Add(MakeVectorIcon(icoPath, "#ECE8E1", 12.5, new Thickness(0, 0, 6, 0)));
            lbl = new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center }; sp.Children.Add(lbl); btn.Content = sp;
            ApplySmoothButtonTemplate(btn, radius, true); return btn;
        }

        /// <summary>
        /// With empty text, only the icon is shown and its right margin is dropped so it stays
        /// centred; this factory gives no label back to the caller.
        /// </summary>
        private static Button MakeAluminumButton(string icoPath, string text, double height, double radius)
        {
            var btn = new Button { Cursor = Cursors.Hand, Height = height, Padding = new Thickness(10, 0, 10, 0), Background = MakeVertGrad(ColWhite, "#EAE7E2"), BorderBrush = MakeTopHighlightBorder(ColWhite, "#C4BFB7"), BorderThickness = new Thickness(1), Foreground = B(ColInk), FontWeight = FontWeights.SemiBold, FontSize = 11.1, VerticalAlignment = VerticalAlignment.Center };
            var sp = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            if (!string.IsNullOrEmpty(icoPath)) sp.Children.Add(MakeVectorIcon(icoPath, "#4A4640", 12, string.IsNullOrEmpty(text) ? new Thickness(0) : new Thickness(0, 0, 5, 0)));
            if (!string.IsNullOrEmpty(text)) sp.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
            btn.Content = sp;
            ApplySmoothButtonTemplate(btn, radius); return btn;
        }

        /// <summary>
        /// A transparent 26×26 title-bar button whose symbol is tinted red when isClose is set and
        /// muted otherwise.
        /// </summary>
        private static Button MakeWinBtn(string sym, bool isClose = false)
        {
            var btn = new Button { Content = sym, Width = 26, Height = 26, Margin = new Thickness(1, 0, 0, 0), Cursor = Cursors.Hand, Background = Brushes.Transparent, BorderBrush = Brushes.Transparent, Foreground = B(isClose ? ColLedRed : ColTextMuted), FontSize = 11, FontWeight = FontWeights.Bold };
            ApplySmoothButtonTemplate(btn, 6); return btn;
        }
    }
}
