/*
 * Hosts the web app in a WebView2 control and ties it to the desktop. The constructor registers a
 * per-user URI scheme and starts a ten-second process scan. Window_Loaded builds the browser
 * environment, wires the page events and navigates. A failed navigation swaps in a built-in
 * offline page; each successful one resets currentGame so the next scan pushes the running game to
 * the page again. Page messages can trigger a full cache wipe and restart, or switch the window
 * icon from a ping value. The window also drives its own title bar buttons and a fullscreen mode
 * that saves and restores prior window settings.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Lornero
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Window settings captured on entering fullscreen and written back on leaving; they are
        /// meaningful only while isFullscreen is true.
        /// </summary>
        private WindowState previousWindowState;
        private WindowStyle previousWindowStyle;
        private ResizeMode previousResizeMode;
        private bool isFullscreen = false;

        /// <summary>
        /// Last game name sent to the page, where null means none. The sentinel differs from null
        /// and from every game name, so the next scan always pushes a value to the page.
        /// </summary>
        private string currentGame = "UNINITIALIZED";
        private DispatcherTimer? gameTimer;

        /// <summary>
        /// Maps process names, matched case-insensitively, to the display name sent to the page;
        /// several process names may share one display name.
        /// </summary>
        private readonly Dictionary<string, string> knownGames = new(StringComparer.OrdinalIgnoreCase)
        {
            { "RobloxPlayerBeta", "Roblox" },
            { "Minecraft", "Minecraft" },
            { "League of Legends", "League of Legends" },
            { "VALORANT-Win64-Shipping", "Valorant" },
            { "cs2", "Counter-Strike 2" },
            { "Overwatch", "Overwatch 2" },
            { "GTA5", "Grand Theft Auto V" },
            { "FortniteClient-Win64-Shipping", "Fortnite" },
            { "CombatMaster", "Combat Master" },
            { "KSP_x64", "Kerbal Space Program" },
            { "KSP", "Kerbal Space Program" },
            { "hl2", "Portal" },
            { "StarCitizen", "Star Citizen" },
            { "TheCrewMotorfest", "The Crew Motorfest" },
            { "cod", "Call of Duty Black Ops 7" },
            { "sp24-cod", "Call of Duty Black Ops 7" },
            { "mp24-cod", "Call of Duty Black Ops 7" },
            { "RDR2", "Red Dead Redemption" },
            { "RDR", "Red Dead Redemption" },
            { "eFootball", "eFootball" }
            
        };

        public MainWindow()
        {
            InitializeComponent();
            // Runs on every launch, so the scheme keeps pointing at the current executable path.
            RegisterUriScheme();
            this.KeyDown += Window_KeyDown;
            this.Loaded += Window_Loaded;
            // The timer ticks on the UI thread; the first scan happens only on the first tick or
            // after a completed navigation.
            gameTimer = new DispatcherTimer();
            gameTimer.Interval = TimeSpan.FromSeconds(10);
            gameTimer.Tick += CheckRunningGames;
            gameTimer.Start();
        }

        private void RegisterUriScheme()
        {
            try
            {
                string protocol = "lornero";
                string exePath = Environment.ProcessPath!;

                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + protocol))
                {
                    key.SetValue("", "URL:Lornero Protocol");
                    key.SetValue("URL Protocol", "");

                    using (RegistryKey commandKey = key.CreateSubKey(@"shell\open\command"))
                    {
                        commandKey.SetValue("", $"\"{exePath}\" \"%1\"");
                    }
                }
            }
            catch (Exception)
            {
                // Silently continue if registry access is denied
            }
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // PerformNuclearWebView2Reset deletes this same folder, so both paths must stay in
            // step.
            string userDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lornero", "WebView2");
            Directory.CreateDirectory(userDataFolder);
            
            // These browser switches apply only when the environment is created. They allow
            // insecure localhost certificates, treat the app origin as a secure context, and turn
            // off QUIC and HTTP/2 so requests use HTTP/1.1.
            var options = new CoreWebView2EnvironmentOptions("--allow-insecure-localhost --unsafely-treat-insecure-origin-as-secure=https://community-host.example --disable-quic --disable-http2");
            var environment = await CoreWebView2Environment.CreateAsync(null, userDataFolder, options);
            // CoreWebView2 stays null until this await finishes, which is why CheckRunningGames
            // checks it before scripting.
            await MyWebView.EnsureCoreWebView2Async(environment);

            // Handlers are attached before Source is set, so the completion of the first
            // navigation is caught.
            MyWebView.CoreWebView2.PermissionRequested += CoreWebView2_PermissionRequested;  
            MyWebView.CoreWebView2.WebMessageReceived += CoreWebView2_WebMessageReceived;
            MyWebView.CoreWebView2.NavigationCompleted += CoreWebView2_NavigationCompleted;

            MyWebView.CoreWebView2.Settings.AreDevToolsEnabled = false;
            MyWebView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;

            // Runs in every new document before its own scripts and blocks the dev tools and
            // view-source shortcuts inside the web content.
            await MyWebView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(@"
                window.addEventListener('keydown', function(e) {
                    if (e.key === 'F12' || 
                       (e.ctrlKey && e.shiftKey && (e.key === 'I' || e.key === 'i')) || 
                       (e.ctrlKey && (e.key === 'U' || e.key === 'u'))) {
                        e.preventDefault();
                    }
                });
            ");

            MyWebView.Source = new Uri("https://community-host.example/app");
        }

        private void CoreWebView2_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (e.IsSuccess)
            {
                // A reloaded page has lost any game state, so the sentinel forces
                // CheckRunningGames to resend the current game, or null, right away.
                currentGame = "UNINITIALIZED";
                CheckRunningGames(null, null);
            }
            else
            {
                // Offline page shown when navigation fails. Its retry button simply navigates back
                // to the app URL.
                string offlineHTML = @"
                   <!DOCTYPE html>
<html lang=""fr"">
<head>
    <meta charset=""UTF-8"">
    <meta name=""viewport"" content=""width=device-width, initial-scale=1.0"">
    <title>Serveur inaccessible - Lornero</title>
    <link rel=""preconnect"" href=""https://fonts.googleapis.com"">
    <link rel=""preconnect"" href=""https://fonts.gstatic.com"" crossorigin>
    <link href=""https://fonts.googleapis.com/css2?family=Figtree:ital,wght@0,300..900;1,300..900&display=swap"" rel=""stylesheet"">
    <link rel=""stylesheet"" href=""https://cdnjs.cloudflare.com/ajax/libs/font-awesome/6.5.0/css/all.min.css"">
    <style>
        body {
            margin: 0; padding: 0; background-color: #111214; color: #dbdee1;
            font-family: ""Figtree"", sans-serif; height: 100vh;
            display: flex; flex-direction: column; align-items: center; justify-content: center;
            text-align: center;
        }
        h1 { font-size: 24px; font-weight: 800; color: #fff; margin-bottom: 8px; }
        p { font-size: 15px; color: #94a3b8; max-width: 420px; line-height: 1.5; margin-bottom: 32px; }
        .btn {
            background: #5865f2; color: #fff; border: none; padding: 12px 24px;
            border-radius: 4px; font-size: 15px; font-weight: 600; cursor: pointer;
            transition: background 0.2s; display: inline-flex; align-items: center; gap: 8px;
        }
        .btn:hover { background: #4752c4; }
    </style>
</head>
<body>
    <i class=""fa-solid fa-satellite-dish"" style=""font-size: 100px; color: #5865f2; margin-bottom: 24px;""></i>
    
    <h1>Houston, nous avons un problème !</h1>
    <p>On dirait qu'un hamster a trébuché sur le câble d'alimentation du serveur ou que vous n'avez plus de réseau. On prépare des friandises pour qu'il reparte.</p>
    
    <button class=""btn"" onclick=""window.location.href='https://community-host.example/app';"">
    <i class=""fa-solid fa-rotate-right""></i> Réessayer
</button>
</body>
</html>";
                MyWebView.NavigateToString(offlineHTML);
            }
        }

        private void CoreWebView2_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                // This call throws for non-string messages, and the empty catch below then drops
                // them.
                string message = e.TryGetWebMessageAsString();
                
                // Asks for confirmation before wiping the WebView2 profile; declining leaves
                // everything untouched.
                if (message == "hard_repair_client")
                {
                    Dispatcher.Invoke(() =>
                    {
                        var result = MessageBox.Show(
                            "Voulez-vous vraiment réinitialiser complètement le client Lornero ?\n\n" +
                            "Cela effacera le cache système WebView2 et redémarrera l'application.",
                            "Réparation du Client Windows",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Warning);

                        if (result == MessageBoxResult.Yes)
                        {
                            PerformNuclearWebView2Reset();
                        }
                    });
                    return;
                }

                // Expects "ping:" followed by an integer. "ping:42" shows the ping icon, "ping:0"
                // or a negative value shows the default icon, and a non-numeric value changes
                // nothing.
                if (!string.IsNullOrEmpty(message) && message.StartsWith("ping:"))
                {
                    string pingStr = message.Substring(5);
                    if (int.TryParse(pingStr, out int ping))
                    {
                        UpdateTaskbarIcon(ping > 0);
                    }
                }
            }
            catch (Exception) { }
        }

        private void PerformNuclearWebView2Reset()
        {
            try
            {
                string userDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lornero", "WebView2");
                // Path of the running executable, which the helper command relaunches after the
                // wipe.
                string currentExe = Process.GetCurrentProcess().MainModule!.FileName!;

                if (MyWebView != null)
                {
                    // Disposing releases the browser's hold on the profile files so they can be
                    // deleted.
                    MyWebView.Dispose();
                }

                // A hidden cmd process outlives this app. It waits one second, deletes the profile
                // folder recursively, then starts the executable again; the steps are joined with
                // &, so each runs even if the previous one fails.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = $"/c timeout /t 1 >nul & rmdir /s /q \"{userDataFolder}\" & start \"\" \"{currentExe}\"",
                    WindowStyle = ProcessWindowStyle.Hidden,
                    CreateNoWindow = true
                });
                
                // Shutting down right after the start lets the helper's one-second wait cover the
                // exit.
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                // If anything before shutdown throws, the app keeps running with its current
                // profile.
                MessageBox.Show("Erreur lors de la réinitialisation : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void UpdateTaskbarIcon(bool hasPing)
        {
            // Runs on the UI thread because Icon belongs to the window; a missing icon resource is
            // swallowed and the old icon stays.
            Dispatcher.Invoke(() =>
            {
                try
                {
                    if (hasPing)
                    {
                        this.Icon = new System.Windows.Media.Imaging.BitmapImage(
                            new Uri("pack://application:,,,/icon_ping.ico"));
                    }
                    else
                    {
                        this.Icon = new System.Windows.Media.Imaging.BitmapImage(
                            new Uri("pack://application:,,,/icon_default.ico"));
                    }
                }
                catch (Exception) { }
            });
        }

        private void CoreWebView2_PermissionRequested(object? sender, CoreWebView2PermissionRequestedEventArgs e)
        {
            // Grants microphone, camera and notification requests without prompting; every other
            // kind is left unchanged for default handling.
            if (e.PermissionKind == CoreWebView2PermissionKind.Microphone ||
                e.PermissionKind == CoreWebView2PermissionKind.Camera ||
                e.PermissionKind == CoreWebView2PermissionKind.Notifications)
            {
                e.State = CoreWebView2PermissionState.Allow;
            }
        }

        /// <summary>
        /// Reports at most one game, because the loop stops at the first dictionary entry with a
        /// matching running process. The page is scripted only when the value changes, such as null
        /// to a name when a game starts, or that name back to null when it exits.
        /// </summary>
        private async void CheckRunningGames(object? sender, EventArgs? e)
        {
            string? gameFound = null;
            Process[] processes = Process.GetProcesses();
            
            foreach (var kvp in knownGames)
            {
                if (processes.Any(p => p.ProcessName.Equals(kvp.Key, StringComparison.OrdinalIgnoreCase)))
                {
                    gameFound = kvp.Value;
                    break;
                }
            }

            if (gameFound != currentGame)
            {
                currentGame = gameFound;
                // Before the browser exists, currentGame still updates; the sentinel reset on the
                // first successful navigation resends it.
                if (MyWebView != null && MyWebView.CoreWebView2 != null)
                {
                    // Builds a JavaScript literal: bare null, or else a single-quoted string with
                    // each apostrophe escaped as \'. The call is guarded, so pages without
                    // setGameActivity ignore it.
                    string jsValue = gameFound == null ? "null" : $"'{gameFound.Replace("'", "\\'")}'";
                    await MyWebView.CoreWebView2.ExecuteScriptAsync($"if(window.setGameActivity) window.setGameActivity({jsValue});");
                }
            }
        }

        private void Window_KeyDown(object? sender, KeyEventArgs e)
        {
            // F11 and F12 both toggle fullscreen in either direction; Escape only leaves it.
            if (e.Key == Key.F11 || e.Key == Key.F12)
            {
                ToggleFullscreen();
                e.Handled = true;
            }
            
            if (e.Key == Key.Escape && isFullscreen)
            {
                ToggleFullscreen();
                e.Handled = true;
            }
        }

        private void ToggleFullscreen()
        {
            if (!isFullscreen)
            {
                // Saved before any change, so leaving fullscreen restores the exact prior style,
                // resize mode and state.
                previousWindowState = this.WindowState;
                previousWindowStyle = this.WindowStyle;
                previousResizeMode = this.ResizeMode;

                // Hides the custom title bar so the content fills the screen.
                TitleBarBorder.Visibility = Visibility.Collapsed;

                this.WindowStyle = WindowStyle.None;
                this.ResizeMode = ResizeMode.NoResize;
                
                // Dropping to Normal first makes the maximize apply again under the borderless
                // style, instead of keeping the bounds of an earlier bordered maximize.
                if (this.WindowState == WindowState.Maximized)
                    this.WindowState = WindowState.Normal;
                
                this.WindowState = WindowState.Maximized;
                // Topmost keeps the window above other windows while in fullscreen.
                this.Topmost = true;
                isFullscreen = true;
            }
            else
            {
                TitleBarBorder.Visibility = Visibility.Visible;

                // Topmost is cleared and the style restored before the state, so a saved Maximized
                // state is applied to the bordered window.
                this.Topmost = false;
                this.WindowStyle = previousWindowStyle;
                this.ResizeMode = previousResizeMode;
                this.WindowState = previousWindowState;
                isFullscreen = false;
            }
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Backs the custom title bar's maximize button, switching between Maximized and Normal.
        /// </summary>
        private void MaximizeButton_Click(object sender, RoutedEventArgs e)
        {
            if (this.WindowState == WindowState.Maximized)
                this.WindowState = WindowState.Normal;
            else
                this.WindowState = WindowState.Maximized;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
