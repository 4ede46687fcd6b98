/*
 * Shows a spinning-logo splash while asking the server whether a newer client exists, then either
 * opens the main window or replaces the running executable and restarts. The installed version
 * lives in version.txt under the per-user Lornero folder and is sent with the check. An update
 * downloads to a .new file beside the executable, renames the running file to .old, moves the
 * download into its place, records the new version and relaunches; the next start deletes the .old
 * file. Any failure falls back to opening the main window on the existing version.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Lornero
{
    public partial class SplashScreen : Window
    {
        /// <summary>
        /// Base address for both the update check and the executable download.
        /// </summary>
        private const string ServerUrl = "https://community-host.example";

        public SplashScreen()
        {
            InitializeComponent();
            // One full turn every two seconds, repeated until the window closes.
            LogoRotation.BeginAnimation(RotateTransform.AngleProperty,
                new DoubleAnimation(0, 360, TimeSpan.FromSeconds(2)) { RepeatBehavior = RepeatBehavior.Forever });
            this.Loaded += SplashScreen_Loaded;
        }

        private string GetLocalVersion()
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lornero");
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, "version.txt");
            // With no file yet, the version is the baseline 1.0.0, so a first run asks about
            // updates from that version.
            return File.Exists(path) ? File.ReadAllText(path).Trim() : "1.0.0";
        }

        private void SetLocalVersion(string version)
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lornero");
            Directory.CreateDirectory(folder);
            // Called only after the executable swap succeeds, so the recorded version matches the
            // file in place.
            File.WriteAllText(Path.Combine(folder, "version.txt"), version);
        }

        private async void SplashScreen_Loaded(object sender, RoutedEventArgs e)
        {
            string currentExe = Process.GetCurrentProcess().MainModule!.FileName!;
            // A running executable can be renamed but not deleted, so an update leaves the old one
            // as .old. If the file is still locked, the delete fails silently and is tried again
            // on the next launch.
            string oldExe = currentExe + ".old";

            // Clean up old files
            if (File.Exists(oldExe))
            {
                try { File.Delete(oldExe); } catch { }
            }

            UpdateProgress("Recherche de mises à jour...", isIndeterminate: true);

            // Wait 3 seconds + check for updates
            var delayTask = Task.Delay(3000);
            var updateTask = CheckUpdateAsync();

            // The splash lasts at least three seconds, and longer if the check is slower; the
            // check's client times out after ten seconds.
            await Task.WhenAll(delayTask, updateTask);

            // Reading Result is safe here because WhenAll has already completed the task.
            var (hasUpdate, latestVersion) = updateTask.Result;

            // A true flag with no latest version is treated as no update.
            if (hasUpdate && !string.IsNullOrEmpty(latestVersion))
            {
                await PerformUpdate(currentExe, oldExe, latestVersion);
            }
            else
            {
                UpdateProgress("Démarrage de Lornero...", isIndeterminate: true);
                await Task.Delay(500); // Tiny pause to show state
                LaunchMainApp();
            }
        }

        private async Task<(bool hasUpdate, string latest)> CheckUpdateAsync()
        {
            try
            {
                string localVersion = GetLocalVersion();
                using (var client = new HttpClient())
                {
                    client.Timeout = TimeSpan.FromSeconds(10);
                    // The local version goes in the query so the server can answer relative to it.
                    string response = await client.GetStringAsync(ServerUrl + "/api/check-update?v=" + localVersion);
                    
                    // This is plain text matching, not JSON parsing:
                    // {"update":true,"latest":"1.2.0"} gives (true, "1.2.0"), while any other
                    // spacing around true is read as false.
                    bool update = response.Contains("\"update\":true") || response.Contains("\"update\": true");
                    
                    string latest = "";
                    var match = Regex.Match(response, "\"latest\"\\s*:\\s*\"([^\"]+)\"");
                    if (match.Success)
                    {
                        latest = match.Groups[1].Value;
                    }

                    return (update, latest);
                }
            }
            catch (Exception)
            {
                // Network errors, timeouts and error statuses all count as no update, so startup
                // continues.
                return (false, "");
            }
        }

        private async Task PerformUpdate(string currentExe, string oldExe, string newVersion)
        {
            UpdateProgress("Téléchargement de la mise à jour...", isIndeterminate: false, progressValue: 0);
            string newExe = currentExe + ".new";

            try
            {
                using (var client = new HttpClient())
                using (var response = await client.GetAsync(ServerUrl + "/LorneroClient.exe", HttpCompletionOption.ResponseHeadersRead))
                {
                    response.EnsureSuccessStatusCode();
                    // This is null when the server sends no length, and the bar then stays at 0
                    // with no percentage.
                    var totalBytes = response.Content.Headers.ContentLength;

                    using (var contentStream = await response.Content.ReadAsStreamAsync())
                    using (var fileStream = new FileStream(newExe, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true))
                    {
                        var buffer = new byte[8192];
                        var isMoreToRead = true;
                        long totalRead = 0;

                        do
                        {
                            var read = await contentStream.ReadAsync(buffer, 0, buffer.Length);
                            if (read == 0)
                            {
                                isMoreToRead = false;
                            }
                            else
                            {
                                await fileStream.WriteAsync(buffer, 0, read);
                                totalRead += read;
                                
                                if (totalBytes.HasValue)
                                {
                                    // For example, 2,500,000 of 10,000,000 bytes read gives 25.0%.
                                    double pct = ((double)totalRead / totalBytes.Value) * 100;
                                    UpdateProgress($"Téléchargement... {pct:F1}%", isIndeterminate: false, progressValue: pct);
                                }
                            }
                        }
                        while (isMoreToRead);
                    }
                }

                // Swap the files
                UpdateProgress("Installation de la mise à jour...", isIndeterminate: true);
                
                // The running file is renamed out of the way first, because the new file cannot
                // take its name while it exists.
                File.Move(currentExe, oldExe);
                File.Move(newExe, currentExe);
                SetLocalVersion(newVersion);

                // Restart the new application
                Process.Start(currentExe);
                // Exits right after starting the new executable, which deletes the .old file on
                // its own startup.
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Impossible d'installer la mise à jour. L'application va se lancer avec l'ancienne version.\n\nErreur: " + ex.Message, "Erreur de Mise à Jour", MessageBoxButton.OK, MessageBoxImage.Error);
                // Put the old exe back if it was moved away, then cleanup new exe
                if (!File.Exists(currentExe) && File.Exists(oldExe))
                {
                    File.Move(oldExe, currentExe);
                }
                if (File.Exists(newExe))
                {
                    File.Delete(newExe);
                }
                LaunchMainApp();
            }
        }

        private void LaunchMainApp()
        {
            // The main window is shown before the splash closes, so an application window stays
            // open throughout.
            MainWindow main = new MainWindow();
            main.Show();
            this.Close();
        }

        public void UpdateProgress(string status, bool isIndeterminate = true, double progressValue = 0)
        {
            // Invoke makes this callable from any thread. The value is set only in determinate
            // mode, so indeterminate calls keep the last value.
            Dispatcher.Invoke(() =>
            {
                StatusText.Text = status;
                UpdateProgressBar.IsIndeterminate = isIndeterminate;
                if (!isIndeterminate)
                {
                    UpdateProgressBar.Value = progressValue;
                }
            });
        }
    }
}
