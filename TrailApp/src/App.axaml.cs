using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using TrailApp.Localization;
using TrailApp.Services;
using TrailApp.ViewModels;
using TrailApp.Views;

namespace TrailApp;

public partial class App : Avalonia.Application
{
    private MainViewModel? _shell;
    private AboutWindow? _about;

    // a link received before the shell exists

    private string? _pendingLink;

    public override void Initialize()
    {
        // every culture lookup uses the application's own culture
        CultureInfo.DefaultThreadCurrentCulture = Loc.Culture;
        CultureInfo.DefaultThreadCurrentUICulture = Loc.Culture;
        // Setting the current thread too, since the defaults only apply to threads created
        // afterwards.
        CultureInfo.CurrentCulture = Loc.Culture;
        CultureInfo.CurrentUICulture = Loc.Culture;
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // watch for problems and frozen UI from the start
        Problems.Watch();
        UiStalls.Watch();

        if (OperatingSystem.IsIOS() || OperatingSystem.IsAndroid())
        {
            TrailApp.Services.TouchText.Start();
        }

        // A second copy found the folder taken: say so.
        if (FolderLock.AppRefused)
        {
            Problems.Report(new FolderInUseException());
        }

        // links opened while the app runs arrive through the activatable lifetime
        if (this.TryGetFeature<IActivatableLifetime>() is { } activable)
        {
            activable.Activated += OnActivated;
        }

        // Files and folders are picked, saved and opened through the window the lifetime shows.
        AppServices.Picker ??= new StoragePicker(() => ApplicationLifetime switch
        {
            IClassicDesktopStyleApplicationLifetime shown => shown.MainWindow,
            ISingleViewApplicationLifetime view => TopLevel.GetTopLevel(view.MainView),
            _ => null,
        });

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var shell = Started(new MainViewModel());
            desktop.MainWindow = new MainWindow { DataContext = shell };

            // The shell may hold the quit itself; it then cancels this request
            // and finishes the shutdown later.
            desktop.ShutdownRequested += (_, e) =>
            {
                // The callback given to HoldsQuit calls TryShutdown again, which raises
                // ShutdownRequested anew; HoldsQuit must then return false or the quit never
                // completes.
                if (shell.HoldsQuit(() => desktop.TryShutdown()))
                {
                    e.Cancel = true;
                }
            };
        }
        else if (ApplicationLifetime is IActivityApplicationLifetime activity)
        {
            // Android: the content is created on demand, inside a navigation host.
            activity.MainViewFactory = () => new PageNavigationHost
            {
                Page = new ContentPage { Content = new MainView { DataContext = Started(new MainViewModel()) } },
            };
        }
        else if (ApplicationLifetime is ISingleViewApplicationLifetime single)
        {
            // iOS and browser
            single.MainView = new PageNavigationHost
            {
                Page = new ContentPage { Content = new MainView { DataContext = Started(new MainViewModel()) } },
            };
        }

        base.OnFrameworkInitializationCompleted();
    }

    // the shell exists: open a link that arrived before it, and start the
    // calendar and contact exchange and the backups

    private TrailApp.ViewModels.MainViewModel Started(MainViewModel shell)
    {
        _shell = shell;

        // Only one link is held; a second link arriving before the shell exists replaces the
        // first. Clearing before Open keeps a later Started call from opening it twice.
        if (_pendingLink is { } pending)
        {
            _pendingLink = null;
            Open(pending);
        }

        // Started runs once per created shell; each call adds another Read handler to the shared
        // reader and starts the shared services again.
        var shared = TrailApp.Services.CalendarReader.Shared;

        // Read may fire off the UI thread, so the shell's CalendarsRead is posted to the
        // dispatcher rather than called directly.
        shared.Read += () => Avalonia.Threading.Dispatcher.UIThread.Post(shell.CalendarsRead);
        shared.Start();
        TrailApp.Services.CalendarPublisher.Shared.Start();
        TrailApp.Services.ContactPublisher.Shared.Start();
        TrailApp.Services.BackupService.Instance.Start();
        // The shell reads its screens, devices and spaces once it exists.
        _ = shell.LoadAsync();

        return shell;
    }

    // a single About window, owned by the main window when that is visible

    private void OnAbout(object sender, System.EventArgs e)
    {
        if (_about is { } existing)
        {
            existing.Activate();

            return;
        }

        _about = new AboutWindow { DataContext = new AboutInfo() };
        // Clearing the field on close lets the next request create a fresh window instead of
        // activating a closed one.
        _about.Closed += (_, _) => _about = null;

        // The main window owns the About window only while visible; a hidden owner would leave the
        // About window unreachable, so it is shown unowned instead.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop && desktop.MainWindow is { } owner && owner.IsVisible)
        {
            _about.Show(owner);
        }
        else
        {
            _about.Show();
        }
    }

    // links arrive here once the app is running

    private void OnActivated(object? sender, ActivatedEventArgs e)
    {
        // Only URI openings are handled; other activation kinds, such as resume, are ignored.
        if (e is not ProtocolActivatedEventArgs protocol || e.Kind != ActivationKind.OpenUri)
        {
            return;
        }

        var link = protocol.Uri.OriginalString;

        if (_shell is null)
        {
            // shell not yet created: remember it until then

            _pendingLink = link;

            return;
        }

        Open(link);
    }

    // through the dispatcher: OnActivated is not guaranteed to be on the UI
    // thread

    private void Open(string link)
    {
        Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
        {
            try
            {
                // The null-forgiving access holds because Open is called only after _shell is set.
                await _shell!.OpenLinkAsync(link);
            }
            catch (System.Exception ex)
            {
                Problems.Report(ex);
            }
        });
    }
}
