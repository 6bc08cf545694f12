/*
 * Runs the launcher window, which keeps a local game client in step with a remote JSON manifest
 * and offers play, folder choice, desktop shortcuts, news and a background slideshow. On load it
 * reads the remembered install folder and, when the client executable is there, starts a sync: it
 * fetches the manifest and compares each listed file against disk, using a hash cache and size
 * checks. It downloads what differs into a staging folder, four files at a time, verifying size
 * and SHA-256 for each. Only after every download succeeds does it move the files into the install
 * folder, re-verify them and record them in the cache. All network calls share one HttpClient and
 * one cancellation source, which Dispose cancels when the window closes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using IOPath = System.IO.Path;
using WinForms = System.Windows.Forms;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BravaNex
{
    public partial class MainWindow : Window, IDisposable
    {
        // Poznámka: režim "rychlý" je zapnutý natvrdo.
        private const bool FastMode = true;

        // paths / constants
        private const string ClientExeRel = @"ClassicUO\GalnevoUO.exe";
        /// <summary>
        /// Plain-text file under local application data that holds only the chosen install folder;
        /// it is written by the folder picker and read once on load.
        /// </summary>
        private static readonly string ConfigFile = IOPath.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BravaNex", "installpath.txt");
        /// <summary>
        /// Extensions that are always checked by full SHA-256 hash. Any other extension may be
        /// accepted on size alone while the fast mode constant is true. Comparison is against the
        /// lower-cased extension, so ".DLL" also matches.
        /// </summary>
        private static readonly string[] StrictExt = new[] { ".exe", ".dll", ".uop", ".mul", ".idx", ".def", ".dat" };
        /// <summary>
        /// Root for the manifest, the gallery list, gallery images and every downloaded file; the
        /// URL builders below trim a trailing slash from it before joining.
        /// </summary>
        private const string BaseUrl = "https://updates.example";
        private const string UpdateFolder = "UOclient";
        private const string RemoteManifestPath = "UOclient/manifest.json";
        private const string GalleryJsonPath = "launcher/gallery.json";

        /// <summary>
        /// Bound image list for the slideshow; it is filled on the UI thread by LoadGalleryAsync,
        /// so the observable notifications reach bindings safely.
        /// </summary>
        public ObservableCollection<string> GalleryUrls { get; } = new();
        /// <summary>
        /// Shape of one news entry in the news JSON. The property names match the JSON keys, and
        /// the empty defaults keep entries that lack a key free of null.
        /// </summary>
        private class NewsItem
        {
            /// <summary>
            /// Entries whose text is blank are skipped when the news panel is built.
            /// </summary>
            public string text { get; set; } = "";
            /// <summary>
            /// Parsed with DateTime.TryParse in the current culture; if it cannot be parsed, the
            /// entry is shown without a time.
            /// </summary>
            public string time { get; set; } = "";
        }

        // network / cancellation
        private readonly HttpClient _http;
        /// <summary>
        /// Shared cancellation for every request, retry delay and stream copy; cancelling it in
        /// Dispose ends all in-flight network work at once.
        /// </summary>
        private readonly CancellationTokenSource _cts = new();
        /// <summary>
        /// Caps staging downloads at four concurrent files. DownloadAllToStagingAsync acquires a
        /// slot before it starts each task and releases it in that task's finally block.
        /// </summary>
        private readonly SemaphoreSlim _parallelLimiter = new(4);

        // state
        private string _installPath = string.Empty;
        /// <summary>
        /// Set once on load and true only when the remembered folder already contains the client
        /// executable.
        /// </summary>
        private bool _hadLocalInstall;
        /// <summary>
        /// Guards Dispose so the Closing handler and any other caller release resources once.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Builds the HTTP stack, hooks the lifetime events and starts the news and gallery loads
        /// before the window is shown.
        /// </summary>
        public MainWindow()
        {
            // Must run first, because the lines after it touch named controls such as
            // LauncherVersionText.
            InitializeComponent();

            // Falls back to the window itself as the binding source, so XAML bindings such as
            // GalleryUrls resolve when no other DataContext was set.
            if (DataContext == null)
                DataContext = this;

            System.Net.ServicePointManager.DefaultConnectionLimit = 64;

            // Compressed responses are decoded transparently. The manifest hashes are therefore
            // compared against the decoded bytes written to disk.
            var handler = new SocketsHttpHandler
            {
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
                AllowAutoRedirect = true
            };

            // The ten-minute Timeout is a ceiling per request. GetStringWithTimeoutAsync adds its
            // own much shorter per-attempt limit through a linked token.
            _http = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromMinutes(10),
                DefaultRequestVersion = HttpVersion.Version11,
                DefaultVersionPolicy = HttpVersionPolicy.RequestVersionExact
            };
            // Shows the launcher's own version next to the client version that HardSyncAsync fills
            // in from the manifest later.
            LauncherVersionText.Text = "v" + LauncherSelfUpdate.GetDisplayVersion();

            Loaded += MainWindow_Loaded;
            // Closing the window disposes the client and cancels the token, so pending downloads
            // fail with cancellation instead of writing on.
            Closing += (_, __) => Dispose();
           // Fire-and-forget by design; LoadNewsFromServerAsync catches its own errors and reports
           // them in the news panel instead of throwing.
           _ = LoadNewsFromServerAsync();
            // Also fire-and-forget; any failure in the gallery load is swallowed and leaves the
            // background unchanged.
            _ = LoadGalleryAsync();
        }

        /// <summary>
        /// Idempotent cleanup. The token is cancelled before the client and semaphore are disposed,
        /// so awaiting operations observe cancellation before their resources go away.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            try
            {
                _cts.Cancel();
                _http.Dispose();
                _cts.Dispose();
                _parallelLimiter.Dispose();
            }
            catch { /* ignore */ }
        }

        /// <summary>
        /// "Valid" here means only that the client executable exists under the install path; no
        /// other file is checked.
        /// </summary>
        private bool HasValidLocalInstall()
            => !string.IsNullOrEmpty(_installPath) && File.Exists(IOPath.Combine(_installPath, ClientExeRel));

        /// <summary>
        /// Divides by 1024 until the value is below 1024 or the last unit is reached, so GB is the
        /// largest unit. For example, 1536 becomes "1.5 KB" and 5,000,000,000 becomes "4.66 GB".
        /// </summary>
        private static string FormatBytes(double bytes)
        {
            string[] units = { "B", "KB", "MB", "GB" };
            int i = 0;
            // The index bound stops at GB, so 2 TB shows as "2048 GB" instead of running past the
            // array.
            while (bytes >= 1024 && i < units.Length - 1) { bytes /= 1024; i++; }
            return $"{bytes:0.##} {units[i]}";
        }

        // ------------------ AssistantSelector state & shortcut helpers --------

        /// <summary>
        /// Přepočítá stav tlačítka „Zástupce“ podle vybraného asistenta a existence zástupce.
        /// </summary>
        private void UpdateShortcutButtonState()
        {
            // Reads the label of the selected ComboBoxItem; with nothing selected the chain yields
            // null and the button is disabled below.
            string? selected = (AssistantSelector.SelectedItem as ComboBoxItem)?.Content?.ToString();
            if (string.IsNullOrWhiteSpace(selected))
            {
                ShortcutButton.IsEnabled = false;
                ShortcutButton.Content = "Vytvořit zástupce";
                return;
            }

            // Maps the legacy alias to its current name first, so both names point at the same
            // shortcut file.
            selected = NormalizeAssistantName(selected);

            string shortcutPath = GetDesktopShortcutPathForAssistant(selected);
            // The button is enabled only while the shortcut for this assistant is missing, which
            // keeps the user from overwriting an existing .lnk.
            ShortcutButton.IsEnabled = !File.Exists(shortcutPath);
            ShortcutButton.Content = File.Exists(shortcutPath)
                ? $"Zástupce „{IOPath.GetFileName(shortcutPath)}“ už existuje"
                : $"Vytvořit zástupce ({selected})";
        }

        // ------------------ Hash & paths --------------------------------------

        private static string ComputeSha256Hex(string path)
        {
            // Opens with a 1 MB buffer and sequential-scan hint for large game files;
            // FileShare.Read lets other readers keep the file open while it is hashed.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.SequentialScan);
            using var sha = SHA256.Create();
            // Produces 64 lower-case hex characters. The comparisons below still use
            // OrdinalIgnoreCase, so manifest hashes in upper case also match.
            return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Turns any manifest or item path into forward-slash form without a leading slash; for
        /// example " \sub\dir\a.mul" becomes "sub/dir/a.mul". Null becomes an empty string.
        /// </summary>
        private static string NormalizeRel(string rel)
            => (rel ?? string.Empty).Replace('\\', '/').Trim().TrimStart('/');

        /// <summary>
        /// True when any path segment equals "Profiles" in any case, at any depth; for example
        /// "data/profiles/x.xml" is true. Such entries are never updated.
        /// </summary>
        private static bool IsInProfiles(string rel)
        {
            // RemoveEmptyEntries drops the empty segments that doubled slashes would create.
            var parts = NormalizeRel(rel).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            return parts.Any(p => p.Equals("Profiles", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns true for files that may be accepted on matching size alone, which is every
        /// extension outside StrictExt, including files with no extension at all.
        /// </summary>
        private static bool ShouldSizeOnly(string rel)
        {
            var ext = Path.GetExtension(rel).ToLowerInvariant();
            return !StrictExt.Contains(ext); // kód a data chceme striktně hashem
        }

        /// <summary>
        /// Joins a base and a relative path with exactly one slash, whatever slashes either side
        /// carries; no escaping is applied, unlike BuildFileUrl.
        /// </summary>
        private static string BuildAnyUrl(string baseUrl, string rel)
        {
            string b = (baseUrl ?? "").Trim().TrimEnd('/');
            string r = NormalizeRel(rel);
            return b + "/" + r;
        }

        /// <summary>
        /// Prefers a settings file inside the client subfolder if it already exists; otherwise it
        /// returns the root-level path, which is where a fresh file gets created.
        /// </summary>
        internal static string GetSettingsPath(string installPath)
        {
            string path = Path.Combine(installPath, "ClassicUO", "settings.json");
            // The existence check makes the choice depend on disk state, so the result can change
            // once a settings file appears in the subfolder.
            return File.Exists(path) ? path : Path.Combine(installPath, "settings.json");
        }

        /// <summary>
        /// Points the client's settings at the install folder and keeps every other key already in
        /// the file.
        /// </summary>
        private void EnsureSettingsAfterInstall(string installPath)
        {
            try
            {
                string path = GetSettingsPath(installPath);

                // When no settings file exists, a new one is created holding only the directory
                // key, and the parent folder is created first.
                if (!File.Exists(path))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    var freshNew = new JObject { ["ultimaonlinedirectory"] = installPath };
                    File.WriteAllText(path, freshNew.ToString(Newtonsoft.Json.Formatting.Indented));
                    return;
                }

                string json = File.ReadAllText(path);
                // An empty or whitespace-only file is treated as an empty object rather than
                // failing to parse.
                var jo = string.IsNullOrWhiteSpace(json) ? new JObject() : JObject.Parse(json);
                jo["ultimaonlinedirectory"] = installPath;
                File.WriteAllText(path, jo.ToString(Newtonsoft.Json.Formatting.Indented));
            }
            catch (Exception ex)
            {
                // Wraps every failure, including a parse error in a corrupt file, so
                // HardSyncAsync's catch shows one readable message.
                throw new InvalidOperationException("Nastavení klienta se nepodařilo zapsat: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Writes the directory key and a single-entry plugins array for the chosen assistant;
        /// errors go to the UI instead of propagating to the selection handler.
        /// </summary>
        private void SetAssistantInSettings(string installPath, string assistantName)
        {
            // Unknown names fall through to the default plugin path, so any selection always
            // yields some plugin entry.
            string pluginPath = assistantName switch
            {
                "Razor"            => @"Razor\Razor.exe",
                "Razor Enhanced"   => @"RazorEnhanced\RazorEnhanced.exe",
                "ClassicAssist"    => @"ClassicAssist\ClassicAssist.dll",
                "AssistUO"         => @"ClassicAssist\ClassicAssist.dll", // legacy alias
                _                  => @"RazorEnhanced\RazorEnhanced.exe"
            };

            try
            {
                string path = GetSettingsPath(installPath);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);

                // An existing file is kept and edited, while a missing or blank file starts from
                // an empty object.
                JObject jo = File.Exists(path)
                    ? (string.IsNullOrWhiteSpace(File.ReadAllText(path)) ? new JObject() : JObject.Parse(File.ReadAllText(path)))
                    : new JObject();

                jo["ultimaonlinedirectory"] = installPath;
                // Replaces the whole plugins array, so only one assistant is ever configured at a
                // time.
                jo["plugins"] = new JArray(pluginPath);

                File.WriteAllText(path, jo.ToString(Newtonsoft.Json.Formatting.Indented));
                StatusText.Text = $"✅ Zvolený asistent: {assistantName}";
            }
            catch (Exception ex)
            {
                // Shows a dialog but does not rethrow, so the selection change still finishes and
                // the shortcut button still updates.
                ShowError(ex);
            }
        }

        // ------------------ Assistant / shortcut helpers --------------------

        /// <summary>
        /// Starší název AssistUO vracíme jako ClassicAssist.
        /// </summary>
        private static string NormalizeAssistantName(string name)
            => name switch
            {
                "AssistUO" => "ClassicAssist",
                _          => name
            };

        /// <summary>
        /// Builds one fixed shortcut file-name pattern per normalized assistant, which the
        /// existence checks and the creation code all share.
        /// </summary>
        private static string GetShortcutFileNameForAssistant(string assistantName)
        {
            // jeden konzistentní tvar názvu
            string effective = NormalizeAssistantName(assistantName);
            // The .lnk extension is what makes the shell treat the file as a shortcut.
            return $"Galnevo UO - {effective}.lnk";
        }

        private static string GetDesktopShortcutPathForAssistant(string assistantName)
        {
            string fileName = GetShortcutFileNameForAssistant(assistantName);
            // Places the shortcut on the current user's desktop; the path is recomputed on each
            // call.
            return IOPath.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), fileName);
        }

        /// <summary>
        /// Writes the assistant choice into the settings only once an install folder is known;
        /// before that it just refreshes the shortcut button.
        /// </summary>
        private void AssistantSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Before the Loaded handler or the folder picker sets the path, there is no folder to
            // write settings into.
            if (string.IsNullOrEmpty(_installPath))
            {
                UpdateShortcutButtonState();
                return;
            }

            // Uses the raw label here, and SetAssistantInSettings maps both the old and new names
            // itself.
            string? selected = (AssistantSelector.SelectedItem as ComboBoxItem)?.Content?.ToString();
            if (!string.IsNullOrEmpty(selected))
                SetAssistantInSettings(_installPath, selected);

            UpdateShortcutButtonState();
        }

        /// <summary>
        /// Vrací .ico pro daného asistenta; pokud neexistuje, zvolí logo.
        /// </summary>
        private static string GetAssistantIconPath(string installPath, string assistantName)
        {
            // Maps each assistant name to an icon file in the install root; unknown names use the
            // logo icon.
            string ico = assistantName switch
            {
                "Razor" => "icon3.ico",
                "Razor Enhanced" => "icon1.ico",
                "ClassicAssist" => "icon2.ico",
                "AssistUO" => "icon2.ico", // legacy alias
                _ => "Galnevo.ico"
            };

            string path = IOPath.Combine(installPath, ico);
            // Falls back to the logo when the assistant icon is absent. The logo may be absent as
            // well, which the caller checks before using the path.
            if (!File.Exists(path))
                path = IOPath.Combine(installPath, "Galnevo.ico");

            return path;
        }

        /// <summary>
        /// Vytvoří zástupce na ploše. Pokud už existuje, vrací false.
        /// </summary>
        private bool CreateDesktopShortcutIfMissing(string exePath, string iconPath, string assistantName)
        {
            try
            {
                // Checked again here even though the click handler already checked it, so a
                // shortcut is never overwritten.
                string shortcutPath = GetDesktopShortcutPathForAssistant(assistantName);
                if (File.Exists(shortcutPath))
                    return false;

                // Creates the Windows Script Host shell through COM late binding; its
                // CreateShortcut returns a shortcut object whose properties are set and then
                // written by Save.
                Type? t = Type.GetTypeFromProgID("WScript.Shell");
                dynamic shell = Activator.CreateInstance(t!)!;
                dynamic sc = shell.CreateShortcut(shortcutPath);
                sc.TargetPath = exePath;
                sc.WorkingDirectory = Path.GetDirectoryName(exePath);
                sc.Description = $"Spustit Galnevo UO ({assistantName})";
                // Without an icon file, the shortcut shows the executable's own icon.
                if (File.Exists(iconPath))
                    sc.IconLocation = iconPath;
                sc.Save();

                return true;
            }
            catch (Exception)
            {
                // Every failure, including a missing COM class, is reported only as false; the
                // caller turns that into a generic status message.
                return false;
            }
        }

        /// <summary>
        /// Validates in order: known folder, selected assistant, existing executable, shortcut not
        /// yet present. Each failed step shows its own status and stops.
        /// </summary>
        private void CreateShortcut_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_installPath))
            {
                StatusText.Text = "❌ Nejprve nainstaluj/zkontroluj klienta.";
                return;
            }

            // Trimmed before the blank check so a whitespace-only label counts as no selection.
            string? assistant = (AssistantSelector.SelectedItem as ComboBoxItem)?.Content?.ToString()?.Trim();
            if (string.IsNullOrWhiteSpace(assistant))
            {
                StatusText.Text = "❌ Vyber asistenta (Razor / Razor Enhanced / ClassicAssist).";
                return;
            }

            // Normalized before the name is used for the icon and the shortcut file, so the legacy
            // alias produces the same shortcut as its current name.
            assistant = NormalizeAssistantName(assistant);

            string exePath = Path.Combine(_installPath, ClientExeRel);
            // The shortcut would point at nothing until a sync has installed the executable.
            if (!File.Exists(exePath))
            {
                StatusText.Text = "❌ GalnevoUO.exe nebyl nalezen. Nejprve dokonči aktualizaci.";
                return;
            }

            // ikona pro daného asistenta (fallback na logo)
            string iconPath = GetAssistantIconPath(_installPath, assistant);

            // If the shortcut already exists, the button is disabled and nothing is rewritten.
            string shortcutPath = GetDesktopShortcutPathForAssistant(assistant);
            if (File.Exists(shortcutPath))
            {
                StatusText.Text = $"ℹ️ Zástupce „{IOPath.GetFileName(shortcutPath)}“ už existuje.";
                ShortcutButton.IsEnabled = false;
                return;
            }

            // The button is disabled only on success; after a failure the user can try again.
            bool created = CreateDesktopShortcutIfMissing(exePath, iconPath, assistant);
            if (created)
            {
                StatusText.Text = $"✅ Vytvořen zástupce: {IOPath.GetFileName(shortcutPath)}";
                ShortcutButton.IsEnabled = false;
            }
            else
            {
                StatusText.Text = "❌ Zástupce se nepodařilo vytvořit.";
            }
        }
        // ---------------------------- Progress -------------------------------
        private void Progress_SetRange(double max)
        {
            // Clearing any running animation on Value lets the plain assignments below take effect
            // immediately.
            DownloadProgress.BeginAnimation(ProgressBar.ValueProperty, null);
            DownloadProgress.IsIndeterminate = false;
            DownloadProgress.Minimum = 0;
            // A maximum of at least 1 keeps a zero-length range, such as an empty total, from
            // leaving the bar with no span.
            DownloadProgress.Maximum = Math.Max(1, max);
            DownloadProgress.Value = 0;
        }

        private void Progress_SetValue(double value)
        {
            if (value < 0) value = 0;
            // Clamps into [0, Maximum]. Counts that overshoot, such as bytes counted again after a
            // restarted download, therefore still show as full.
            var target = Math.Min(value, DownloadProgress.Maximum);
            // Any animation on Value would override the local value, so it is removed before each
            // set.
            DownloadProgress.BeginAnimation(ProgressBar.ValueProperty, null);
            DownloadProgress.Value = target;
        }

        /// <summary>
        /// Fills the bar to whatever range was last set by Progress_SetRange.
        /// </summary>
        private void Progress_Complete()
        {
            Progress_SetValue(DownloadProgress.Maximum);
        }

        /// <summary>
        /// Shows the message both in the status line and in a modal dialog owned by this window.
        /// </summary>
        private void ShowError(Exception ex)
        {
            StatusText.Text = "❌ " + ex.Message;
            // Modal; the awaiting sync flow does not go on until the user dismisses it.
            MessageBox.Show(this, ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>
        /// Indeterminate mode shows activity while the manifest is fetched; Progress_SetRange
        /// switches back to a determinate bar afterwards.
        /// </summary>
        private void ResetProgress()
        {
            DownloadProgress.BeginAnimation(ProgressBar.ValueProperty, null);
            // Stays in this mode until a real range is known, because the file count is not known
            // before the manifest arrives.
            DownloadProgress.IsIndeterminate = true;
            DownloadProgress.Value = 0;
            SpeedText.Text = string.Empty;
        }

        // -------------------------- UI handlers ------------------------------

        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // stav před loadnutím manifestu
            BrowseButton.IsEnabled = false;
            // Both actions stay disabled until the sync, or the lack of a local install, decides
            // which one to offer.
            PlayButton.IsEnabled = false;
            StatusText.Text = "Inicializace…";
            // Called early so the shortcut button reflects the initial selection before any async
            // work.
            UpdateShortcutButtonState();

            // A remembered folder that no longer exists is ignored, and the user is asked to pick
            // again.
            if (File.Exists(ConfigFile))
            {
                string saved = File.ReadAllText(ConfigFile).Trim();
                // Only the directory must exist here; HasValidLocalInstall then also requires the
                // executable.
                if (Directory.Exists(saved))
                    _installPath = saved;
            }

            // Only a folder with the executable starts an automatic sync; otherwise the user must
            // choose a folder first, even a remembered one.
            _hadLocalInstall = HasValidLocalInstall();

            // async void is acceptable here because HardSyncAsync catches all its own exceptions.
            if (_hadLocalInstall)
            {
                StatusText.Text = "Kontroluji soubory…";
                await HardSyncAsync(_installPath);
            }
            else
            {
                StatusText.Text = "Vyber složku";
                BrowseButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Lets the user choose the install folder, saves it before syncing and then runs the same
        /// sync as on load.
        /// </summary>
        private async void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            // Pozn.: používáme System.Windows.Forms FolderBrowserDialog
            var dlg = new WinForms.FolderBrowserDialog
            {
                Description = "Vyber složku, kde má být klient Galnevo."
            };

            // Cancelling leaves the previous path and button states as they were.
            if (dlg.ShowDialog() != WinForms.DialogResult.OK)
            {
                StatusText.Text = "Zrušeno.";
                return;
            }

            // The chosen folder need not contain a client yet; the sync downloads every missing
            // file into it.
            _installPath = dlg.SelectedPath;
            // The config folder may not exist on first run, so it is created before the path is
            // written.
            Directory.CreateDirectory(IOPath.GetDirectoryName(ConfigFile)!);
            File.WriteAllText(ConfigFile, _installPath);

            BrowseButton.IsEnabled = false;
            StatusText.Text = "Kontroluji soubory…";

            // HardSyncAsync re-enables Browse or Play itself depending on the outcome.
            await HardSyncAsync(_installPath);
        }

        /// <summary>
        /// Starts the client from its own folder and then closes the launcher.
        /// </summary>
        private void PlayButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string exe = Path.Combine(_installPath, ClientExeRel);
                if (!File.Exists(exe))
                    throw new FileNotFoundException("GalnevoUO.exe nebyl nalezen", exe);

                // The working directory is set to the executable's folder so the client resolves
                // its relative files from there.
                Process.Start(new ProcessStartInfo
                {
                    FileName = exe,
                    WorkingDirectory = Path.GetDirectoryName(exe) ?? string.Empty
                });

                // Shuts down only after Process.Start returns; if the start throws, the launcher
                // stays open and shows the error.
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        // --------------------------- Window drag -----------------------------

        private void WindowDrag_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove needs the left button to be down, so the press state is checked first.
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                // Moves the borderless window while the button stays held.
                this.DragMove();
            }
        }

        /// <summary>
        /// Custom title-bar button for a window without standard chrome.
        /// </summary>
        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Ends the whole application instead of closing only this window; the Closing handler
        /// still disposes network resources.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }

        // ---------------------- Download core (stáhni až pak nahrad) ----------

        private async Task DownloadFileWithRetryAsync(
            string url, string destination, ManifestFile mf, IProgress<long>? prog)
        {
            int attempt = 0;
            for (;;)
            {
                try
                {
                    await DownloadOnceAsync(url, destination, mf, prog);
                    break;
                }
                catch (Exception ex) when ((ex is IOException or HttpRequestException) && attempt < 3)
                {
                    attempt++;
                    await Task.Delay(1000, _cts.Token);
                }
            }
        }

        private async Task DownloadOnceAsync(
            string url, string destination, ManifestFile mf, IProgress<long>? prog)
        {
            async Task<HttpResponseMessage> SendRangeAsync(long resumeFrom)
            {
                var req = new HttpRequestMessage(HttpMethod.Get, url);
                if (resumeFrom > 0 && resumeFrom < mf.Size)
                    req.Headers.Range = new RangeHeaderValue(resumeFrom, null);
                return await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, _cts.Token);
            }

            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);

            string tmp = destination + ".partial";
            long existing = File.Exists(tmp) ? new FileInfo(tmp).Length : 0;

            // když už cílový soubor je validní, tak si ho ponechej (žádný re-download)
            if (File.Exists(destination) && new FileInfo(destination).Length == mf.Size && HashMatches(destination, mf.Hash))
            {
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                return;
            }

            // --- nejdřív pokus o resume ---
            using (var resp1 = await SendRangeAsync(existing))
            {
                if (resp1.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable ||
                    (existing > 0 && resp1.StatusCode == HttpStatusCode.OK))
                {
                    // --- zneplatněný .partial → start od 0 ---
                    // smaž staré .partial
                    try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }

                    existing = 0;
                    using (var resp2 = await SendRangeAsync(0))
                    {
                        resp2.EnsureSuccessStatusCode();

                        await using var src = await resp2.Content.ReadAsStreamAsync(_cts.Token);
                        await using var dst = new FileStream(
                            tmp, FileMode.Create, FileAccess.Write, FileShare.None, 128 * 1024, useAsync: true);

                        var buffer = new byte[128 * 1024];
                        int n;
                        while ((n = await src.ReadAsync(buffer.AsMemory(0, buffer.Length), _cts.Token)) > 0)
                        {
                            await dst.WriteAsync(buffer.AsMemory(0, n), _cts.Token);
                            prog?.Report(n);
                        }
                    } // dispose resp2; ve všech cestách se píše do `tmp`

                    if (!HashMatches(tmp, mf.Hash))
                        throw new InvalidOperationException("Checksum mismatch: " + destination);

                    if (File.Exists(destination))
                        File.Replace(tmp, destination, destination + ".bak");
                    else
                        File.Move(tmp, destination);

                    var bak2 = destination + ".bak";
                    if (File.Exists(bak2)) { try { File.Delete(bak2); } catch { } }

                    return;
                }

                // --- resume pokus OK → dopsat do .partial ---
                resp1.EnsureSuccessStatusCode();
                var buf = new byte[128 * 1024];
                await using (var src = await resp1.Content.ReadAsStreamAsync(_cts.Token))
                await using (var dst = new FileStream(
                    tmp, existing > 0 ? FileMode.Append : FileMode.Create,
                    FileAccess.Write, FileShare.None, 128 * 1024, useAsync: true))
                {
                    int n;
                    while ((n = await src.ReadAsync(buf.AsMemory(0, buf.Length), _cts.Token)) > 0)
                    {
                        await dst.WriteAsync(buf.AsMemory(0, n), _cts.Token);
                        prog?.Report(n);
                    }
                }
            }

            if (!HashMatches(tmp, mf.Hash))
                throw new InvalidOperationException("Checksum mismatch: " + destination);

            if (File.Exists(destination))
                File.Replace(tmp, destination, destination + ".bak");
            else
                File.Move(tmp, destination);

            var bak = destination + ".bak";
            if (File.Exists(bak))
                try { File.Delete(bak); } catch { }
        }

        /// <summary>
        /// Normalizes the expected value, with null becoming empty, before a case-insensitive
        /// comparison with the file's real SHA-256.
        /// </summary>
        private static bool HashMatches(string path, string expectedHex)
        {
            // An empty expected hash can never equal the 64-character hex value, so a manifest
            // entry without a hash always fails verification.
            expectedHex = (expectedHex ?? "").Trim().ToLowerInvariant();
            return string.Equals(ComputeSha256Hex(path), expectedHex, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Fetches a text resource with a fresh timeout for each attempt; after the last failed
        /// attempt it throws one error that names the resource and the last cause.
        /// </summary>
        private async Task<string> GetStringWithTimeoutAsync(
            Uri url,
            TimeSpan perRequestTimeout,
            int retries,
            string what)
        {
            Exception? last = null;
            // retries counts total attempts, so the manifest call with 3 makes at most three
            // requests.
            for (int attempt = 1; attempt <= retries; attempt++)
            {
                try
                {
                    // Linked to the window token, so either closing the window or the per-attempt
                    // timeout cancels this request.
                    using var linked = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
                    linked.CancelAfter(perRequestTimeout);

                    using var resp = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, linked.Token);
                    resp.EnsureSuccessStatusCode();

                    return await resp.Content.ReadAsStringAsync(linked.Token);
                }
                catch (Exception ex)
                {
                    last = ex;
                    // Also waits after the final failed attempt. Because it uses the window token,
                    // closing the window during the wait ends the loop with a cancellation
                    // exception.
                    await Task.Delay(500, _cts.Token);
                }
            }
            // The inner exception keeps the last cause for diagnostics while the message stays
            // user-facing.
            throw new InvalidOperationException($"Nelze načíst {what} z {url}. Poslední chyba: {last?.Message}", last);
        }

        /// <summary>
        /// Builds the manifest address from the fixed constants and fetches it with up to three
        /// 12-second attempts.
        /// </summary>
        private async Task<string> FetchRemoteManifestJsonAsync()
        {
            var httpsUrl = new Uri(BaseUrl + "/" + RemoteManifestPath);                 // https

            StatusText.Text = "Stahuji manifest (HTTPS)…";
            // Returns the raw JSON; parsing and the empty-manifest check happen in HardSyncAsync.
            return await GetStringWithTimeoutAsync(httpsUrl, TimeSpan.FromSeconds(12), retries: 3, "manifest (HTTPS)");
        }

        /// <summary>
        /// Forms a download URL from base, folder and file path; for example, folder "\sub\" and
        /// path "a b/c.dat" give base + "/sub/a%20b/c.dat".
        /// </summary>
        private static string BuildFileUrl(string baseUrl, string folder, string relPath)
        {
            string cleanBase = (baseUrl ?? "").Trim().TrimEnd('/');
            string body = (folder ?? "").Replace('\\', '/').Trim().Trim('/');
            string rel = NormalizeRel(relPath);
            // Escapes characters such as spaces in the relative path while keeping its slashes as
            // path separators.
            return $"{cleanBase}/{body}/{Uri.EscapeUriString(rel).Replace("%2F", "/")}";
        }

        // ------------------ Compare against disk ------------------------------

        private static List<UpdateItem> BuildCandidatesAgainstDisk(
            ManifestRoot remote, string root, IProgress<int>? stepProgress, HashCache? cache, bool fastMode)
        {
            // Collects only the files that must be downloaded; everything else counts as up to
            // date.
            var candidates = new List<UpdateItem>();
            int step = 0;

            // Each manifest entry reports exactly one step, skipped Profiles entries included, so
            // the final step equals Files.Count and fills the range set by the caller.
            foreach (var kv in remote.Files)
            {
                string rel = NormalizeRel(kv.Key);
                // User profile files are never compared or replaced, whatever the manifest lists.
                if (IsInProfiles(rel))
                {
                    stepProgress?.Report(++step);
                    continue; // uživatelské profily vynechat vždy
                }

                var mf = kv.Value;
                var local = IOPath.Combine(root, rel.Replace('/', IOPath.DirectorySeparatorChar));
                var partial = local + ".partial";

                bool needs = true;

                // A missing local file leaves needs true and becomes a "new" candidate.
                if (File.Exists(local))
                {
                    try
                    {
                        var fi = new FileInfo(local);

                        // velikost musí sedět; jinak rovnou aktualizovat
                        if (fi.Length == mf.Size)
                        {
                            // 1) když máme cache a hash se shoduje, hned máme hotovo
                            if (cache != null && cache.TryMatch(rel, fi, (mf.Hash ?? "").ToLowerInvariant()))
                            {
                                // A cache hit counts as verified without reading the file. What
                                // counts as a hit is decided inside HashCache.TryMatch.
                                needs = false;
                            }
                            else
                            {
                                // 2) FastMode + velikost OK → ber jako hotovo (bez hashování)
                                //    vhodné pro textury/skiny/ogg/uogg…
                                if (fastMode && ShouldSizeOnly(rel))
                                {
                                    // With a matching size, a non-strict file such as a texture or
                                    // sound is accepted without hashing.
                                    needs = false;
                                    // aspoň uložíme „známý stav“ do cache, aby příště byl skip bez hashování
                                    cache?.PutKnown(rel, fi.Length, fi.LastWriteTimeUtc, (mf.Hash ?? "").ToLowerInvariant());
                                }
                                else
                                {
                                    // 3) striktní soubory → spočítat skutečný hash
                                    var gotHash = ComputeSha256Hex(local);
                                    // Strict files with a matching size are hashed in full; a
                                    // match is cached so a later run can skip the hash.
                                    needs = !string.Equals(gotHash, (mf.Hash ?? "").ToLowerInvariant(),
                                                           StringComparison.OrdinalIgnoreCase);
                                    if (!needs)
                                        cache?.Put(rel, fi, gotHash);
                                }
                            }
                        }
                    }
                    catch
                    {
                        // I/O errors such as a locked or unreadable file force a download instead
                        // of failing the whole check.
                        needs = true; // jakákoli chyba → přidat do fronty
                    }
                }

                // rozpracované .partial → raději stáhnout celé, ať je to 1:1 s manifestem
                if (!needs && File.Exists(partial))
                    needs = true;

                // The status label tells an update apart from a first install of that file.
                if (needs)
                {
                    // Candidates keep the normalized path, which the staging, commit and
                    // verification steps all use as the manifest key and the disk path.
                    candidates.Add(new UpdateItem
                    {
                        Selected = true,
                        RelPath = rel,
                        Size = mf.Size,
                        Status = File.Exists(local) ? "Aktualizace" : "Nový"
                    });
                }

                // Runs on a worker thread. The Progress<int> passed in was created on the UI
                // thread, so its callback updates the bar there.
                stepProgress?.Report(++step);
            }

            // Saves whatever the checks added, so the next run can skip hashing for these files.
            cache?.Save();
            return candidates;
        }

        // --------------------- Staging impl -----------------------

        private static string GetStagingRoot(string installRoot)
            => IOPath.Combine(installRoot, ".mk_staging");

        /// <summary>
        /// Best-effort recursive delete; failures are swallowed so cleanup never masks the real
        /// result.
        /// </summary>
        private static void WipeDirectory(string dir)
        {
            try
            {
                // A missing folder is a no-op.
                if (Directory.Exists(dir))
                    Directory.Delete(dir, recursive: true);
            }
            catch { /* ignore */ }
        }

        /// <summary>
        /// Downloads one file into the staging tree, resuming a .partial file where possible, and
        /// renames it into place only after its size and SHA-256 match the manifest.
        /// </summary>
        private async Task StageDownloadOnceAsync(
            string url, string stagedPath, ManifestFile mf, IProgress<long>? prog)
        {
            // A Range header is sent only when a resume point lies strictly inside the file. At 0,
            // or at or past the expected size, a plain full request is made.
            async Task<HttpResponseMessage> SendRangeAsync(long from)
            {
                var req = new HttpRequestMessage(HttpMethod.Get, url);
                // For example, 3 MB of a 10 MB file already on disk requests only from byte
                // 3,145,728 onward.
                if (from > 0 && from < mf.Size)
                    req.Headers.Range = new RangeHeaderValue(from, null);
                return await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, _cts.Token);
            }

            // Recreates the subfolder layout of the relative path inside staging.
            Directory.CreateDirectory(Path.GetDirectoryName(stagedPath)!);

            string tmp = stagedPath + ".partial";

            // Pokud už je ve stagingu a sedí hash/velikost, přeskoč
            if (File.Exists(stagedPath))
            {
                // A staged file left by an earlier run that already matches is reused, so a
                // retried sync does not download it again.
                var fi = new FileInfo(stagedPath);
                // Size is checked before hashing, so a wrong-sized file is rejected without being
                // read.
                if (fi.Length == mf.Size && HashMatches(stagedPath, mf.Hash))
                {
                    if (File.Exists(tmp)) try { File.Delete(tmp); } catch { }
                    return;
                }
                // A staged file that does not match is removed so the rename at the end can place
                // a fresh copy.
                try { File.Delete(stagedPath); } catch { }
            }

            // The length of the leftover .partial becomes the resume offset.
            long existing = File.Exists(tmp) ? new FileInfo(tmp).Length : 0;
            // A partial longer than the expected size cannot be a prefix of the file, so it is
            // dropped and the download starts again from zero.
            if (existing > mf.Size) { try { File.Delete(tmp); } catch { } existing = 0; }

            // --- resume pokus ---
            using (var first = await SendRangeAsync(existing))
            {
                // Restarts when the server rejects the range (416), or when it answers 200 to a
                // resume request. A 200 carries the whole body, and appending it to the partial
                // would corrupt the file.
                var needRestart =
                    first.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable ||
                    (existing > 0 && first.StatusCode == HttpStatusCode.OK);

                if (needRestart)
                {
                    try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                    existing = 0;
                }

                // On a restart the first response is replaced by a fresh full request; otherwise
                // the first response body is streamed directly.
                using var resp = needRestart ? await SendRangeAsync(0) : first;
                resp.EnsureSuccessStatusCode();

                // Appends when resuming and truncates otherwise, matching whether the response is
                // a tail (206) or a whole file.
                await using (var src = await resp.Content.ReadAsStreamAsync(_cts.Token))
                await using (var dst = new FileStream(
                    tmp, existing > 0 ? FileMode.Append : FileMode.Create,
                    FileAccess.Write, FileShare.None, 128 * 1024, useAsync: true))
                {
                    byte[] buf = new byte[128 * 1024];
                    int n;
                    while ((n = await src.ReadAsync(buf.AsMemory(0, buf.Length), _cts.Token)) > 0)
                    {
                        await dst.WriteAsync(buf.AsMemory(0, n), _cts.Token);
                        prog?.Report(n);
                    }
                }
            }

            // --- validace velikosti i hashe POUZE do stagingu ---
            var sz = new FileInfo(tmp).Length;
            // Size and hash are both checked before the rename, so only verified files ever appear
            // under their final staged name.
            var sh = ComputeSha256Hex(tmp);
            // The message lists expected and actual size and hash; DownloadAllToStagingAsync
            // stores it as this file's error line.
            if (sz != mf.Size || !string.Equals(sh, (mf.Hash ?? "").ToLowerInvariant(), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"Checksum mismatch while staging: {stagedPath}\n" +
                                                    $"Expected: size={mf.Size}, sha256={mf.Hash}\n" +
                                                    $"Got:      size={sz}, sha256={sh}");

            if (File.Exists(stagedPath)) { try { File.Delete(stagedPath); } catch { } }
            // The rename is the only step that makes a file look complete to the commit stage.
            File.Move(tmp, stagedPath);
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
        }

        /// <summary>
        /// Stages all candidates in parallel and returns one error line per failed file instead of
        /// throwing, so the caller can abort before anything in the install folder changes.
        /// </summary>
        private async Task<List<string>> DownloadAllToStagingAsync(
            ManifestRoot remote,
            string installRoot,
            List<UpdateItem> items,
            IProgress<long>? byteProgress)
        {
            // Staging sits inside the install folder, so the later File.Replace and File.Move stay
            // on one volume.
            var staging = GetStagingRoot(installRoot);
            Directory.CreateDirectory(staging);

            var errors = new List<string>();
            var tasks = new List<Task>();

            // Awaiting the semaphore inside the loop holds back task creation until one of the
            // four slots is free.
            foreach (var it in items)
            {
                // Closing the window cancels this wait, which throws out of the loop.
                await _parallelLimiter.WaitAsync(_cts.Token);
                // Each file runs as a pool task; its own try/catch turns failures into error text,
                // so Task.WhenAll only waits.
                tasks.Add(Task.Run(async () =>
                {
                    try
                    {
                        string url = BuildFileUrl(BaseUrl, UpdateFolder, it.RelPath);
                        string dst = Path.Combine(staging, it.RelPath.Replace('/', Path.DirectorySeparatorChar));
                        var mf = remote.Files[it.RelPath];
                        await StageDownloadOnceAsync(url, dst, mf, byteProgress);
                    }
                    catch (Exception ex)
                    {
                        // The lock is needed because several tasks can fail at the same time and
                        // List<T> is not thread-safe.
                        lock (errors) errors.Add(it.RelPath + ": " + ex.Message);
                    }
                    finally
                    {
                        // The release in finally frees the slot on success and on failure alike.
                        _parallelLimiter.Release();
                    }
                }, _cts.Token));
            }

            // Returns only after every staged download has finished or failed.
            await Task.WhenAll(tasks);
            return errors;
        }

        /// <summary>
        /// Moves each staged file over its install counterpart, in candidate order, then deletes
        /// the staging folder.
        /// </summary>
        private void CommitFromStaging(string installRoot, List<UpdateItem> items)
        {
            string staging = GetStagingRoot(installRoot);

            foreach (var it in items)
            {
                var src = Path.Combine(staging, it.RelPath.Replace('/', Path.DirectorySeparatorChar));
                var dst = Path.Combine(installRoot, it.RelPath.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(dst)!);

                // A missing staged file stops the commit with an exception; files earlier in the
                // list have already been moved by then.
                if (!File.Exists(src))
                    throw new FileNotFoundException("Staged file missing", src);

                // File.Replace swaps an existing file and leaves the old one as .bak; a new file
                // is simply moved.
                if (File.Exists(dst))
                    File.Replace(src, dst, dst + ".bak");
                else
                    File.Move(src, dst);

                // .bak po sobě klidně hned uklidíme
                try
                {
                    var bak = dst + ".bak";
                    if (File.Exists(bak)) File.Delete(bak);
                }
                catch { /* ignore */ }
            }

            // staging smažeme až dávkově, voláme po Commit
            WipeDirectory(staging);
        }

        // ---------------------- Main sync flow ----------------------------

        private async Task HardSyncAsync(string folder)
        {
            // Every failure below ends in the single catch at the bottom, which decides whether
            // Play stays available.
            try
            {
                BrowseButton.IsEnabled = false;
                PlayButton.IsEnabled = false;
                // Shows indeterminate progress while the manifest is fetched.
                ResetProgress();

                // 1) načtení manifestu s fallbackem
                ManifestRoot remote;
                try
                {
                    // With the manifest fetch failing, the flow cannot continue; the inner catch
                    // below decides whether the current install can still be played.
                    var manifestJson = await FetchRemoteManifestJsonAsync();
                    remote = JsonConvert.DeserializeObject<ManifestRoot>(manifestJson) ?? new ManifestRoot();
                    // A manifest with no files is rejected, since nothing could be compared or
                    // installed.
                    if (remote.Files == null || remote.Files.Count == 0)
                        throw new InvalidOperationException("Manifest je prázdný nebo neplatný.");
                    if (!string.IsNullOrEmpty(remote.ClientVersion))
                        ClientVersionText.Text = "Client v" + remote.ClientVersion;
                }
                catch (Exception ex)
                {
                    ShowError(new Exception("Nepodařilo se načíst manifest. " + ex.Message, ex));
                    // Without a manifest, an existing client can still be launched as is; without
                    // one, the user must pick a folder again.
                    if (File.Exists(Path.Combine(folder, ClientExeRel)))
                    {
                        StatusText.Text = "⚠️ Nelze ověřit aktualizace – můžeš hrát se stávající verzí.";
                        PlayButton.IsEnabled = true;
                        return;
                    }
                    else
                    {
                        StatusText.Text = "❌ Manifest nelze načíst. Vyber složku.";
                        BrowseButton.IsEnabled = true;
                        return;
                    }
                }

                // 2) rychlý precheck na CPU → kandidáti k aktualizaci
                Progress_SetRange(remote.Files.Count);
                SpeedText.Text = "";
                StatusText.Text = "Kontroluji soubory…";

                // Created on the UI thread, so the worker's step reports are marshalled back to
                // update the bar.
                var stepProg = new Progress<int>(v => Progress_SetValue(v));
                // The cache is loaded from the install folder and passed into the disk comparison.
                var cache = HashCache.Load(folder);

                // Disk checking and hashing run off the UI thread so the window stays responsive.
                List<UpdateItem> candidates = await Task.Run(
                    () => BuildCandidatesAgainstDisk(remote, folder, stepProg, cache, fastMode: FastMode),
                    _cts.Token);

                Progress_Complete();

                // With nothing to download, the settings file is still refreshed, so a moved
                // install folder gets its new path written.
                if (candidates.Count == 0)
                {
                    EnsureSettingsAfterInstall(folder);
                    StatusText.Text = "Vše aktuální.";
                    PlayButton.IsEnabled = true;
                    return;
                }

                // 3) stažení → do STAGING → validace → commit
                long totalBytes = candidates.Sum(i => i.Size);
                // The bar now counts bytes instead of files; this range is the sum of the
                // candidates' manifest sizes.
                Progress_SetRange(totalBytes);
                StatusText.Text = $"Stahuji {candidates.Count} souborů • {FormatBytes(totalBytes)}";

                // Written by the progress callback and read by the timer, so both use Interlocked.
                long transferred = 0;
                var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
                long prev = 0;
                // Smoothed bytes per second for the speed label.
                double bps = 0; // EWMA

                // Every 200 ms this updates the bar and the speed from the byte counter.
                timer.Tick += (_, __) =>
                {
                    long cur = Interlocked.Read(ref transferred);
                    long delta = cur - prev;
                    prev = cur;
                    // Bytes in one tick divided by the tick length. For example, 1 MB in a tick
                    // gives 5 MB/s.
                    double speed = delta / 0.2; // bytes/s
                    // Smoothing with weight 0.2 on the newest sample: from 0, a first 5 MB/s
                    // sample shows 1 MB/s, and a second shows 1.8 MB/s.
                    bps = bps * 0.8 + speed * 0.2;

                    Progress_SetValue(cur);
                    SpeedText.Text = FormatBytes(bps) + "/s";
                };
                timer.Start();

                // This Progress<long> was also created on the UI thread, so each chunk report adds
                // the byte count there.
                var errors = await DownloadAllToStagingAsync(
                    remote, folder, candidates,
                    new Progress<long>(b => Interlocked.Add(ref transferred, b)));

                timer.Stop();
                SpeedText.Text = "";
                Progress_Complete();

                // Any staging error aborts before the commit, so the install folder keeps its
                // previous files.
                if (errors.Count > 0)
                {
                    // nic se instalačně NEPSAL, staging smažem a oznámíme chybu
                    WipeDirectory(GetStagingRoot(folder));
                    // Lists at most 15 errors and then the number of the rest. With 20 failures,
                    // the message shows 15 lines and a remainder of 5.
                    throw new InvalidOperationException(
                        "Některé soubory se nepodařilo stáhnout korektně:\n\n" +
                        string.Join("\n", errors.Take(15)) +
                        (errors.Count > 15 ? $"\n… a další ({errors.Count - 15})" : ""));
                }

                // This status is set just before the commit step starts.
                StatusText.Text = "Instaluji aktualizace…";

                // 3b) finální commit do instalace (teď je šance, že NIC nesáhá na Profiles, jen kandidáty)
                CommitFromStaging(folder, candidates);

                // 3c) cache doplnit o nově nainstalované soubory (včetně exe)
                cache = HashCache.Load(folder);
                // Each committed file is checked again for existence, size and hash before it is
                // recorded in the cache.
                foreach (var rel in candidates.Select(c => c.RelPath))
                {
                    var dst = Path.Combine(folder, rel.Replace('/', Path.DirectorySeparatorChar));
                    var mf  = remote.Files[rel];
                    // A mismatch here throws into the outer catch, which keeps Play enabled only
                    // if the executable exists.
                    if (!File.Exists(dst) || new FileInfo(dst).Length != mf.Size || !HashMatches(dst, mf.Hash))
                        throw new InvalidOperationException("Soubor po instalaci nesedí: " + rel);

                    var fi = new FileInfo(dst);
                    // Recorded as a known state, so the next run's comparison can skip hashing
                    // these files.
                    cache.PutKnown(rel, fi.Length, fi.LastWriteTimeUtc, (mf.Hash ?? "").ToLowerInvariant());
                }
                // The reloaded cache with the new entries is written back to disk.
                cache.Save();

                // 4) dopiš potřebná nastavení ClassicUO a hotovo
                EnsureSettingsAfterInstall(folder);

                StatusText.Text = "Hotovo – můžeš hrát!";
                PlayButton.IsEnabled = true;
            }
            catch (Exception ex)
            {
                ShowError(ex);
                // After a failure, Play is offered only when the executable is present; otherwise
                // the folder picker is re-enabled.
                if (File.Exists(Path.Combine(_installPath, ClientExeRel)))
                {
                    StatusText.Text = "⚠️ Něco se nepovedlo – můžeš hrát se stávající verzí.";
                    PlayButton.IsEnabled = true;
                }
                else
                {
                    BrowseButton.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Fills the news panel with one line per entry that has text, or with a single error line
        /// if the fetch or parse fails.
        /// </summary>
        private async Task LoadNewsFromServerAsync()
        {
            try
            {
                // stejný host, zvláštní port:
                var url = "http://updates.example:5055/novinky.json";

                // Started from the constructor on the UI thread, so the code after this await
                // resumes there and may add controls directly.
                var json = await _http.GetStringAsync(url, _cts.Token);
                // A JSON null deserializes to null and becomes an empty list.
                var news = JsonConvert.DeserializeObject<List<NewsItem>>(json) ?? new List<NewsItem>();

                // Entries with blank text are skipped, so an entry with only a time shows nothing.
                foreach (var n in news.Where(n => !string.IsNullOrWhiteSpace(n.text)))
                {
                    // For example, a parsable time shows as "05.03.2024 14:30"; unparsable or
                    // empty values add no suffix.
                    var when = DateTime.TryParse(n.time, out var parsed) ? parsed.ToString("dd.MM.yyyy HH:mm") : "";
                    NewsStackPanel.Children.Add(new TextBlock
                    {
                        Text = "• " + n.text.Trim() + (when != "" ? $" ({when})" : ""),
                        Foreground = Brushes.White,
                        Margin = new Thickness(5, 2, 5, 2),
                        TextWrapping = TextWrapping.Wrap
                    });
                }
            }
            catch
            {
                // Any failure, including cancellation on close, adds this line to the panel.
                NewsStackPanel.Children.Add(new TextBlock
                {
                    Text = "❌ Nepodařilo se načíst novinky.",
                    Foreground = Brushes.White,
                    Margin = new Thickness(5)
                });
            }
        }

        /// <summary>
        /// Loads the list of gallery image paths and, if any exist, shows them as a rotating window
        /// background.
        /// </summary>
        private async Task LoadGalleryAsync()
        {
            try
            {
                var url = BuildAnyUrl(BaseUrl, GalleryJsonPath);
                var json = await _http.GetStringAsync(url, _cts.Token);
                // Parsed as a generic token because the gallery JSON may have either of two
                // shapes.
                var token = JToken.Parse(json);

                // Accepts a bare array of paths or an object with an "images" array; any other
                // shape yields no images.
                IEnumerable<string> rels = token.Type == JTokenType.Array
                    ? token.Values<string>()
                    : (token["images"]?.Values<string>() ?? Enumerable.Empty<string>());

                // Each relative path is joined to the base with BuildAnyUrl.
                var urls = rels.Select(r => BuildAnyUrl(BaseUrl, r)).ToList();

                // UI thread → naplnit
                await Dispatcher.InvokeAsync(() =>
                {
                    // Clearing first means a second load replaces the list rather than appending
                    // to it.
                    GalleryUrls.Clear();
                    foreach (var u in urls) GalleryUrls.Add(u);
                    // With no images, the current background is kept and no timer starts.
                    if (GalleryUrls.Count == 0) return;

                    // pozadí: první obrázek, pak každých pár sekund další, po posledním znovu od začátku
                    int shown = 0;
                    // The first image is shown at once instead of after the first six-second tick.
                    BackgroundImage.Source = new BitmapImage(new Uri(GalleryUrls[0]));
                    // This local timer is created on the UI thread and keeps running for the
                    // window's lifetime.
                    var slideTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
                    // Moves the index forward modulo the count, so with three images the order is
                    // 0, 1, 2, 0, and so on.
                    slideTimer.Tick += (_, __) =>
                        BackgroundImage.Source = new BitmapImage(new Uri(GalleryUrls[shown = (shown + 1) % GalleryUrls.Count]));
                    slideTimer.Start();
                });
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Opens the settings dialog modally, passing the current install path and this window.
        /// </summary>
        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            // Owner keeps the dialog above the launcher and centres it relative to the launcher
            // where the dialog asks for that.
            var w = new SettingsWindow(_installPath, this) { Owner = this };
            w.ShowDialog();
        }
    }
}
