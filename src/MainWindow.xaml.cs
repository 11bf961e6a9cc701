/*
 * Hosts a WebView2 browser for chatgpt.com inside a WPF window and surrounds it with monitoring
 * and maintenance controls. On load it creates a WebView2 environment with a per-user data folder
 * and wires navigation, download and crash events. It then starts two dispatcher timers. A 1 s
 * timer measures the app's CPU and RAM, sums the working sets of the msedgewebview2 processes
 * found under this app in a Toolhelp process snapshot, and may start an automatic soft reset. A 2
 * s timer probes the page with a script and counts slow answers. The probe, the soft reset and the
 * buttons share failedHealthChecks, lastChatUrl and autoResetIsRunning, and all of them run on the
 * UI thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;

namespace Chat_GPT_Browser
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// DispatcherTimer ticks on the UI thread, so both tick handlers can touch controls and the
        /// WebView directly without marshalling.
        /// </summary>
        private readonly DispatcherTimer monitorTimer = new DispatcherTimer();
        private readonly DispatcherTimer healthTimer = new DispatcherTimer();

        /// <summary>
        /// Baseline for the CPU measurement, seeded in StartMonitoring and replaced on every tick.
        /// Together with lastCpuCheck it turns cumulative processor time into a percentage over the
        /// last interval only.
        /// </summary>
        private TimeSpan lastCpuTime;
        private DateTime lastCpuCheck;

        private string lastChatUrl = "https://chatgpt.com";
        /// <summary>
        /// UpdateMemoryAndCpuDisplay is async void, and the timer keeps ticking while a reset is
        /// awaited. This flag keeps a second auto reset from starting while one is still in
        /// progress.
        /// </summary>
        private bool autoResetIsRunning = false;
        /// <summary>
        /// Counts consecutive probes that missed the 900 ms limit or threw. It is set back to 0 by
        /// a timely answer or by SoftResetWebView.
        /// </summary>
        private int failedHealthChecks = 0;

        private string userDataFolder = "";

        public MainWindow()
        {
            InitializeComponent();
            Loaded += MainWindow_Loaded;
            Closing += MainWindow_Closing;
        }

        /// <summary>
        /// InitWebView must finish before the timers start, because the probe and the reset use
        /// CoreWebView2. ApplyLanguage runs last and replaces the "ChatGPT geladen" status with
        /// "Bereit" or "Ready".
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            await InitWebView();
            StartMonitoring();
            StartHealthCheck();

            ApplyLanguage();
            ApplyTheme();
        }

        private async Task InitWebView()
        {
            // Cookies, cache and login data live under LocalApplicationData\ChatGPTBrowser, so
            // they persist between runs. CreateDirectory does nothing if the folder already
            // exists.
            userDataFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ChatGPTBrowser");

            Directory.CreateDirectory(userDataFolder);

           // Chromium switches for the browser process. They keep timers and rendering running
           // while the window is hidden or covered, turn on spell checking and set the browser
           // language to German.
           CoreWebView2EnvironmentOptions options =
    new CoreWebView2EnvironmentOptions(
        "--disable-features=CalculateNativeWinOcclusion " +
        "--disable-background-timer-throttling " +
        "--disable-renderer-backgrounding " +
        "--enable-spell-checking " +
        "--lang=de-DE"
    );

// Passing null as the browser folder selects the installed WebView2 runtime. The data folder and
// the switches above apply to every process of this environment.
CoreWebView2Environment env =
    await CoreWebView2Environment.CreateAsync(null, userDataFolder, options);

            // After this await, webView.CoreWebView2 is non-null. The settings and event wiring
            // below depend on that.
            await webView.EnsureCoreWebView2Async(env);

            webView.CoreWebView2.Settings.AreDevToolsEnabled = true;
            webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
            webView.CoreWebView2.Settings.IsZoomControlEnabled = true;

            webView.CoreWebView2.NavigationStarting += CoreWebView2_NavigationStarting;
            webView.CoreWebView2.NavigationCompleted += CoreWebView2_NavigationCompleted;
            webView.CoreWebView2.DownloadStarting += CoreWebView2_DownloadStarting;
            webView.CoreWebView2.ProcessFailed += CoreWebView2_ProcessFailed;

            // Setting Source starts the first navigation. Like any other top-level navigation, it
            // passes through the domain filter in CoreWebView2_NavigationStarting.
            webView.Source = new Uri("https://chatgpt.com");
            TxtStatus.Text = "ChatGPT geladen";
        }

        private void StartMonitoring()
        {
            // Seeding the baseline here means the first tick measures only the roughly 1 s since
            // start, not all the CPU time spent during startup.
            lastCpuTime = Process.GetCurrentProcess().TotalProcessorTime;
            lastCpuCheck = DateTime.Now;

            monitorTimer.Interval = TimeSpan.FromSeconds(1);
            monitorTimer.Tick += MonitorTimer_Tick;
            monitorTimer.Start();
        }

        private void StartHealthCheck()
        {
            healthTimer.Interval = TimeSpan.FromSeconds(2);
            healthTimer.Tick += HealthTimer_Tick;
            healthTimer.Start();
        }

        private void MonitorTimer_Tick(object? sender, EventArgs e)
        {
            UpdateMemoryAndCpuDisplay();
        }

        private async void HealthTimer_Tick(object? sender, EventArgs e)
        {
            await CheckWebViewHealth();
        }

        /// <summary>
        /// Races a small script against a 900 ms delay and turns the outcome into the health label.
        /// It returns without touching the counter while CoreWebView2 is still null.
        /// </summary>
        private async Task CheckWebViewHealth()
        {
            try
            {
                if (webView.CoreWebView2 == null)
                    return;

                Task<string> scriptTask =
                    webView.CoreWebView2.ExecuteScriptAsync("document.readyState");

                // The wait is capped at 900 ms, which is under the 2 s tick interval, so probes do
                // not normally overlap.
                Task finished = await Task.WhenAny(scriptTask, Task.Delay(900));

                // Only timing is judged here. The readyState string is never read, and WhenAny
                // returns the finished task without observing its result.
                if (finished == scriptTask)
                {
                    failedHealthChecks = 0;
                    TxtHealth.Text = "OK";
                    TxtHealth.Foreground = System.Windows.Media.Brushes.LightGreen;
                }
                else
                {
                    failedHealthChecks++;
                    TxtHealth.Text = "träge";
                    TxtHealth.Foreground = System.Windows.Media.Brushes.Orange;

                    // With consecutive misses, the first and second show orange "träge". From the
                    // third onward the label turns red, and the status bar is rewritten on every
                    // tick until a timely answer resets the counter.
                    if (failedHealthChecks >= 3)
                    {
                        TxtHealth.Text = "hängt?";
                        TxtHealth.Foreground = System.Windows.Media.Brushes.Red;
                        TxtStatus.Text = "WebView reagiert langsam";
                    }
                }
            }
            catch
            {
                // An exception feeds the same counter as a timeout. For example, a timeout, then
                // an exception, then a timeout brings the count to 3, which reaches the red
                // threshold on the next timed-out tick.
                failedHealthChecks++;
                TxtHealth.Text = "Fehler";
                TxtHealth.Foreground = System.Windows.Media.Brushes.Red;
            }
        }

        /// <summary>
        /// Runs once a second from monitorTimer. It is async void so it can await an automatic
        /// reset at the end. Any exception, including one from the reset call path, is caught and
        /// shown as "Monitoring-Fehler".
        /// </summary>
        private async void UpdateMemoryAndCpuDisplay()
        {
            try
            {
                Process current = Process.GetCurrentProcess();
                current.Refresh();

                // Counts only this process, not the WebView2 children. Bytes are integer-divided
                // down to whole MiB, for example 734,003,200 B becomes 700 MB.
                long appRamMb = current.WorkingSet64 / 1024 / 1024;
                TxtRamApp.Text = $"{appRamMb:N0} MB";

                // WebView2 renders in separate msedgewebview2 processes, so their memory is summed
                // separately from the app's own.
                long webView2RamMb = GetWebView2MemoryMb();
                TxtRamWebView.Text = $"{webView2RamMb:N0} MB";

                TimeSpan currentCpuTime = current.TotalProcessorTime;
                DateTime currentTime = DateTime.Now;

                // CPU time used across all cores is divided by wall time multiplied by the core
                // count. For example, 400 ms of CPU in 1000 ms on 8 cores gives 400 / (8 × 1000) ×
                // 100 = 5.0 %. The elapsedMs check avoids a division by zero.
                double cpuUsedMs = (currentCpuTime - lastCpuTime).TotalMilliseconds;
                double elapsedMs = (currentTime - lastCpuCheck).TotalMilliseconds;

                double cpuPercent = 0;

                if (elapsedMs > 0)
                    cpuPercent = cpuUsedMs / (Environment.ProcessorCount * elapsedMs) * 100;

                // Moving the baseline forward makes the next tick measure only its own interval.
                lastCpuTime = currentCpuTime;
                lastCpuCheck = currentTime;

                TxtCpu.Text = $"{cpuPercent:0.0} %";

                // The MEMORYSTATUSEX constructor sets dwLength, which GlobalMemoryStatusEx
                // requires. If the call returns false, the system RAM text keeps its previous
                // value.
                MEMORYSTATUSEX mem = new MEMORYSTATUSEX();

                if (GlobalMemoryStatusEx(mem))
                {
                    // Used physical memory is total minus available, computed in ulong and then
                    // converted to MiB.
                    long usedMb =
                        (long)((mem.ullTotalPhys - mem.ullAvailPhys) / 1024 / 1024);

                    long totalMb =
                        (long)(mem.ullTotalPhys / 1024 / 1024);

                    TxtRamSystem.Text = $"{usedMb:N0} / {totalMb:N0} MB";
                }

                SetMemoryColors(appRamMb, webView2RamMb);

                // The 3000 MB and 4500 MB bands match SetMemoryColors. AI mode uses harsher
                // colours (red rather than orange at 4500 MB) and shows a green "active" text
                // below 3000 MB. Normal mode clears the warning below 3000 MB.
                if (ChkKiMode.IsChecked == true)
                {
                    if (webView2RamMb >= 4500)
                    {
                        TxtMemoryWarning.Text = "KI-Modus: WebView sehr hoch";
                        TxtMemoryWarning.Foreground = System.Windows.Media.Brushes.Red;
                    }
                    else if (webView2RamMb >= 3000)
                    {
                        TxtMemoryWarning.Text = "KI-Modus: WebView Speicher steigt";
                        TxtMemoryWarning.Foreground = System.Windows.Media.Brushes.Orange;
                    }
                    else
                    {
                        TxtMemoryWarning.Text = "KI-Modus aktiv";
                        TxtMemoryWarning.Foreground = System.Windows.Media.Brushes.LightGreen;
                    }
                }
                else
                {
                    if (webView2RamMb >= 4500)
                    {
                        TxtMemoryWarning.Text = "Warnung: WebView sehr hoch";
                        TxtMemoryWarning.Foreground = System.Windows.Media.Brushes.Orange;
                    }
                    else if (webView2RamMb >= 3000)
                    {
                        TxtMemoryWarning.Text = "WebView Speicher steigt";
                        TxtMemoryWarning.Foreground = System.Windows.Media.Brushes.Yellow;
                    }
                    else
                    {
                        TxtMemoryWarning.Text = "";
                    }
                }

                // An auto reset needs all three conditions: the box is checked, no reset is
                // running, and the limit text parses as an int. Text that does not parse silently
                // skips the reset. For example, with the 5000 MB limit set by AI mode, a reading
                // of 5,120 MB starts a reset. SoftResetWebView catches its own errors, so the flag
                // is cleared once the reset returns.
                if (ChkAutoReset.IsChecked == true &&
                    !autoResetIsRunning &&
                    int.TryParse(TxtAutoResetMb.Text, out int limitMb))
                {
                    if (webView2RamMb >= limitMb)
                    {
                        autoResetIsRunning = true;

                        TxtStatus.Text = $"Auto-Reset bei WebView {webView2RamMb:N0} MB...";
                        await SoftResetWebView();

                        autoResetIsRunning = false;
                    }
                }
            }
            catch
            {
                TxtMemoryWarning.Text = "Monitoring-Fehler";
            }
        }

        /// <summary>
        /// Colour bands for the app are green below 500 MB, orange from 500 to 999 MB and red from
        /// 1000 MB. For the WebView they are green below 3000 MB, orange from 3000 to 4499 MB and
        /// red from 4500 MB.
        /// </summary>
        private void SetMemoryColors(long appRamMb, long webViewRamMb)
        {
            if (appRamMb >= 1000)
                TxtRamApp.Foreground = System.Windows.Media.Brushes.Red;
            else if (appRamMb >= 500)
                TxtRamApp.Foreground = System.Windows.Media.Brushes.Orange;
            else
                TxtRamApp.Foreground = System.Windows.Media.Brushes.LightGreen;

            if (webViewRamMb >= 4500)
                TxtRamWebView.Foreground = System.Windows.Media.Brushes.Red;
            else if (webViewRamMb >= 3000)
                TxtRamWebView.Foreground = System.Windows.Media.Brushes.Orange;
            else
                TxtRamWebView.Foreground = System.Windows.Media.Brushes.LightGreen;
        }

        /// <summary>
        /// Sums the working sets of descendants of this process, at any depth, that are named
        /// msedgewebview2. WebView2 processes not descended from this app are not counted. Any
        /// outer failure returns 0, which is shown as "0 MB".
        /// </summary>
        private long GetWebView2MemoryMb()
        {
            try
            {
                long totalBytes = 0;
                int currentProcessId = Environment.ProcessId;

                HashSet<int> childProcessIds =
                    GetChildProcessIdsRecursive(currentProcessId);

                foreach (int processId in childProcessIds)
                {
                    try
                    {
                        using Process process = Process.GetProcessById(processId);
                        process.Refresh();

                        // ProcessName has no ".exe" suffix, and the comparison ignores case.
                        if (process.ProcessName.Equals(
                            "msedgewebview2",
                            StringComparison.OrdinalIgnoreCase))
                        {
                            totalBytes += process.WorkingSet64;
                        }
                    }
                    catch
                    {
                    }
                }

                return totalBytes / 1024 / 1024;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Performs an iterative depth-first walk over one parent-to-children map. The HashSet both
        /// collects the result and stops revisits, so the walk ends even if the recorded parent ids
        /// form a cycle. The start id is not added unless it shows up as its own descendant.
        /// </summary>
        private HashSet<int> GetChildProcessIdsRecursive(int parentProcessId)
        {
            Dictionary<int, List<int>> processTree = GetProcessTreeMap();
            HashSet<int> result = new HashSet<int>();
            Stack<int> stack = new Stack<int>();

            stack.Push(parentProcessId);

            while (stack.Count > 0)
            {
                int currentParent = stack.Pop();

                if (!processTree.TryGetValue(currentParent, out List<int>? children))
                    continue;

                foreach (int child in children)
                {
                    if (result.Add(child))
                    {
                        stack.Push(child);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Builds a map from parent id to child ids out of one Toolhelp32 process snapshot. If the
        /// snapshot cannot be taken or has no first entry, it returns an empty map, and the memory
        /// sum then becomes 0.
        /// </summary>
        private Dictionary<int, List<int>> GetProcessTreeMap()
        {
            Dictionary<int, List<int>> result = new Dictionary<int, List<int>>();

            IntPtr snapshot = CreateToolhelp32Snapshot(TH32CS_SNAPPROCESS, 0);

            if (snapshot == INVALID_HANDLE_VALUE)
                return result;

            try
            {
                PROCESSENTRY32 entry = new PROCESSENTRY32();
                // dwSize must hold the marshalled struct size before Process32First is called, or
                // the call fails.
                entry.dwSize = (uint)Marshal.SizeOf(typeof(PROCESSENTRY32));

                if (!Process32First(snapshot, ref entry))
                    return result;

                do
                {
                    int processId = (int)entry.th32ProcessID;
                    int parentId = (int)entry.th32ParentProcessID;

                    // Keys are the parent ids as recorded in the snapshot, so a parent that has
                    // already exited still appears as a key.
                    if (!result.TryGetValue(parentId, out List<int>? children))
                    {
                        children = new List<int>();
                        result[parentId] = children;
                    }

                    children.Add(processId);

                } while (Process32Next(snapshot, ref entry));
            }
            finally
            {
                // The finally block closes the snapshot handle on every path, including the early
                // return when Process32First fails.
                CloseHandle(snapshot);
            }

            return result;
        }

        /// <summary>
        /// Order matters: moving to about:blank first lets the page drop its memory, the 1.2 s wait
        /// gives it time to unload, and only then are cache storage and this process trimmed before
        /// the last chat address is reloaded. Returns false when a step failed.
        /// </summary>
        private async Task<bool> SoftResetWebView()
        {
            try
            {
                // Clearing the counter first makes the health display start over from the reset
                // instead of carrying earlier misses.
                failedHealthChecks = 0;

                TxtHealth.Text = "Reset";
                TxtHealth.Foreground = System.Windows.Media.Brushes.Orange;

                webView.CoreWebView2.Navigate("about:blank");
                await Task.Delay(1200);

                // Only CacheStorage is cleared. Cookies and DOM storage, which BtnClearLogin
                // removes, are left in place.
                await webView.CoreWebView2.Profile.ClearBrowsingDataAsync(
                    CoreWebView2BrowsingDataKinds.CacheStorage
                );

                // The second Collect reclaims objects released by the finalizers that ran in
                // between. EmptyWorkingSet then trims only this app's process, not the WebView2
                // children.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();

                EmptyWorkingSet(Process.GetCurrentProcess().Handle);

                // If an earlier step throws, this line is never reached. The page then stays on
                // about:blank and the status shows "Reset fehlgeschlagen".
                webView.CoreWebView2.Navigate(lastChatUrl);

                TxtStatus.Text = "ChatGPT wurde neu gestartet";
                return true;
            }
            catch
            {
                TxtStatus.Text = "Reset fehlgeschlagen";
                return false;
            }
        }

        /// <summary>
        /// Cancels every top-level navigation whose host is not one of the listed domains or a
        /// subdomain of them, except the blank page of the soft reset. A URI that fails to parse is
        /// also cancelled.
        /// </summary>
        private void CoreWebView2_NavigationStarting(
            object? sender,
            CoreWebView2NavigationStartingEventArgs e)
        {
            try
            {
                // new Uri throws for relative or malformed text, and the catch below cancels such
                // a navigation. "about:blank" parses with an empty host and is admitted by the
                // exact string test.
                Uri uri = new Uri(e.Uri);
                string host = uri.Host.ToLowerInvariant();

                // A host passes if it equals a listed domain or ends with "." plus that domain.
                // For example, auth.openai.com passes, but notopenai.com fails because it lacks
                // the dot.
                bool allowed =
                    e.Uri == "about:blank" ||
                    IsHostOrSubdomain(host, "chatgpt.com") ||
                    IsHostOrSubdomain(host, "openai.com") ||
                    IsHostOrSubdomain(host, "auth0.com") ||
                    IsHostOrSubdomain(host, "oaistatic.com") ||
                    IsHostOrSubdomain(host, "oaiusercontent.com") ||
                    IsHostOrSubdomain(host, "stripe.com") ||
                    IsHostOrSubdomain(host, "arkoselabs.com") ||
                    IsHostOrSubdomain(host, "hcaptcha.com") ||
                    IsHostOrSubdomain(host, "google.com") ||
                    IsHostOrSubdomain(host, "gstatic.com") ||
                    IsHostOrSubdomain(host, "googleapis.com") ||
                    IsHostOrSubdomain(host, "microsoftonline.com") ||
                    IsHostOrSubdomain(host, "live.com") ||
                    IsHostOrSubdomain(host, "login.live.com") ||
                    IsHostOrSubdomain(host, "github.com") ||
                    IsHostOrSubdomain(host, "apple.com");

                if (!allowed)
                {
                    e.Cancel = true;
                    TxtStatus.Text = "Blockiert: " + host;
                }
                else
                {
                    TxtStatus.Text = "Lade: " + host;
                }
            }
            catch
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Uses ordinal, case-sensitive matching, so callers must lowercase the host first, as
        /// NavigationStarting does.
        /// </summary>
        private static bool IsHostOrSubdomain(string host, string domain)
        {
            return host.Equals(domain, StringComparison.Ordinal) ||
                   host.EndsWith("." + domain, StringComparison.Ordinal);
        }

        private void CoreWebView2_NavigationCompleted(
            object? sender,
            CoreWebView2NavigationCompletedEventArgs e)
        {
            if (e.IsSuccess)
            {
                // Only successful chatgpt.com pages are remembered. After a failed navigation,
                // lastChatUrl keeps its previous value.
                string? url = webView.Source?.ToString();

                if (url != null &&
                    url.StartsWith(
                        "https://chatgpt.com",
                        StringComparison.OrdinalIgnoreCase))
                {
                    lastChatUrl = url;
                }

                TxtStatus.Text = "Bereit";
            }
            else
            {
                TxtStatus.Text = "Ladefehler";
            }
        }

        private void CoreWebView2_DownloadStarting(
            object? sender,
            CoreWebView2DownloadStartingEventArgs e)
        {
            // Downloads go to the user profile's Downloads folder under the file name WebView2
            // proposed. Handled = false leaves WebView2's own download handling active.
            string downloads = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Downloads");

            // GetFileName drops WebView2's default directory and keeps only the name, such as
            // "report.pdf".
            string fileName = Path.GetFileName(e.ResultFilePath);

            e.ResultFilePath = Path.Combine(downloads, fileName);
            e.Handled = false;

            TxtStatus.Text = "Download gestartet";
        }

        /// <summary>
        /// Recovers automatically only in AI mode. Otherwise a crashed browser process is reported
        /// in the status bar and nothing else happens.
        /// </summary>
        private async void CoreWebView2_ProcessFailed(
            object? sender,
            CoreWebView2ProcessFailedEventArgs e)
        {
            TxtStatus.Text = "WebView-Prozessfehler erkannt";

            if (ChkKiMode.IsChecked == true)
                await SoftResetWebView();
        }

        private void BtnBack_Click(object sender, RoutedEventArgs e)
        {
            if (webView.CanGoBack)
                webView.GoBack();
        }

        private void BtnForward_Click(object sender, RoutedEventArgs e)
        {
            if (webView.CanGoForward)
                webView.GoForward();
        }

        private void BtnHome_Click(object sender, RoutedEventArgs e)
        {
            // Goes to the last remembered chat page, not the site root.
            webView.CoreWebView2.Navigate(lastChatUrl);
            TxtStatus.Text = "Startseite";
        }

        private void BtnReload_Click(object sender, RoutedEventArgs e)
        {
            webView.Reload();
            TxtStatus.Text = "Neu geladen";
        }

        private async void BtnRestart_Click(object sender, RoutedEventArgs e)
        {
            TxtStatus.Text = "ChatGPT wird neu gestartet...";
            await SoftResetWebView();
        }

        /// <summary>
        /// Runs the same cache, GC and working-set clean-up as the soft reset, but without leaving
        /// the current page.
        /// </summary>
        private async void BtnMemoryClean_Click(object sender, RoutedEventArgs e)
        {
            TxtStatus.Text = "Speicherbereinigung läuft...";

            try
            {
                await webView.CoreWebView2.Profile.ClearBrowsingDataAsync(
                    CoreWebView2BrowsingDataKinds.CacheStorage
                );

                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();

                EmptyWorkingSet(Process.GetCurrentProcess().Handle);

                TxtStatus.Text = "Speicher bereinigt";
            }
            catch
            {
                TxtStatus.Text = "Speicherbereinigung fehlgeschlagen";
            }
        }

        private async void BtnClearCache_Click(object sender, RoutedEventArgs e)
        {
            TxtStatus.Text = "Cache wird gelöscht...";

            try
            {
                await webView.CoreWebView2.Profile.ClearBrowsingDataAsync(
                    CoreWebView2BrowsingDataKinds.CacheStorage);

                TxtStatus.Text = "Cache gelöscht";
            }
            catch
            {
                TxtStatus.Text = "Cache konnte nicht gelöscht werden";
            }
        }

        /// <summary>
        /// Reuses SoftResetWebView. The status is overwritten only on success, so on failure the
        /// reset's own error text stays visible.
        /// </summary>
        private async void BtnHardReset_Click(object sender, RoutedEventArgs e)
        {
            TxtStatus.Text = "WebView Reset läuft...";
            if (await SoftResetWebView())
                TxtStatus.Text = "WebView zurückgesetzt";
        }

        /// <summary>
        /// Asks for confirmation, then clears cookies and all DOM storage and loads the site root
        /// rather than lastChatUrl.
        /// </summary>
        private async void BtnClearLogin_Click(object sender, RoutedEventArgs e)
        {
            MessageBoxResult result = MessageBox.Show(
                "Das löscht Cookies und Login-Daten. Danach musst du dich neu bei ChatGPT anmelden.\n\nWirklich fortfahren?",
                "Login löschen",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result != MessageBoxResult.Yes)
                return;

            try
            {
                TxtStatus.Text = "Login-Daten werden gelöscht...";

                await webView.CoreWebView2.Profile.ClearBrowsingDataAsync(
                    CoreWebView2BrowsingDataKinds.Cookies |
                    CoreWebView2BrowsingDataKinds.AllDomStorage);

                webView.CoreWebView2.Navigate("https://chatgpt.com");

                TxtStatus.Text = "Login gelöscht";
            }
            catch
            {
                TxtStatus.Text = "Login-Daten konnten nicht gelöscht werden";
            }
        }

        /// <summary>
        /// Turns auto reset on and replaces any typed limit with 5000 MB. Unchecking AI mode turns
        /// auto reset off but leaves the number in the box.
        /// </summary>
        private void ChkKiMode_Checked(object sender, RoutedEventArgs e)
        {
            ChkAutoReset.IsChecked = true;
            TxtAutoResetMb.Text = "5000";
            TxtStatus.Text = "KI-Modus aktiv";
        }

        private void ChkKiMode_Unchecked(object sender, RoutedEventArgs e)
        {
            ChkAutoReset.IsChecked = false;
            TxtStatus.Text = "KI-Modus deaktiviert";
        }

        /// <summary>
        /// SelectionChanged can fire while the XAML is still being loaded. MainWindow_Loaded
        /// applies both language and theme afterwards anyway.
        /// </summary>
        private void CmbLanguage_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!IsLoaded)
                return;

            ApplyLanguage();
        }

        private void CmbTheme_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!IsLoaded)
                return;

            ApplyTheme();
        }

        /// <summary>
        /// Compares the displayed item text. Anything other than exactly "English", including no
        /// selection, means German.
        /// </summary>
        private bool IsEnglish()
        {
            if (CmbLanguage.SelectedItem is ComboBoxItem item)
                return item.Content?.ToString() == "English";

            return false;
        }

        private bool IsLightTheme()
        {
            // Only an item whose text is exactly "Hell" selects the light theme. Anything else,
            // including no selection, gives the dark bars.
            if (CmbTheme.SelectedItem is ComboBoxItem item)
                return item.Content?.ToString() == "Hell";

            return false;
        }

        private void ApplyLanguage()
        {
            bool en = IsEnglish();

            BtnBack.Content = en ? "Back" : "Zurück";
            BtnForward.Content = en ? "Forward" : "Vor";
            BtnHome.Content = en ? "Home" : "Startseite";
            BtnReload.Content = en ? "Reload" : "Neu laden";
            BtnRestart.Content = en ? "Restart ChatGPT" : "ChatGPT neu starten";
            BtnMemoryClean.Content = en ? "Clean memory" : "Speicher bereinigen";
            BtnClearCache.Content = en ? "Clear cache" : "Cache löschen";
            BtnHardReset.Content = en ? "WebView reset" : "WebView Reset";
            BtnClearLogin.Content = en ? "Clear login" : "Login löschen";

            ChkKiMode.Content = en ? "AI mode" : "KI-Modus";
            ChkAutoReset.Content = en ? "Auto reset" : "Auto-Reset";

            // Each call resets the status bar to the ready text, overwriting any current message.
            TxtStatus.Text = en ? "Ready" : "Bereit";
        }

        private void ApplyTheme()
        {
            if (IsLightTheme())
            {
                TopBar.Background = System.Windows.Media.Brushes.LightGray;
                BottomBar.Background = System.Windows.Media.Brushes.Gainsboro;
                ChkKiMode.Foreground = System.Windows.Media.Brushes.Black;
                TxtStatus.Foreground = System.Windows.Media.Brushes.Black;
            }
            else
            {
                TopBar.Background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(34, 34, 34));

                BottomBar.Background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(17, 17, 17));

                ChkKiMode.Foreground = System.Windows.Media.Brushes.White;
                TxtStatus.Foreground = System.Windows.Media.Brushes.White;
            }

            // This runs after either branch, so buttons and combo boxes get the same colours under
            // both themes.
            ForceInputControlsReadable();
        }

        /// <summary>
        /// Sets black text on buttons and black on white for both combo boxes and their items,
        /// regardless of the chosen theme.
        /// </summary>
        private void ForceInputControlsReadable()
        {
            System.Windows.Media.Brush white = System.Windows.Media.Brushes.White;
            System.Windows.Media.Brush black = System.Windows.Media.Brushes.Black;

            BtnBack.Foreground = black;
            BtnForward.Foreground = black;
            BtnHome.Foreground = black;
            BtnReload.Foreground = black;
            BtnRestart.Foreground = black;
            BtnMemoryClean.Foreground = black;
            BtnClearCache.Foreground = black;
            BtnHardReset.Foreground = black;
            BtnClearLogin.Foreground = black;

            CmbLanguage.Background = white;
            CmbLanguage.Foreground = black;

            CmbTheme.Background = white;
            CmbTheme.Foreground = black;

            foreach (object itemObj in CmbLanguage.Items)
            {
                if (itemObj is ComboBoxItem item)
                {
                    item.Background = white;
                    item.Foreground = black;
                }
            }

            foreach (object itemObj in CmbTheme.Items)
            {
                if (itemObj is ComboBoxItem item)
                {
                    item.Background = white;
                    item.Foreground = black;
                }
            }
        }

        private void SetTextColor(System.Windows.Media.Brush brush)
        {
            SetTextColorRecursive(this, brush);
        }

        /// <summary>
        /// Walks the visual tree depth first. Buttons are skipped together with everything inside
        /// them, because continue also skips the recursion. The monitoring TextBlocks excluded by
        /// name keep their status colours, while other TextBlocks and all CheckBoxes get the given
        /// brush.
        /// </summary>
        private void SetTextColorRecursive(DependencyObject parent, System.Windows.Media.Brush brush)
        {
            int count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);

            for (int i = 0; i < count; i++)
            {
                DependencyObject child =
                    System.Windows.Media.VisualTreeHelper.GetChild(parent, i);

                if (child is Button)
                    continue;

                if (child is TextBlock tb &&
                    tb.Name != "TxtRamApp" &&
                    tb.Name != "TxtRamWebView" &&
                    tb.Name != "TxtCpu" &&
                    tb.Name != "TxtHealth" &&
                    tb.Name != "TxtMemoryWarning")
                {
                    tb.Foreground = brush;
                }

                if (child is CheckBox cb)
                    cb.Foreground = brush;

                SetTextColorRecursive(child, brush);
                CmbLanguage.Foreground = System.Windows.Media.Brushes.Black;
                CmbLanguage.Background = System.Windows.Media.Brushes.White;
                CmbTheme.Foreground = System.Windows.Media.Brushes.Black;
                CmbTheme.Background = System.Windows.Media.Brushes.White;
            }
        }

        /// <summary>
        /// Stopping both timers on close keeps any further tick from touching the WebView or the
        /// controls while the window shuts down.
        /// </summary>
        private void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            monitorTimer.Stop();
            healthTimer.Stop();
        }

        // =========================================================
        // WIN32 / PSAPI
        // =========================================================

        [DllImport("psapi.dll")]
        private static extern bool EmptyWorkingSet(IntPtr hProcess);

        /// <summary>
        /// MEMORYSTATUSEX is declared as a class, so it is passed by reference and the fields
        /// filled by Windows are visible to the caller.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern bool GlobalMemoryStatusEx(
            [In, Out] MEMORYSTATUSEX lpBuffer);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr CreateToolhelp32Snapshot(
            uint dwFlags,
            uint th32ProcessID);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool Process32First(
            IntPtr hSnapshot,
            ref PROCESSENTRY32 lppe);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool Process32Next(
            IntPtr hSnapshot,
            ref PROCESSENTRY32 lppe);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// This flag makes CreateToolhelp32Snapshot capture all processes. The process-id argument
        /// of 0 is ignored with this flag.
        /// </summary>
        private const uint TH32CS_SNAPPROCESS = 0x00000002;
        /// <summary>
        /// CreateToolhelp32Snapshot returns -1 on failure, not a null handle.
        /// </summary>
        private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        /// <summary>
        /// The field order mirrors the Windows PROCESSENTRY32 layout, and szExeFile is a fixed
        /// buffer of 260 characters (MAX_PATH). dwSize must equal the marshalled size of this
        /// struct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct PROCESSENTRY32
        {
            public uint dwSize;
            public uint cntUsage;
            public uint th32ProcessID;
            public IntPtr th32DefaultHeapID;
            public uint th32ModuleID;
            public uint cntThreads;
            public uint th32ParentProcessID;
            public int pcPriClassBase;
            public uint dwFlags;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szExeFile;
        }

        [StructLayout(LayoutKind.Sequential)]
        private class MEMORYSTATUSEX
        {
            public uint dwLength;
            public uint dwMemoryLoad;
            public ulong ullTotalPhys;
            public ulong ullAvailPhys;
            public ulong ullTotalPageFile;
            public ulong ullAvailPageFile;
            public ulong ullTotalVirtual;
            public ulong ullAvailVirtual;
            public ulong ullAvailExtendedVirtual;

            /// <summary>
            /// GlobalMemoryStatusEx requires dwLength to hold the structure size before the call,
            /// so every new instance is ready to pass.
            /// </summary>
            public MEMORYSTATUSEX()
            {
                dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX));
            }
        }
    }
}
