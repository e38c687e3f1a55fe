using Avalonia.Media;
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Themes.Fluent;
using LongshotLauncher.Core;
using LongshotLauncher.ViewModels;

namespace LongshotLauncher
{

    public sealed partial class App : Application
    {

        /// <summary>
        /// The avares URI gives the assembly name, the asset folder and, after '#', the family
        /// name.
        /// </summary>
        public const string DefaultFont = "avares://Avalonia.Fonts.Inter/Assets#Inter";
        /// <summary>Leave the <see cref="InstanceLock"/> watch open for the whole process.</summary>
        private IDisposable? pokes;

        /// <summary>Font options that make the bundled family the default one.</summary>
        public static FontManagerOptions Fonts() => new() { DefaultFamilyName = DefaultFont };

        public override void Initialize() => AvaloniaXamlLoader.Load(this);

        public override void OnFrameworkInitializationCompleted()
        {
            // Log any exception that reaches the window's thread.
            Avalonia.Threading.Dispatcher.UIThread.UnhandledException += (_, e) =>
                LauncherLog.Crash("unhandled exception on the window's thread", e.Exception, Program.CrashLogs);
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                // The process lives until every window is closed, not just whichever one is
                // MainWindow at the time.
                desktop.ShutdownMode = ShutdownMode.OnLastWindowClose;
                // The window starts in the saved language, or the system's when none is set.
                Tr.Use(LauncherSettings.Load(Program.Home.Settings).UiLanguageOr(Controls.SystemLanguage.Name()));
                if (Program.Uninstalling)
                    // This is the copy of the app that was started out of a removal, and this
                    // is the whole of it: what it was asked to do, shown, and nothing else.
                    desktop.MainWindow = SetupWindows.Uninstall(desktop);
                else if (Program.Layout.OffersInstall(SelfUpdate.OwnTag(), Environment.GetEnvironmentVariable))
                    desktop.MainWindow = SetupWindows.Offer(desktop, () => OpenMain(desktop, show: true));
                else
                    OpenMain(desktop, show: false);
                // pokes is still null when the main window was never opened (removal or install
                // offer) or when the watch threw, hence the null check.
                desktop.Exit += (_, _) => pokes?.Dispose();
            }
            base.OnFrameworkInitializationCompleted();
        }

        /// <summary>Build the registry and the window — the launcher's first screen.</summary>
        private void OpenMain(IClassicDesktopStyleApplicationLifetime desktop, bool show)
        {
            // One object for the process, so the update being watched for is kept, and
            // opened before the window exists, so the window is never built against a
            // settings object it then has to be handed a different one of.
            var launcher = LauncherService.Open();
            var vm = new MainViewModel(launcher, Program.Start);
            if (Program.Recovered is { } recovered)
                vm.Home.Notice = vm.Home.Notice is null ? recovered : vm.Home.Notice + "\n" + recovered;
            var said = LauncherService.GatherSaid(launcher.GatherSaves());
            if (said is not null)
            {
                vm.Home.Notice = vm.Home.Notice is null ? said : vm.Home.Notice + "\n" + said;
                vm.Home.Refresh();
            }
            var window = new MainWindow { DataContext = vm };
            desktop.MainWindow = window;
            // Only the install-offer path passes show: true. By then startup is over, so the
            // lifetime no longer shows MainWindow and it has to be shown here.
            if (show) window.Show();

            // A second launcher does not get a second window; this one is restored and raised.
            try { pokes = InstanceLock.Watch(launcher.Home.Root,
                    () => Ui.Post(() =>
                        { if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal; window.Activate(); })); }
            // Being the extra launcher is harmless.
            catch (Exception ex) when (ex is System.IO.IOException or ArgumentException or PlatformNotSupportedException) { }
            // With no builds in the registry, releases are checked even when update checks are
            // off. The check is not awaited, so the window opens without waiting on the network.
            if (Environment.GetEnvironmentVariable("LONGSHOT_LAUNCHER_OFFLINE") != "1"   // test runs stay off the network
                && (launcher.Settings.CheckUpdates || launcher.Registry.Builds.Count == 0))
                vm.Home.CheckReleasesAsync();
            else
                launcher.Checked = true;              // nothing for this start to check
        }
    }
}
