/*
 * Runs a game launcher window for one fixed product. It loads saved settings, applies that
 * product's look, and starts looping background music and an animated particle layer. It then
 * works through a startup sequence: load news, install any required launcher update (which ends
 * the app), probe the realm over TCP, and fetch the patch manifest. Patch checks and repairs share
 * one cancellation source, which also acts as the busy flag, so only one can run at a time. Play
 * starts the client through the patch service and exits the launcher if the game process survives
 * a short delay.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using AlleVan.WowLauncher.Core;
using AlleVan.WowLauncher.Patcher;
using Path = System.IO.Path;

namespace AlleVan.WowLauncher;

public partial class MainWindow : Window
{
    /// <summary>
    /// Settings paths are always read and written under this product; ApplyProfile is only called
    /// with this product's profile.
    /// </summary>
    private static readonly GameProduct TargetProduct = GameProduct.Wotlk;
    private readonly LauncherSettings _settings = LauncherSettings.Load(TargetProduct);
    private readonly MediaPlayer _music = new();
    /// <summary>
    /// 33 ms gives roughly 30 particle updates per second.
    /// </summary>
    private readonly DispatcherTimer _particleTimer = new() { Interval = TimeSpan.FromMilliseconds(33) };
    private readonly Random _random = new();
    private readonly List<Particle> _particles = [];
    /// <summary>
    /// This is non-null only while CheckUpdatesAsync runs, so it works both as a re-entry guard and
    /// as the token source the Closed handler cancels.
    /// </summary>
    private CancellationTokenSource? _operation;
    private ProductProfile _profile = ProductProfile.Wotlk;

    public MainWindow()
    {
        InitializeComponent();
        Loaded += WindowLoaded;
        SizeChanged += (_, _) => EnsureParticles();
        // On close, the timer and music stop and any running patch operation is cancelled.
        Closed += (_, _) =>
        {
            _particleTimer.Stop();
            _music.Close();
            _operation?.Cancel();
        };
    }

    private async void WindowLoaded(object sender, RoutedEventArgs e)
    {
        // If no path is saved yet and any of the product's executables sits next to the launcher,
        // the launcher directory becomes the game path and is saved.
        if (string.IsNullOrWhiteSpace(_settings.GetPath(TargetProduct)) &&
            ProductProfile.From(TargetProduct).Executables.Any(name => File.Exists(Path.Combine(AppContext.BaseDirectory, name))))
        { _settings.SetPath(TargetProduct, AppContext.BaseDirectory); _settings.Save(); }
        UsernameBox.Text = _settings.Username;
        RememberCheck.IsChecked = _settings.RememberUsername;
        GamePathBox.Text = _settings.GetPath(TargetProduct);
        VolumeSlider.Value = _settings.Volume;
        // Close-on-play is forced on, and its checkbox is locked so the user cannot change it.
        _settings.CloseOnPlay = true;
        CloseOnPlayCheck.IsChecked = true;
        CloseOnPlayCheck.IsEnabled = false; LanguageSelector.SelectedIndex = 0;
        ApplyProfile(ProductProfile.From(TargetProduct), false);

        // PrepareEmbeddedMusic returns an empty string on failure, and File.Exists is false for
        // it, so music is simply skipped.
        var musicPath = PrepareEmbeddedMusic();
        if (File.Exists(musicPath))
        {
            _music.Open(new Uri(musicPath));
            // Rewinding and replaying on MediaEnded makes the track loop forever.
            _music.MediaEnded += (_, _) => { _music.Position = TimeSpan.Zero; _music.Play(); };
            _music.Volume = _settings.Volume / 100d;
            if (_settings.MusicEnabled) _music.Play();
        }
        UpdateMusicButton();

        _particleTimer.Tick += ParticleTick;
        _particleTimer.Start();
        EnsureParticles();
        BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(500)));
        NewsList.ItemsSource = await NewsService.GetAsync(CancellationToken.None);
        // A true result means the app is already shutting down for self-replacement, so the realm
        // and patch checks are skipped.
        if (await CheckLauncherUpdateAsync()) return;
        await CheckRealmAsync();
        await CheckUpdatesAsync(false);
    }

    private static string PrepareEmbeddedMusic()
    {
        var directory = Path.Combine(AppContext.BaseDirectory, "LauncherData"); var path = Path.Combine(directory, "launcher-music.mp3");
        // An extracted file is reused only when it is larger than 1,000,000 bytes; a smaller file
        // is overwritten from the embedded resource.
        if (File.Exists(path) && new FileInfo(path).Length > 1_000_000) return path;
        try
        {
            Directory.CreateDirectory(directory);
            var resource = Application.GetResourceStream(new Uri("Assets/launcher-music.mp3", UriKind.Relative));
            // When the resource is missing, nothing is written but the path is still returned, and
            // the caller's File.Exists check decides whether music plays.
            if (resource is not null) using (var output = File.Create(path)) resource.Stream.CopyTo(output);
        }
        catch { return ""; }
        return path;
    }

    private async Task<bool> CheckLauncherUpdateAsync()
    {
        // A null release means no update is required, and startup continues normally.
        var updates = new LauncherUpdateService(_profile);
        var release = await updates.GetRequiredUpdateAsync(CancellationToken.None);
        if (release is null) return false;
        // Play and Repair are both disabled during the download.
        SetBusy(true, true);
        try
        {
            StatusText.Text = $"Nueva versión {release.Version} disponible.";
            var downloaded = await updates.DownloadAsync(
                release,
                new Progress<PatchProgress>(UpdateProgressUi),
                CancellationToken.None);
            StatusText.Text = "Reiniciando con la nueva versión...";
            LauncherUpdateService.ScheduleReplacement(downloaded);
            // The short delay gives the restart message time to render before shutdown.
            await Task.Delay(800);
            Application.Current.Shutdown(0);
            return true;
        }
        catch (Exception error)
        {
            StatusText.Text = $"No se pudo actualizar el launcher: {error.Message}";
            // On failure, the buttons are re-enabled and false lets the realm and patch checks
            // still run.
            SetBusy(false, true);
            return false;
        }
    }

    private void ApplyProfile(ProductProfile profile, bool animate = true)
    {
        _profile = profile;
        _settings.Product = profile.Product;
        _settings.Save();
        // ConvertFromString throws on a malformed colour string. The null-forgiving cast assumes
        // the profile always supplies valid colours.
        var accent = (Color)ColorConverter.ConvertFromString(profile.Accent)!;
        var accentSoft = (Color)ColorConverter.ConvertFromString(profile.AccentSoft)!;
        Resources["AccentBrush"] = new SolidColorBrush(accent);
        Resources["AccentSoftBrush"] = new SolidColorBrush(accentSoft);
        // These keyed resources replace the window's accent brushes and glow, so elements that
        // reference them by key pick up the new colours.
        Resources["AccentGlow"] = new DropShadowEffect { Color = accent, BlurRadius = 28, Opacity = .82, ShadowDepth = 0 };
        var background = new BitmapImage(new Uri($"pack://application:,,,/{profile.Background}"));
        var logo = new BitmapImage(new Uri($"pack://application:,,,/{profile.Logo}"));
        if (animate)
        {
            // The fades start from 0 before the sources are swapped, so the new images appear
            // gradually instead of popping in.
            BackgroundImage.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(600)));
            GameLogo.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(600)));
        }
        BackgroundImage.Source = background; GameLogo.Source = logo;
        // Every product other than Wotlk is labelled CATA here and in the realm texts below.
        BuildText.Text = $"{(profile.Product == GameProduct.Wotlk ? "WOTLK" : "CATA")} {profile.Version}";
        RealmAddressText.Text = profile.RealmAddress;
        PathText.Text = string.IsNullOrWhiteSpace(CurrentGamePath) ? "Ruta del cliente no configurada" : CurrentGamePath;
        RealmNameText.Text = profile.Product == GameProduct.Wotlk ? "ALLEVAN LEGEND" : "ALLEVAN CATA";
        RealmVersionText.Text = profile.Product == GameProduct.Wotlk ? "WOTLK 3.3.5a" : "CATACLYSM 4.3.4";
        // Particle colour and direction depend on the product, so the particles are rebuilt rather
        // than reused.
        ResetParticles();
    }

    private string CurrentGamePath => _settings.GetPath(_profile.Product);

    private async Task CheckUpdatesAsync(bool repair)
    {
        // A second call while one is running returns immediately and does nothing.
        if (_operation is not null) return;
        if (string.IsNullOrWhiteSpace(CurrentGamePath))
        { StatusText.Text = "Configura la ruta del cliente para comprobar actualizaciones."; return; }
        _operation = new CancellationTokenSource();
        // A plain check passes repair=false, which keeps Play enabled; only a repair disables it.
        SetBusy(true, repair);
        try
        {
            var service = new PatchService(_profile, CurrentGamePath);
            // Any exception from validation, the manifest fetch or the repair is logged, and its
            // message is shown in the status line.
            service.ValidateClient();
            StatusText.Text = "Conectando con el servidor de actualizaciones...";
            var manifest = await service.GetManifestAsync(_operation.Token);
            StatusText.Text = manifest.Message;
            if (repair)
            {
                var progress = new Progress<PatchProgress>(UpdateProgressUi);
                await service.RepairAsync(manifest, progress, _operation.Token);
                StatusText.Text = "Cliente verificado y preparado.";
                UpdateProgress.Value = 100; PercentText.Text = "100%";
            }
            else
            {
                FilesText.Text = $"{manifest.Files.Count} archivos controlados";
                StatusText.Text = $"ALLEVAN {manifest.Version} listo. Pulsa reparar para verificación completa.";
            }
        }
        catch (Exception error)
        { LauncherLog.Write("Comprobacion de actualizaciones", error); StatusText.Text = error.Message; }
        finally { _operation.Dispose(); _operation = null; SetBusy(false, true); }
    }

    private void UpdateProgressUi(PatchProgress value)
    {
        StatusText.Text = value.Status;
        // A Total of zero gives 0% instead of dividing by zero. For example, 50 of 200 bytes gives
        // 25.
        var percent = value.Total > 0 ? value.Downloaded * 100d / value.Total : 0;
        // The bar is clamped to 0–100, but the percent text shows the raw value.
        UpdateProgress.Value = Math.Clamp(percent, 0, 100);
        PercentText.Text = $"{percent:0}%";
        // Bytes per second are divided by 1024 twice. For example, 3,145,728 B/s shows as 3.0
        // MB/s.
        SpeedText.Text = $"{value.BytesPerSecond / 1024d / 1024d:0.0} MB/s";
        // Max keeps the pending count from going negative if completed files ever exceed the
        // total.
        FilesText.Text = $"{Math.Max(0, value.TotalFiles - value.CompletedFiles)} archivos pendientes";
    }

    /// <summary>
    /// Play stays enabled while busy only when disablePlay is false. For example, SetBusy(true,
    /// false) disables Repair but leaves Play usable.
    /// </summary>
    private void SetBusy(bool busy, bool disablePlay = true)
    { PlayButton.IsEnabled = !busy || !disablePlay; RepairButton.IsEnabled = !busy; RepairButton.Content = busy ? "TRABAJANDO..." : "VERIFICAR Y REPARAR CLIENTE"; }

    private async Task CheckRealmAsync()
    {
        RealmOnlineText.Text = "● COMPROBANDO REINO";
        try
        {
            // For an address like "host:8085", the host is "host" and the port is 8085; with no
            // colon the port defaults to 3724. A non-numeric port throws and is reported as no
            // response.
            var host = _profile.RealmAddress.Split(':')[0];
            var port = _profile.RealmAddress.Contains(':') ? int.Parse(_profile.RealmAddress.Split(':')[1]) : 3724;
            // The 4-second token cancels ConnectAsync. The resulting exception, like any connect
            // failure, lands in the catch block.
            using var client = new TcpClient(); using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(4));
            await client.ConnectAsync(host, port, timeout.Token); RealmOnlineText.Text = "● REINO ONLINE";
        }
        catch { RealmOnlineText.Text = "● REINO SIN RESPUESTA"; }
    }
    private async void CheckRealmClick(object sender, RoutedEventArgs e) => await CheckRealmAsync();
    private async void RepairClick(object sender, RoutedEventArgs e) => await CheckUpdatesAsync(true);

    private async void PlayClick(object sender, RoutedEventArgs e)
    {
        // Play is disabled first to block a double launch. It is re-enabled only if the launch
        // fails.
        PlayButton.IsEnabled = false;
        try
        {
            // The username choice is saved before launching, because a successful launch ends the
            // process.
            SaveAccountSettings();
            var process = new PatchService(_profile, CurrentGamePath).Play();
            StatusText.Text = $"Iniciando {_profile.DisplayName}...";
            // After 900 ms, a process that has already exited counts as a failed start, and its
            // exit code is reported.
            await Task.Delay(900);
            if (process.HasExited)
                throw new InvalidOperationException($"World of Warcraft se cerró al iniciar (código {process.ExitCode}).");
            Close();
            Application.Current.Shutdown(0);
            // Environment.Exit ends the process even if Shutdown leaves anything still running.
            Environment.Exit(0);
        }
        catch (Exception error) { LauncherLog.Write("Inicio del cliente", error); StatusText.Text = error.Message; PlayButton.IsEnabled = true; }
    }

    private void SettingsClick(object sender, RoutedEventArgs e)
    {
        GamePathBox.Text = CurrentGamePath;
        GamePathLabel.Text = _profile.Product == GameProduct.Wotlk ? "Ruta WotLK" : "Ruta Cataclysm";
        SettingsOverlay.Visibility = Visibility.Visible;
        SettingsOverlay.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220)));
    }
    private void CloseSettingsClick(object sender, RoutedEventArgs e) => SettingsOverlay.Visibility = Visibility.Collapsed;
    private void SaveSettingsClick(object sender, RoutedEventArgs e)
    {
        // The path is saved under TargetProduct with surrounding spaces trimmed. Close-on-play is
        // re-forced on.
        _settings.SetPath(TargetProduct, GamePathBox.Text.Trim());
        _settings.Volume = (int)VolumeSlider.Value; _settings.CloseOnPlay = true; _settings.Save();
        PathText.Text = string.IsNullOrWhiteSpace(CurrentGamePath) ? "Ruta del cliente no configurada" : CurrentGamePath;
        SettingsOverlay.Visibility = Visibility.Collapsed;
        // This is fire-and-forget. The _operation guard drops it if a check is already running.
        _ = CheckUpdatesAsync(false);
    }
    /// <summary>
    /// The expected file name only appears in the dialog title; the filter still accepts any
    /// Wow*.exe or any .exe.
    /// </summary>
    private void BrowseGameClick(object sender, RoutedEventArgs e)
        => BrowseForGame(GamePathBox, TargetProduct == GameProduct.Wotlk ? "Wow.exe" : "Wow-64.exe");
    private static void BrowseForGame(TextBox target, string expectedFile)
    {
        var dialog = new OpenFileDialog { Title = $"Selecciona {expectedFile}", Filter = "Ejecutable de World of Warcraft|Wow*.exe|Ejecutables|*.exe" };
        // Only the executable's directory is stored, not the file itself.
        if (dialog.ShowDialog() == true) target.Text = Path.GetDirectoryName(dialog.FileName) ?? "";
    }
    private void MusicClick(object sender, RoutedEventArgs e)
    { _settings.MusicEnabled = !_settings.MusicEnabled; if (_settings.MusicEnabled) _music.Play(); else _music.Pause(); _settings.Save(); UpdateMusicButton(); }
    private void UpdateMusicButton() => MusicButton.Content = _settings.MusicEnabled ? "MÚSICA  ON" : "MÚSICA  OFF";
    /// <summary>
    /// The slider's 0–100 range maps to MediaPlayer's 0–1. It is persisted only when settings are
    /// saved.
    /// </summary>
    private void VolumeChanged(object sender, RoutedPropertyChangedEventArgs<double> e) => _music.Volume = e.NewValue / 100d;
    private void SaveAccountSettings()
    {
        _settings.RememberUsername = RememberCheck.IsChecked == true;
        // When remembering is off, the stored username is cleared instead of left as it was.
        _settings.Username = _settings.RememberUsername ? UsernameBox.Text.Trim() : "";
        _settings.Save();
    }
    /// <summary>
    /// UseShellExecute makes the OS open the URL with its default handler instead of treating it as
    /// an executable.
    /// </summary>
    private static void OpenUrl(string url) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    private void WebClick(object sender, RoutedEventArgs e) => OpenUrl("https://realm-site.example/");
    private void DiscordClick(object sender, RoutedEventArgs e) => OpenUrl("https://discord.gg/invite-code");
    private void MinimizeClick(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void MaximizeClick(object sender, RoutedEventArgs e) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    private void CloseClick(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Position is mutable and updated every tick, while velocity is fixed at creation.
    /// </summary>
    private sealed class Particle(Shape shape, double x, double y, double vx, double vy)
    { public Shape Shape { get; } = shape; public double X { get; set; } = x; public double Y { get; set; } = y; public double Vx { get; } = vx; public double Vy { get; } = vy; }
    /// <summary>
    /// The canvas and the list are cleared together so the shapes and their particle records stay
    /// paired.
    /// </summary>
    private void ResetParticles() { ParticleCanvas.Children.Clear(); _particles.Clear(); EnsureParticles(); }
    private void EnsureParticles()
    {
        // Before load, or at zero width, there is no area to scatter particles over.
        if (!IsLoaded || ActualWidth <= 0) return;
        // One particle per 13 px of width, clamped to 70–135. For example, 1300 px gives 100, 800
        // px gives 70 and 2000 px gives 135. Existing particles are never removed when the window
        // shrinks.
        var target = Math.Clamp((int)(ActualWidth / 13), 70, 135);
        while (_particles.Count < target)
        {
            // Wotlk gets pale blue 1–5 px dots falling at 0.35–1.55 px per tick. Other products
            // get orange 1–4 px dots rising at 0.4–2.0 px per tick, with wider sideways drift.
            bool light = _profile.Product == GameProduct.Wotlk;
            var dot = new Ellipse { Width = light ? _random.NextDouble() * 4 + 1 : _random.NextDouble() * 3 + 1, Height = light ? _random.NextDouble() * 4 + 1 : _random.NextDouble() * 3 + 1,
                Fill = new SolidColorBrush(light ? Color.FromArgb((byte)_random.Next(70, 170), 190, 230, 255) : Color.FromArgb((byte)_random.Next(90, 210), 255, (byte)_random.Next(80, 160), 25)) };
            var particle = new Particle(dot, _random.NextDouble() * ActualWidth, _random.NextDouble() * ActualHeight, (_random.NextDouble() - .5) * (light ? .8 : 1.8),
                light ? _random.NextDouble() * 1.2 + .35 : -(_random.NextDouble() * 1.6 + .4));
            _particles.Add(particle); ParticleCanvas.Children.Add(dot);
        }
    }
    private void ParticleTick(object? sender, EventArgs e)
    {
        bool wotlk = _profile.Product == GameProduct.Wotlk;
        foreach (var particle in _particles)
        {
            // A sine sway of up to 0.18 px per tick is added to the drift. Its phase depends on
            // both Y and the system tick count, so neighbouring particles wave out of step.
            particle.X += particle.Vx + Math.Sin((particle.Y + Environment.TickCount / 20d) / 60d) * .18;
            particle.Y += particle.Vy;
            // Falling particles re-enter at the top and rising ones at the bottom, each at a
            // random X. Rising ones wrap once they pass 45 px from the top.
            if (wotlk && particle.Y > ActualHeight) { particle.Y = -8; particle.X = _random.NextDouble() * ActualWidth; }
            else if (!wotlk && particle.Y < 45) { particle.Y = ActualHeight + 5; particle.X = _random.NextDouble() * ActualWidth; }
            // Horizontal wrap-around keeps particles that drift off one side coming back on the
            // other.
            if (particle.X < -10) particle.X = ActualWidth + 5;
            if (particle.X > ActualWidth + 10) particle.X = -5;
            Canvas.SetLeft(particle.Shape, particle.X);
            Canvas.SetTop(particle.Shape, particle.Y);
        }
    }
}
