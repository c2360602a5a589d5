using System.Net;
using System.Net.Sockets;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using DateRail.App;
using DateRail.App.Services;
using DateRail.Core.Auth;
using DateRail.Core.Sync;

[assembly: AvaloniaTestApplication(typeof(DateRail.Tests.App.TestAppBuilder))]
// One app, one CalendarService and process-wide DATERAIL_* variables: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
// One dispatcher for the run as well: the service's 30 s timer (reminders, retries) belongs to it.
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]

namespace DateRail.Tests.App;

public class TestAppBuilder
{
    public static AppBuilder BuildAvaloniaApp()
    {
        Harness.Init();
        return DateRailApp.Configure(AppBuilder.Configure<DateRailApp>())
            .UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
    }
}

/// <summary>Folders in a temp directory; the browser fetches the sign-in address like the xdg-open stand-in.</summary>
public sealed class TestPlatform(string root) : DesktopPlatform
{
    public static string User = "anna";
    public override string DataDirectory => Path.Combine(root, "data");
    public override string CacheDirectory => Path.Combine(root, "cache");

    public override void OpenUrl(string url) => _ = Task.Run(async () =>
    {
        using var http = new HttpClient();
        try { await http.GetAsync(url + (url.Contains('?') ? "&" : "?") + "login_hint=" + Uri.EscapeDataString(User)); } catch { }
    });
}

/// <summary>Set up once per run, before anything touches CalendarService.Instance: platform, stand-in server, environment.</summary>
public static class Harness
{
    public static string Root { get; private set; } = "";
    public static string Server { get; private set; } = "";
    static object? _app;
    /// <summary>While set, the stand-in drops every request unanswered, as a stopped server would.</summary>
    public static bool Down;

    public static void Init()
    {
        Root = Directory.CreateTempSubdirectory("daterail-app-").FullName;
        Platform.Current = new TestPlatform(Root);
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        Server = $"http://127.0.0.1:{((IPEndPoint)l.LocalEndpoint).Port}";
        l.Stop();
        var app = DateRail.Stubs.StubServer.Create(["--urls", Server, "--static", Directory.CreateDirectory(Path.Combine(Root, "static")).FullName, "--user", "anna", "--Logging:LogLevel:Default", "Warning"]);
        app.Use(next => ctx => { if (!Down) return next(ctx); ctx.Abort(); return Task.CompletedTask; });
        app.StartAsync().GetAwaiter().GetResult();
        _app = app;
        foreach (var v in new[] { "DATERAIL_SERVER", "DATERAIL_AUTH", "DATERAIL_UPDATES" }) Environment.SetEnvironmentVariable(v, Server);
    }
}

/// <summary>The main window as the program opens it, signed in as one user; other users through the API.</summary>
public static class Session
{
    static MainWindow? _window;
    static readonly HttpClient Http = new();

    /// <summary>Closes the previous window and opens a new one signed in as <paramref name="user"/>
    /// through the login screen (another signed-in user is signed out first).</summary>
    public static async Task<MainWindow> OpenAsync(string user = "anna")
    {
        _window?.Close();
        var svc = CalendarService.Instance;
        if (svc.IsSignedIn && svc.AccountUser != user) svc.SignOut();
        TestPlatform.User = user;
        var window = _window = new MainWindow(new MainView());
        window.Show();
        if (!svc.IsSignedIn) Ui.Click(await Ui.Until(() => Ui.Button(window, "Mit GalvoVel-Konto anmelden")));
        await Ui.Until(() => svc.Store.DefaultCalendar);
        await Ui.Until(() => Ui.Button(window, "Mit GalvoVel-Konto anmelden") == null ? window : null);
        return window;
    }

    /// <summary>Another user's device: signed in at the stand-in, with its own store.</summary>
    public static async Task<(ApiClient Api, CalendarStore Store)> DeviceAsync(string user)
    {
        var t = (await new OidcClient(Http).LoginWithLoopbackAsync(
            u => _ = Http.GetAsync(u + "&login_hint=" + user), new CancellationTokenSource(20_000).Token))!;
        var api = new ApiClient(Http, (_, _) => Task.FromResult(t.AccessToken), Harness.Server);
        var store = new CalendarStore(Directory.CreateTempSubdirectory("daterail-device-").FullName);
        await store.SyncAsync(api);
        return (api, store);
    }
}

/// <summary>Finding, clicking and typing in the visual tree; waiting with the dispatcher running.</summary>
public static class Ui
{
    public static IEnumerable<T> All<T>(Visual root) where T : Visual
        => root.GetVisualDescendants().OfType<T>().Where(v => v.IsEffectivelyVisible);

    public static TextBlock? Text(Visual root, string text) => All<TextBlock>(root).FirstOrDefault(t => t.Text == text);

    public static Button? Button(Visual root, string text) => All<Button>(root).FirstOrDefault(b =>
        b.Content as string == text || (b.Content as TextBlock)?.Text == text || ToolTip.GetTip(b) as string == text
        || b.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == text));

    public static void Click(Button b) => b.RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));

    /// <summary>A mouse click as the user makes it, at a point of the control (its middle by default).</summary>
    public static void Tap(Window w, Control c, Point? at = null)
    {
        c.BringIntoView();
        Pump();
        var p = c.TranslatePoint(at ?? new Point(c.Bounds.Width / 2, c.Bounds.Height / 2), w)!.Value;
        w.MouseDown(p, Avalonia.Input.MouseButton.Left);
        w.MouseUp(p, Avalonia.Input.MouseButton.Left);
        Pump();
    }

    public static void Type(TextBox box, string text) { box.Focus(); box.Text = text; }

    public static void Pump()
    {
        AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        Dispatcher.UIThread.RunJobs();
    }

    public static async Task<T> Until<T>(Func<T?> probe, double seconds = 30) where T : class
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            Pump();
            if (probe() is { } found) return found;
            if (DateTime.UtcNow > end) throw new TimeoutException("Nicht erschienen.");
            await Task.Delay(20);
        }
    }
}
