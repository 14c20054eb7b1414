/*
 * Finds, downloads, installs and applies printer drivers on Windows, mostly by running PowerShell
 * and pnputil through PrinterEngine helpers. Candidates come from a scraped Microsoft Update
 * Catalog search, a Windows Update Agent query, or a local file or folder. Catalog and local
 * packages both end in InstallDriverFromPath, which dispatches by file type to
 * InstallFromDirectory and InstallInfFiles. Those steps share a caller-owned details list that
 * each one appends to. They also share a snapshot of driver names taken before installing, so
 * newly added drivers are found afterwards by set difference. ParseInfModels supplies model names,
 * PickBestDriver picks one by the printer-name hint, and SwitchPrinterDriver binds the result to a
 * print queue when asked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace AuraPrint
{
    public static class DriverEngine
    {
        /// <summary>
        /// The static constructor runs before the first use of any member, so every web request
        /// made here goes out with TLS 1.0, 1.1 and 1.2 enabled process-wide on
        /// ServicePointManager. If the platform rejects the setting, the exception is ignored and
        /// the default stays in place.
        /// </summary>
        static DriverEngine()
        {
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12; } catch { }
        }

        /// <summary>
        /// Maps a free-text model hint to a (label, URL) pair for a vendor support page. Matching
        /// is a case-insensitive substring search, checked in the order written, so the first group
        /// whose keyword appears wins. A null or unmatched hint falls through to the catalog entry
        /// at the end.
        /// </summary>
        public static Tuple<string, string> GetVendorPortal(string modelHint)
        {
            string mm = (modelHint ?? "").ToLowerInvariant();
            // Keywords match anywhere in the lowered hint, including inside longer words, so a
            // hint that also holds another group's keyword still lands here because this group is
            // checked first.
            if (mm.Contains("canon") || mm.Contains("ir c") || mm.Contains("ir-adv") || mm.Contains("c3326") || mm.Contains("mf") || mm.Contains("lbp"))
                return Tuple.Create("Официальный сайт Canon (Generic Plus UFR II x64)", "https://www.canon-europe.com/support/business/products/office-printers/imagerunner/");
            if (mm.Contains("hp") || mm.Contains("laserjet") || mm.Contains("officejet") || mm.Contains("deskjet"))
                return Tuple.Create("Официальный сайт HP (Universal Print Driver)", "https://support.hp.com/drivers/printers");
            if (mm.Contains("kyocera") || mm.Contains("ecosys") || mm.Contains("taskalfa"))
                return Tuple.Create("Официальный сайт Kyocera (KX Driver)", "https://www.kyoceradocumentsolutions.eu/en/support/downloads.html");
            if (mm.Contains("brother") || mm.Contains("mfc-") || mm.Contains("hl-") || mm.Contains("dcp-"))
                return Tuple.Create("Официальный сайт Brother Support", "https://support.brother.com/");
            if (mm.Contains("epson"))
                return Tuple.Create("Официальный сайт Epson Support", "https://www.epson.eu/support");
            if (mm.Contains("xerox") || mm.Contains("workcentre") || mm.Contains("versalink"))
                return Tuple.Create("Официальный сайт Xerox Global Driver", "https://www.support.xerox.com/");
            if (mm.Contains("ricoh"))
                return Tuple.Create("Официальный сайт Ricoh Support", "https://support.ricoh.com/");
            if (mm.Contains("pantum"))
                return Tuple.Create("Официальный сайт Pantum Drivers", "https://global.pantum.com/support/download/driver/");

            return Tuple.Create("Microsoft Update Catalog (WHQL)", "https://www.catalog.update.microsoft.com/");
        }

        /// <summary>
        /// Lists drivers registered with the spooler. A nonzero status, empty output or parse error
        /// yields an empty list rather than an exception, so callers such as the before/after
        /// snapshots in InstallDriverFromPath see "no drivers" on failure.
        /// </summary>
        public static List<InstalledDriverInfo> GetInstalledDrivers()
        {
            List<InstalledDriverInfo> results = new List<InstalledDriverInfo>();
            // @() together with -InputObject makes PowerShell emit a JSON array even for zero or
            // one driver.
            string ps = "$items = @(Get-PrinterDriver -ErrorAction SilentlyContinue | Select-Object Name, Manufacturer, MajorVersion, DriverVersion, PrinterEnvironment)\r\nConvertTo-Json -InputObject $items -Depth 3";
            Tuple<int, string, string> ex = PrinterEngine.RunPowerShell(ps, 15000);
            if (ex.Item1 != 0 || string.IsNullOrWhiteSpace(ex.Item2)) return results;

            try
            {
                string json = ex.Item2.Trim();
                // A lone JSON object is still wrapped in brackets, so the deserializer always
                // receives a list.
                if (json.StartsWith("{")) json = "[" + json + "]";

                // 4194304 is 4 × 1024 × 1024, which allows up to 4 Mi characters of JSON text.
                JavaScriptSerializer ser = new JavaScriptSerializer { MaxJsonLength = 4194304 };
                List<Dictionary<string, object>> raw = ser.Deserialize<List<Dictionary<string, object>>>(json);
                if (raw != null)
                {
                    foreach (Dictionary<string, object> item in raw)
                    {
                        // Missing or null properties become empty strings and MajorVersion becomes
                        // 0, so partial objects still produce an entry.
                        results.Add(new InstalledDriverInfo
                        {
                            Name = item.ContainsKey("Name") && item["Name"] != null ? item["Name"].ToString() : "",
                            Manufacturer = item.ContainsKey("Manufacturer") && item["Manufacturer"] != null ? item["Manufacturer"].ToString() : "",
                            Version = item.ContainsKey("DriverVersion") && item["DriverVersion"] != null ? item["DriverVersion"].ToString() : "",
                            Environment = item.ContainsKey("PrinterEnvironment") && item["PrinterEnvironment"] != null ? item["PrinterEnvironment"].ToString() : "",
                            MajorVersion = item.ContainsKey("MajorVersion") && item["MajorVersion"] != null ? Convert.ToInt32(item["MajorVersion"]) : 0
                        });
                    }
                }
            }
            catch { }
            // Sorted by name with the default culture-aware string comparer.
            return results.OrderBy(x => x.Name).ToList();
        }

        /// <summary>
        /// Scrapes the catalog's search results page. statusMsg is set on every path: a prompt for
        /// empty input, a count on success, or the exception message. If an exception occurs
        /// partway through, the entries gathered so far are still returned.
        /// </summary>
        public static List<OnlineDriverItem> SearchMicrosoftCatalog(string query, out string statusMsg)
        {
            List<OnlineDriverItem> results = new List<OnlineDriverItem>();
            query = (query ?? "").Trim();
            if (string.IsNullOrEmpty(query))
            {
                statusMsg = "Введите запрос (например: Canon - Printer, HP - Printer, Kyocera).";
                return results;
            }

            try
            {
                // The query is percent-encoded, so spaces and symbols survive in the URL.
                string searchUrl = "https://www.catalog.update.microsoft.com/Search.aspx?q=" + Uri.EscapeDataString(query);
                string html = DownloadString(searchUrl, 20000);

                // Each result row has an id made of a 36-character GUID, then "_R" and a row
                // number. Group 1 captures the GUID and group 2 the row's inner HTML. Singleline
                // lets ".*?" span line breaks inside a row.
                MatchCollection rows = Regex.Matches(html, "<tr[^>]*id=\"([0-9a-f-]{36})_R\\d+\"[^>]*>(.*?)</tr>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
                foreach (Match row in rows)
                {
                    string uid = row.Groups[1].Value;
                    string tr = row.Groups[2].Value;
                    MatchCollection tds = Regex.Matches(tr, "<td[^>]*>(.*?)</td>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
                    // Rows with fewer than seven cells are skipped. Cells 1, 4 and 6 supply the
                    // title, date and size.
                    if (tds.Count >= 7)
                    {
                        // The size cell loses a trailing whitespace-separated run of four or more
                        // digits, so "abc 12345" becomes "abc".
                        results.Add(new OnlineDriverItem
                        {
                            Source = "Microsoft Catalog",
                            Id = uid,
                            Title = CleanHtml(tds[1].Groups[1].Value),
                            Date = CleanHtml(tds[4].Groups[1].Value),
                            SizeOrVersion = Regex.Replace(CleanHtml(tds[6].Groups[1].Value), "\\s+\\d{4,}$", "").Trim()
                        });
                    }
                    // The check follows the add, so at most 25 entries are kept.
                    if (results.Count >= 25) break;
                }

                // Fallback for when the row layout yields nothing: links that call
                // goToDetails('<guid>') give only an id and a title, with an empty date and a
                // fixed "WHQL" tag.
                if (results.Count == 0)
                {
                    MatchCollection entries = Regex.Matches(html, "goToDetails\\(['\"]([0-9a-f-]{36})['\"]\\)[^>]*>(.*?)</a>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
                    foreach (Match e in entries)
                    {
                        results.Add(new OnlineDriverItem
                        {
                            Source = "Microsoft Catalog",
                            Id = e.Groups[1].Value,
                            Title = CleanHtml(e.Groups[2].Value),
                            Date = "",
                            SizeOrVersion = "WHQL"
                        });
                        if (results.Count >= 25) break;
                    }
                }

                statusMsg = "Microsoft Update Catalog («" + query + "»): найдено пакетов — " + results.Count;
            }
            catch (Exception ex)
            {
                statusMsg = "Ошибка запроса к Microsoft Update Catalog: " + ex.Message;
            }
            return results;
        }

        /// <summary>
        /// Asks the Windows Update Agent for driver updates that are not installed. It keeps those
        /// whose combined title, class, manufacturer and model text matches a print-related keyword
        /// pattern. The search can be slow, hence the 90-second limit.
        /// </summary>
        public static List<OnlineDriverItem> CheckWindowsUpdateDrivers(out string statusMsg)
        {
            List<OnlineDriverItem> results = new List<OnlineDriverItem>();
            // $ErrorActionPreference 'Stop' makes a failing COM or search call end the script
            // instead of continuing with partial data.
            string ps = "$ErrorActionPreference = 'Stop'\r\n" +
                        "$session = New-Object -ComObject Microsoft.Update.Session\r\n" +
                        "$searcher = $session.CreateUpdateSearcher()\r\n" +
                        "$res = $searcher.Search(\"IsInstalled=0 and Type='Driver'\")\r\n" +
                        "$items = New-Object System.Collections.Generic.List[object]\r\n" +
                        "foreach ($u in $res.Updates) {\r\n" +
                        "  $blob = ($u.Title + ' ' + $u.DriverClass + ' ' + $u.DriverManufacturer + ' ' + $u.DriverModel).ToLower()\r\n" +
                        "  if ($blob -match 'print|canon|kyocera|brother|epson|xerox|ricoh|pantum|hp ') {\r\n" +
                        "    $items.Add([PSCustomObject]@{ Id = $u.Identity.UpdateID; Title = $u.Title; Date = if ($u.DriverVerDate) { $u.DriverVerDate.ToString('yyyy-MM-dd') } else { '' }; Size = ([math]::Round($u.MaxDownloadSize / 1MB, 1).ToString() + ' МБ') })\r\n" +
                        "  }\r\n}\r\n" +
                        "ConvertTo-Json -InputObject @($items) -Depth 3";

            Tuple<int, string, string> ex = PrinterEngine.RunPowerShell(ps, 90000);
            // The error text comes from the third tuple item, or from the second when the third is
            // empty.
            if (ex.Item1 != 0)
            {
                statusMsg = "Ошибка Windows Update: " + (string.IsNullOrEmpty(ex.Item3) ? ex.Item2 : ex.Item3);
                return results;
            }

            try
            {
                string json = (ex.Item2 ?? "").Trim();
                // Empty output or the literal "null" means no matching updates and leaves the list
                // empty.
                if (!string.IsNullOrEmpty(json) && json != "null")
                {
                    if (json.StartsWith("{")) json = "[" + json + "]";
                    JavaScriptSerializer jser = new JavaScriptSerializer();
                    List<Dictionary<string, object>> raw = jser.Deserialize<List<Dictionary<string, object>>>(json);
                    if (raw != null)
                    {
                        // The item["Id"] style lookups throw if a key is absent. The catch turns
                        // that into a parse-error status and keeps the entries already added.
                        foreach (Dictionary<string, object> item in raw)
                            results.Add(new OnlineDriverItem
                            {
                                Source = "Windows Update",
                                Id = Convert.ToString(item["Id"] ?? ""),
                                Title = Convert.ToString(item["Title"] ?? ""),
                                Date = Convert.ToString(item["Date"] ?? ""),
                                SizeOrVersion = Convert.ToString(item["Size"] ?? "")
                            });
                    }
                }
                statusMsg = "Windows Update: найдено обновлений драйверов принтеров — " + results.Count;
            }
            catch (Exception ex2)
            {
                statusMsg = "Ошибка разбора ответа Windows Update: " + ex2.Message;
            }
            return results;
        }

        /// <summary>
        /// Installs one driver update by its UpdateID. The script runs the same search again,
        /// collects the matching update and accepts its EULA if needed. It then downloads and
        /// installs the update and prints "CODE:&lt;result&gt;|REBOOT:&lt;flag&gt;".
        /// </summary>
        public static ActionResult InstallWindowsUpdateDriver(string updateId)
        {
            // PsQuote embeds the caller's id as a PowerShell literal in the script text.
            string ps = "$ErrorActionPreference = 'Stop'\r\n" +
                        "$tid = " + PrinterEngine.PsQuote(updateId) + "\r\n" +
                        "$session = New-Object -ComObject Microsoft.Update.Session\r\n" +
                        "$res = $session.CreateUpdateSearcher().Search(\"IsInstalled=0 and Type='Driver'\")\r\n" +
                        "$col = New-Object -ComObject Microsoft.Update.UpdateColl\r\n" +
                        "foreach ($u in $res.Updates) { if ($u.Identity.UpdateID -eq $tid) { if (-not $u.EulaAccepted) { $u.AcceptEula() }; $col.Add($u) | Out-Null } }\r\n" +
                        "if ($col.Count -eq 0) { throw 'Update not found' }\r\n" +
                        "$dl = $session.CreateUpdateDownloader(); $dl.Updates = $col; $dl.Download() | Out-Null\r\n" +
                        "$in = $session.CreateUpdateInstaller(); $in.Updates = $col; $ir = $in.Install()\r\n" +
                        "Write-Output ('CODE:' + $ir.ResultCode + '|REBOOT:' + $ir.RebootRequired)";

            // Allows up to four minutes for the download and install together.
            Tuple<int, string, string> ex = PrinterEngine.RunPowerShell(ps, 240000);
            if (ex.Item1 == 0)
            {
                // In Windows Update Agent result codes, 2 means succeeded and 3 means succeeded
                // with errors. Any other code, or a nonzero status, falls through to the failure
                // result.
                if (ex.Item2.Contains("CODE:2") || ex.Item2.Contains("CODE:3"))
                {
                    AppMeta.AppendLogFile("Installed Windows Update driver " + updateId);
                    return ActionResult.Success("Драйвер успешно установлен через Windows Update!", ex.Item2);
                }
            }
            return ActionResult.Fail("Не удалось установить через Windows Update: " + (string.IsNullOrEmpty(ex.Item3) ? ex.Item2 : ex.Item3));
        }

        // =====================================================================
        // УСТАНОВКА ДРАЙВЕРА МАШИНЫ В WINDOWS
        // Скачивает официальный WHQL-пакет с Microsoft Update Catalog,
        // распаковывает его и регистрирует через pnputil в хранилище DriverStore
        // =====================================================================
        public static ActionResult InstallCatalogDriver(string uid, string targetPrinterName, bool autoBind, Action<string> progress = null)
        {
            try
            {
                // progress is optional, and each stage reports through it only when it is
                // supplied.
                if (progress != null) progress("Получение ссылки загрузки WHQL-пакета...");
                // The download dialog expects a form field holding a JSON array, with the update
                // id in both uidInfo and updateID. The whole array is percent-encoded as the field
                // value.
                string postData = "updateIDs=" + Uri.EscapeDataString("[{\"size\":0,\"languages\":\"\",\"uidInfo\":\"" + uid + "\",\"updateID\":\"" + uid + "\"}]");
                string dialog = PostForm("https://www.catalog.update.microsoft.com/DownloadDialog.aspx", postData, 20000);

                // Takes the first absolute URL in the dialog response that ends in .cab, .exe or
                // .msi.
                Match m = Regex.Match(dialog, "https?://[^\\s'\"<>]+\\.(?:cab|exe|msi)", RegexOptions.IgnoreCase);
                if (!m.Success)
                    return ActionResult.Fail("Прямая ссылка загрузки для выбранного пакета не найдена.");

                string dlUrl = m.Value;
                if (!Directory.Exists(AppMeta.DriversCacheDir)) Directory.CreateDirectory(AppMeta.DriversCacheDir);

                // The file name comes from the URL path with any query string removed. An empty
                // name falls back to "<uid>.cab". DownloadFile overwrites a cached file of the
                // same name.
                string fileName = Path.GetFileName(dlUrl.Split('?')[0]);
                if (string.IsNullOrEmpty(fileName)) fileName = uid + ".cab";
                string savePath = Path.Combine(AppMeta.DriversCacheDir, fileName);

                if (progress != null) progress("Скачивание официального пакета " + fileName + "...");
                using (WebClient wc = new WebClient())
                {
                    wc.Headers.Add("User-Agent", "Mozilla/5.0");
                    wc.DownloadFile(dlUrl, savePath);
                }

                if (progress != null) progress("Проверка цифровой подписи пакета " + fileName + "...");
                // The Authenticode status must be "Valid" (case-insensitive, after trimming). Any
                // other status, or a failed check, deletes the download and stops before anything
                // is installed.
                Tuple<int, string, string> sig = PrinterEngine.RunPowerShell("$ErrorActionPreference='Stop'; (Get-AuthenticodeSignature -LiteralPath " + PrinterEngine.PsQuote(savePath) + ").Status.ToString()", 60000);
                if (sig.Item1 != 0 || !string.Equals((sig.Item2 ?? "").Trim(), "Valid", StringComparison.OrdinalIgnoreCase))
                {
                    try { File.Delete(savePath); } catch { }
                    return ActionResult.Fail("Цифровая подпись загруженного пакета недействительна: " + fileName);
                }

                if (progress != null) progress("Распаковка и установка драйвера в Windows DriverStore...");
                ActionResult r = InstallDriverFromPath(savePath, targetPrinterName, autoBind);
                // The download note is inserted first so it precedes the install details.
                r.Details.Insert(0, "Скачан WHQL-пакет: " + fileName);
                return r;
            }
            catch (Exception ex)
            {
                return ActionResult.Fail("Ошибка загрузки/установки пакета: " + ex.Message);
            }
        }

        /// <summary>
        /// Handles an .exe, a single .inf, an unpacked folder, or a .zip or .cab archive, checked
        /// in that order. The set of driver names is captured before anything runs and passed down,
        /// so each path can tell which drivers it added.
        /// </summary>
        public static ActionResult InstallDriverFromPath(string path, string targetPrinterName, bool autoBind)
        {
            if (string.IsNullOrWhiteSpace(path) || (!File.Exists(path) && !Directory.Exists(path)))
                return ActionResult.Fail("Файл или папка не найдены: " + path);

            List<string> details = new List<string>();
            // The set is case-insensitive, so later name comparisons ignore case.
            var before = new HashSet<string>(GetInstalledDrivers().Select(d => d.Name), StringComparer.OrdinalIgnoreCase);

            // 1. Запуск EXE-установщика
            if (File.Exists(path) && Path.GetExtension(path).Equals(".exe", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    // The installer starts through the shell with its own folder as the working
                    // directory. The wait is capped at 300000 ms (five minutes), after which the
                    // code moves on to the driver diff.
                    var psi = new System.Diagnostics.ProcessStartInfo { FileName = path, WorkingDirectory = Path.GetDirectoryName(path), UseShellExecute = true };
                    using (var proc = System.Diagnostics.Process.Start(psi)) { if (proc != null) proc.WaitForExit(300000); }
                }
                catch (Exception ex) { return ActionResult.Fail("Не удалось запустить установщик .exe: " + ex.Message); }

                var after = GetInstalledDrivers().Select(d => d.Name);
                var added = after.Where(n => !before.Contains(n)).ToList();
                // If the installer added nothing to the spooler, a sibling folder named after the
                // installer without its extension is used as its unpacked output (setup.exe gives
                // setup).
                if (added.Count == 0)
                {
                    string dir = Path.Combine(Path.GetDirectoryName(path) ?? "", Path.GetFileNameWithoutExtension(path));
                    if (Directory.Exists(dir))
                    {
                        details.Add("Найдена распакованная папка установщика: " + dir);
                        return InstallFromDirectory(dir, targetPrinterName, autoBind, details, before);
                    }
                    return ActionResult.Success("Установщик завершил работу. Если файлы распаковались в отдельную папку — выберите её кнопкой «Установить из папки».", details.ToArray());
                }

                // With autoBind, a printer name and a chosen driver, the new driver is applied to
                // the queue and the switch result decides Ok. Otherwise success lists the added
                // drivers.
                string best = PickBestDriver(added, targetPrinterName);
                details.Add("Обнаружены новые драйверы: " + string.Join(", ", added));
                if (autoBind && !string.IsNullOrEmpty(targetPrinterName) && !string.IsNullOrEmpty(best))
                {
                    var sw = SwitchPrinterDriver(targetPrinterName, best, true);
                    details.AddRange(sw.Details);
                    return new ActionResult { Ok = sw.Ok, Message = sw.Ok ? "Драйвер «" + best + "» установлен и применён!" : sw.Message, Details = details };
                }
                return ActionResult.Success("Установлены драйверы: " + string.Join(", ", added), details.ToArray());
            }

            // 2. Один INF-файл
            if (File.Exists(path) && Path.GetExtension(path).Equals(".inf", StringComparison.OrdinalIgnoreCase))
                return InstallInfFiles(new List<string> { path }, targetPrinterName, autoBind, details, before);

            // 3. Уже распакованная папка
            if (Directory.Exists(path))
                return InstallFromDirectory(path, targetPrinterName, autoBind, details, before);

            // 4. ZIP / CAB распаковка во временную папку
            string ext = Path.GetExtension(path).ToLowerInvariant();
            if (ext != ".zip" && ext != ".cab")
                return ActionResult.Fail("Неподдерживаемый формат файла: " + ext);

            // A GUID-named temp folder keeps concurrent runs apart. The finally block deletes it
            // after InstallFromDirectory returns, whether that call succeeded, failed or threw.
            string tempDir = Path.Combine(Path.GetTempPath(), "auraprint_drv_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempDir);
            try
            {
                if (ext == ".zip")
                {
                    ZipFile.ExtractToDirectory(path, tempDir);
                    details.Add("ZIP-архив распакован: " + Path.GetFileName(path));
                }
                else
                {
                    // expand.exe with -F:* extracts every file from the cabinet into the temp
                    // folder.
                    var ex = PrinterEngine.RunExe("expand.exe", "-F:* \"" + path + "\" \"" + tempDir + "\"", 60000);
                    if (ex.Item1 != 0) return ActionResult.Fail("Ошибка распаковки CAB: " + ex.Item3);
                    details.Add("CAB-пакет распакован: " + Path.GetFileName(path));
                }
                return InstallFromDirectory(tempDir, targetPrinterName, autoBind, details, before);
            }
            finally { try { Directory.Delete(tempDir, true); } catch { } }
        }

        /// <summary>
        /// Searches the whole tree for INFs that declare Class=Printer and list at least one model.
        /// If any of their paths contain x64, amd64 or 64bit (any case), only those are installed.
        /// Otherwise all valid INFs are installed.
        /// </summary>
        private static ActionResult InstallFromDirectory(string rootDir, string targetPrinterName, bool autoBind, List<string> details, HashSet<string> before)
        {
            string[] allInfs = Directory.GetFiles(rootDir, "*.inf", SearchOption.AllDirectories);
            List<string> valid = new List<string>();
            foreach (string inf in allInfs)
            {
                if (ParseInfModels(inf).Count > 0) valid.Add(inf);
            }
            if (valid.Count == 0) return ActionResult.Fail("В папке/архиве не найдено INF-файлов драйверов принтеров (Class=Printer).", details.ToArray());

            List<string> filtered = valid.Where(p => p.ToLowerInvariant().Contains("x64") || p.ToLowerInvariant().Contains("amd64") || p.ToLowerInvariant().Contains("64bit")).ToList();
            return InstallInfFiles(filtered.Count > 0 ? filtered : valid, targetPrinterName, autoBind, details, before);
        }

        /// <summary>
        /// Adds each INF to the driver store with pnputil, then registers one model with the
        /// spooler and can bind it to a queue. models gathers distinct names across all INFs in
        /// first-seen order, and PickBestDriver falls back on that order.
        /// </summary>
        private static ActionResult InstallInfFiles(List<string> infs, string targetPrinterName, bool autoBind, List<string> details, HashSet<string> before)
        {
            List<string> models = new List<string>();
            int added = 0;

            foreach (string inf in infs)
            {
                foreach (string mdl in ParseInfModels(inf))
                    if (!models.Contains(mdl)) models.Add(mdl);

                var r = PrinterEngine.RunExe("pnputil.exe", "/add-driver \"" + inf + "\" /install", 120000);
                // Codes 0, 259 and 3010 all count as added. Any other code is recorded in details,
                // and the loop goes on to the next INF.
                if (r.Item1 == 0 || r.Item1 == 259 || r.Item1 == 3010)
                {
                    added++;
                    details.Add("INF добавлен в DriverStore: " + Path.GetFileName(inf));
                }
                else
                {
                    details.Add("pnputil (" + Path.GetFileName(inf) + ") код " + r.Item1);
                }
            }

            // Fails only when no INF was added at all.
            if (added == 0) return ActionResult.Fail("Не удалось добавить INF в Windows DriverStore (нужны права администратора и подписанный x64 драйвер).", details.ToArray());

            string bestModel = PickBestDriver(models, targetPrinterName);
            string registered = "";

            // Явная регистрация драйвера в Print Spooler (Add-PrinterDriver)
            if (!string.IsNullOrEmpty(bestModel))
            {
                // If Add-PrinterDriver fails, registered stays empty and the snapshot fallback
                // below takes over.
                var ar = PrinterEngine.RunPowerShell("$ErrorActionPreference='Stop'; Add-PrinterDriver -Name " + PrinterEngine.PsQuote(bestModel) + "; Write-Output 'OK'", 60000);
                if (ar.Item1 == 0)
                {
                    registered = bestModel;
                    details.Add("Драйвер зарегистрирован в Windows: " + registered);
                }
            }

            // Drivers that appeared since the before snapshot are chosen by the same hint. For
            // example, before {A} and now {A, B, C} gives candidates {B, C}.
            List<string> newDrivers = GetInstalledDrivers().Select(d => d.Name).Where(n => !before.Contains(n)).ToList();
            if (string.IsNullOrEmpty(registered) && newDrivers.Count > 0) registered = PickBestDriver(newDrivers, targetPrinterName);

            if (autoBind && !string.IsNullOrEmpty(targetPrinterName) && !string.IsNullOrEmpty(registered))
            {
                var sw = SwitchPrinterDriver(targetPrinterName, registered, true);
                details.AddRange(sw.Details);
                return new ActionResult { Ok = sw.Ok, Message = sw.Ok ? "Драйвер «" + registered + "» установлен и применён к «" + targetPrinterName + "»!" : sw.Message, Details = details };
            }

            // Without a registered name, the message reports the count, for example "2 INF".
            string displayName = string.IsNullOrEmpty(registered) ? added + " INF" : registered;
            return ActionResult.Success("Драйвер успешно добавлен в Windows: " + displayName, details.ToArray());
        }

        // Применение драйвера к конкретной очереди печати
        public static ActionResult SwitchPrinterDriver(string printerName, string driverName, bool autoUpgradeTcp)
        {
            // Looks up the queue case-insensitively to learn its detected address. An unknown
            // queue has no IP and goes straight to Set-Printer.
            var list = PrinterEngine.GetWindowsPrinters(false);
            WindowsPrinterInfo target = list.FirstOrDefault(p => p.Name.Equals(printerName, StringComparison.OrdinalIgnoreCase));
            string ip = target != null ? target.DetectedIp : "";

            // This branch needs autoUpgradeTcp, a known IP and a driver that
            // PrinterEngine.IsIppOnlyDriver does not flag. The work then goes to
            // ConnectOrStabilizeIpPrinter with mode "tcp9100" and port 9100, passing the detected
            // MAC, host name and default flag. Its result is returned unchanged.
            if (autoUpgradeTcp && !string.IsNullOrEmpty(ip) && !PrinterEngine.IsIppOnlyDriver(driverName))
            {
                return PrinterEngine.ConnectOrStabilizeIpPrinter(printerName, ip, target != null ? target.DetectedMac : "", target != null ? target.DetectedHostname : "", driverName, "tcp9100", 9100, "/ipp/print", target != null && target.IsDefault);
            }

            var r = PrinterEngine.RunPowerShell("$ErrorActionPreference='Stop'; Set-Printer -Name " + PrinterEngine.PsQuote(printerName) + " -DriverName " + PrinterEngine.PsQuote(driverName) + "; Write-Output 'OK'", 30000);
            if (r.Item1 != 0) return ActionResult.Fail("Ошибка смены драйвера: " + (string.IsNullOrEmpty(r.Item3) ? r.Item2 : r.Item3));

            // Only the Set-Printer path writes a log line here.
            AppMeta.AppendLogFile("Switched driver of '" + printerName + "' -> '" + driverName + "'");
            return ActionResult.Success("Драйвер принтера «" + printerName + "» изменён на «" + driverName + "».");
        }

        /// <summary>
        /// Returns the model display names an INF offers. The list is empty when the file is not
        /// Class=Printer or cannot be read, because exceptions are swallowed. Two passes are needed
        /// because [Strings] and [Manufacturer] may appear after the model sections that use them.
        /// </summary>
        public static List<string> ParseInfModels(string infPath)
        {
            List<string> models = new List<string>();
            try
            {
                // Encoding.Default reads in the system ANSI code page on .NET Framework.
                // ReadAllText still detects a byte-order mark and reads such a file as Unicode.
                string txt = File.ReadAllText(infPath, Encoding.Default);
                // Multiline anchors ^ to every line start, so the Class line may be anywhere. \b
                // keeps longer words from matching.
                if (!Regex.IsMatch(txt, "^\\s*Class\\s*=\\s*Printer\\b", RegexOptions.IgnoreCase | RegexOptions.Multiline)) return models;

                var strings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var manufacturers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                string currentSec = "";

                // Splitting on both CR and LF with empty entries removed handles either line
                // ending and drops blank lines.
                string[] lines = txt.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string rawLine in lines)
                {
                    // Text after the first ';' is an INF comment and is dropped.
                    string clean = rawLine.Split(';')[0].Trim();
                    if (string.IsNullOrEmpty(clean)) continue;

                    // Section names are lowercased in this pass so the checks below can compare
                    // exactly.
                    if (clean.StartsWith("[") && clean.EndsWith("]")) { currentSec = clean.Substring(1, clean.Length - 2).Trim().ToLowerInvariant(); continue; }

                    if (currentSec == "strings" || currentSec.StartsWith("strings."))
                    {
                        int eq = clean.IndexOf('=');
                        if (eq > 0)
                        {
                            string k = clean.Substring(0, eq).Trim();
                            string v = clean.Substring(eq + 1).Trim().Trim('"');
                            // Entries from [Strings] always win. A localized [Strings.xxx] section
                            // only fills keys not yet set, so the first localized value for a key
                            // is kept unless [Strings] supplies one.
                            if (!string.IsNullOrEmpty(k) && (!strings.ContainsKey(k) || currentSec == "strings")) strings[k] = v;
                        }
                    }
                    else if (currentSec == "manufacturer" && clean.Contains("="))
                    {
                        // A line like %Mfg% = Models,NTamd64 names the models section and its
                        // decorations. Both "Models" and "Models.NTamd64" are recorded.
                        string mVal = clean.Substring(clean.IndexOf('=') + 1);
                        string[] parts = mVal.Split(',');
                        if (parts.Length > 0)
                        {
                            string root = parts[0].Trim();
                            manufacturers.Add(root);
                            for (int i = 1; i < parts.Length; i++) manufacturers.Add(root + "." + parts[i].Trim());
                        }
                    }
                }

                // This pass keeps section names in their original case, and the case-insensitive
                // manufacturers set still matches them.
                currentSec = "";
                foreach (string rawLine in lines)
                {
                    string clean = rawLine.Split(';')[0].Trim();
                    if (string.IsNullOrEmpty(clean)) continue;
                    if (clean.StartsWith("[") && clean.EndsWith("]")) { currentSec = clean.Substring(1, clean.Length - 2).Trim(); continue; }

                    if (manufacturers.Contains(currentSec) && clean.Contains("="))
                    {
                        // The model name is the left side of the '=', with each %key% replaced
                        // from strings. Unknown keys stay as written. For example, %M1% = Inst1,
                        // HWID with M1 = "Office 100" gives "Office 100".
                        string val = clean.Substring(0, clean.IndexOf('=')).Trim().Trim('"');
                        string model = Regex.Replace(val, "%([^%]+)%", m => strings.ContainsKey(m.Groups[1].Value) ? strings[m.Groups[1].Value] : m.Value).Trim().Trim('"');
                        if (!string.IsNullOrEmpty(model) && !models.Contains(model)) models.Add(model);
                    }
                }
            }
            catch { }
            return models;
        }

        /// <summary>
        /// Picks in three steps. First comes a candidate containing a hint token of at least three
        /// characters that includes a digit. Next comes a candidate containing a generic fragment
        /// from pref. Last is the first candidate, and an empty or null list returns "". For
        /// example, the hint "Lab-4020dn x" splits into lab, 4020dn and x, leaving only "4020dn" as
        /// a token.
        /// </summary>
        private static string PickBestDriver(List<string> candidates, string hint)
        {
            if (candidates == null || candidates.Count == 0) return "";
            string lowerHint = (hint ?? "").ToLowerInvariant();
            string[] tokens = Regex.Split(lowerHint, "[\\s\\-_/]+").Where(t => t.Length >= 3 && t.Any(char.IsDigit)).ToArray();

            foreach (string c in candidates)
            {
                if (tokens.Any(t => c.ToLowerInvariant().Contains(t))) return c;
            }

            // The outer loop runs over fragments, so fragment order, not candidate order, decides
            // priority.
            string[] pref = { "generic plus ufr ii", "ufr ii", "universal", "kx driver", "pcl6", "pcl 6" };
            foreach (string p in pref)
            {
                foreach (string c in candidates)
                {
                    if (c.ToLowerInvariant().Contains(p)) return c;
                }
            }
            return candidates[0];
        }

        /// <summary>
        /// The body is decoded as UTF-8 whatever charset the server declares. Non-success statuses
        /// make GetResponse throw a WebException.
        /// </summary>
        private static string DownloadString(string url, int timeoutMs)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.UserAgent = "Mozilla/5.0 (Windows NT 10.0; Win64; x64)";
            req.Timeout = timeoutMs;
            using (HttpWebResponse res = (HttpWebResponse)req.GetResponse())
            using (StreamReader sr = new StreamReader(res.GetResponseStream(), Encoding.UTF8))
            {
                return sr.ReadToEnd();
            }
        }

        private static string PostForm(string url, string formBody, int timeoutMs)
        {
            // ContentLength is the UTF-8 byte count, which differs from the character count for
            // non-ASCII text.
            byte[] data = Encoding.UTF8.GetBytes(formBody);
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST";
            req.ContentType = "application/x-www-form-urlencoded";
            req.UserAgent = "Mozilla/5.0 (Windows NT 10.0; Win64; x64)";
            req.Timeout = timeoutMs;
            req.ContentLength = data.Length;
            using (Stream reqStream = req.GetRequestStream()) { reqStream.Write(data, 0, data.Length); }
            using (HttpWebResponse res = (HttpWebResponse)req.GetResponse())
            using (StreamReader sr = new StreamReader(res.GetResponseStream(), Encoding.UTF8))
            {
                return sr.ReadToEnd();
            }
        }

        /// <summary>
        /// Replaces tags with spaces so neighbouring words stay apart, decodes entities, then
        /// collapses whitespace. For example, "&lt;b&gt;A&lt;/b&gt;&amp;amp;B" becomes " A
        /// &amp;amp;B", then " A &amp;B", then "A &amp;B".
        /// </summary>
        private static string CleanHtml(string raw)
        {
            string txt = Regex.Replace(raw ?? "", "<[^>]+>", " ");
            txt = WebUtility.HtmlDecode(txt);
            return Regex.Replace(txt, "\\s+", " ").Trim();
        }
    }
}
