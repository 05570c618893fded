using System.Reactive.Threading.Tasks;
using Android.Runtime;
using GarbyAndTidy;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using SkiaSharp;
using StreetCareServer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GarbyAndTidy.Tests;

/// <summary>The app's web API replacement, started in-process on a free port of 127.0.0.1.</summary>
public sealed class ServerFixture : IAsyncLifetime
{
    private WebApplication _app;

    public string Url { get; private set; }
    public StreetCareData Data => _app.Services.GetRequiredService<StreetCareData>();

    public async Task InitializeAsync()
    {
        _app = StreetCareApp.Build(new[] { "--urls", "http://127.0.0.1:0", "--ContactLink", "https://council.example/contact" });
        await _app.StartAsync();
        Url = _app.Urls.First() + "/";
    }

    public async Task DisposeAsync() => await _app.DisposeAsync();

    /// <summary>The council's side: a system comment, or a status.</summary>
    public void Council(string ticketId, string what, string text) =>
        new HttpClient().PostAsync($"{Url}council/Ticket/{ticketId}/{what}", new StringContent(text)).Result.EnsureSuccessStatusCode();
}

[CollectionDefinition("app")]
public class AppCollection : ICollectionFixture<ServerFixture> { }

/// <summary>A test of the app as its user meets it, in its own data folder.</summary>
[Collection("app")]
public abstract class AppTest : IDisposable
{
    protected const string Down = "http://127.0.0.1:1/";
    protected readonly ServerFixture Server;
    protected readonly string Home = Path.Combine(Path.GetTempPath(), "garbyandtidy-tests", Guid.NewGuid().ToString("N"));
    protected static readonly string Photo = MakePhoto(SKEncodedImageFormat.Jpeg, "jpg");
    protected static readonly string Png = MakePhoto(SKEncodedImageFormat.Png, "png");
    private bool _running;

    protected AppTest(ServerFixture server)
    {
        Server = server;
        UseServer(server.Url);
    }

    protected static void UseServer(string url) => Environment.SetEnvironmentVariable("GARBYANDTIDY_API_URL", url);

    private static string MakePhoto(SKEncodedImageFormat format, string extension)
    {
        var file = Path.Combine(Path.GetTempPath(), "garbyandtidy-tests-photo." + extension);
        using var bitmap = new SKBitmap(800, 600);
        bitmap.Erase(SKColors.OliveDrab);
        using var data = bitmap.Encode(format, 90);
        File.WriteAllBytes(file, data.ToArray());
        return file;
    }

    /// <summary>Starts the app from its splash screen and waits for the main screen.</summary>
    protected string Launch()
    {
        AndroidHost.Start(typeof(SplashActivity).Assembly, Home);
        _running = true;
        AndroidHost.WaitForIdle();
        return AndroidHost.Screen();
    }

    protected void Quit()
    {
        var errors = AndroidHost.Errors.ToList();
        AndroidHost.Stop();
        _running = false;
        Assert.Empty(errors);
    }

    /// <summary>Runs shell commands and returns the screen after the last.</summary>
    protected static string Do(params string[] commands)
    {
        foreach (var command in commands)
            AndroidHost.Command(command);
        return AndroidHost.Screen();
    }

    /// <summary>Reports a problem from the main screen, with a photo from the gallery; the ticket number shows.</summary>
    protected string Report(string text)
    {
        var screen = Do("tap reportButton", "tap button_parks", "type complaint " + text, "select locality 4", "select street 2",
            "tap photoButton", "pick " + Photo, "tap sendButton");
        var ticket = Server.Data.Tickets.Last(t => t.Complaint == text).TicketId;
        Assert.Contains("Your ticket number is " + ticket, screen);
        Do("dialog OK");
        return ticket;
    }

    protected static ServiceAuthModel Credentials() => StorageUtil.GetCredentialsAsync().Result;

    protected static T Stored<T>(string key) => Akavache.BlobCache.UserAccount.GetObject<T>(key).ToTask().Result;

    public void Dispose()
    {
        if (_running)
            Quit();
    }
}
