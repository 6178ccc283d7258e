using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Trail.Tests.Cli;
using TrailApp.Services;
using TrailApp.ViewModels;
using TrailApp.Views;
using Xunit;

namespace Trail.Tests.App;

/// <summary>The window as the program builds it, drawn without a screen.</summary>
[Collection(AppHome.Name)]
public sealed class WindowTests
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<TrailApp.App>()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>One UI thread for every test of the window: the shell's static events reach the pages of
    /// earlier tests too, and those may only be touched on the thread that made them.</summary>
    internal static readonly HeadlessUnitTestSession Session = HeadlessUnitTestSession.StartNew(typeof(WindowTests));

    /// <summary>The binding warnings Avalonia logs while a test draws its views.</summary>
    internal sealed class BindingErrors : Avalonia.Logging.ILogSink
    {
        public readonly List<string> Said = [];
        public bool IsEnabled(Avalonia.Logging.LogEventLevel level, string area) => area == Avalonia.Logging.LogArea.Binding && level >= Avalonia.Logging.LogEventLevel.Warning;
        public void Log(Avalonia.Logging.LogEventLevel level, string area, object? source, string template) => Said.Add(template);
        public void Log(Avalonia.Logging.LogEventLevel level, string area, object? source, string template, params object?[] values)
        {
            // A path through a selection that is still empty is no fault.
            if (values.LastOrDefault() is not "Value is null.") Said.Add(source + ": " + string.Join(" | ", values));
        }
    }

    [Fact]
    public async Task EveryModuleOpensItsPageWithoutAProblem()
    {
        var session = WindowTests.Session;
        await await session.Dispatch(async () =>
        {
            var errors = new BindingErrors();
            Avalonia.Logging.Logger.Sink = errors;
            var reported = new List<string>();
            Problems.Reported += reported.Add;
            var shell = new MainViewModel();
            var window = new MainWindow { DataContext = shell };
            window.Show();
            await shell.LoadAsync();
            foreach (var module in Enum.GetValues<Module>())
            {
                shell.NavigateCommand.Execute(module);
                Dispatcher.UIThread.RunJobs();
                window.UpdateLayout();
                Assert.Equal(module, shell.Current);
                // The page panel shows the module's own page, bound to a view model.
                var pages = window.GetVisualDescendants().OfType<UserControl>()
                    .Where(page => page is not MainView && page.IsEffectivelyVisible && page.DataContext is not null)
                    .ToList();
                Assert.NotEmpty(pages);
            }
            Problems.Reported -= reported.Add;
            Assert.Empty(reported);
            Assert.True(errors.Said.Count == 0, string.Join("\n", errors.Said.Distinct()));
        }, CancellationToken.None);
    }
}
