/*
 * Drives the app end to end against the fixture's server, checking the messaging token upload,
 * migration of old stored credentials, the language switch, the About and Terms pages and the
 * contact link. Launch and Do return the screen as text, which the assertions search.
 */
using System.Reactive.Threading.Tasks;
using Akavache;
using Android.Runtime;
using Xunit;

namespace GarbyAndTidy.Tests;

public class AppTests : AppTest
{
    public AppTests(ServerFixture server) : base(server) { }

    /// <summary>
    /// The token held on the device side, read back from its file under Home so it can be compared
    /// with the server's copy.
    /// </summary>
    private string Token => File.ReadAllText(Path.Combine(Home, "com.garlelin.garbyandtidy", "messaging_token"));

    [Fact]
    public void Launch_RegistersUploadsTheTokenOnceAndOpensTheMainScreen()
    {
        // A first launch ends on the main screen with an account on the server that already holds
        // the device's token.
        Assert.StartsWith("== MainActivity", Launch());
        var account = Server.Data.Accounts[Credentials().UserName];
        Assert.Equal(Token, account.MessagingToken);

        Quit();
        // Clearing the server's copy and launching again shows that the second start sends no
        // token, since it stays null.
        account.MessagingToken = null;
        Assert.StartsWith("== MainActivity", Launch());
        Assert.Null(account.MessagingToken);
    }

    [Fact]
    public void NewToken_IsUploaded()
    {
        Launch();
        // The "token" command gives the device a new token; Token is read from the file afresh, so
        // the server must hold the new value.
        Do("token");
        Assert.Equal(Token, Server.Data.Accounts[Credentials().UserName].MessagingToken);
    }

    [Fact]
    public void Migration_TakesTheOldStorageOnFirstStart()
    {
        // Points Akavache's LocalMachine cache at Home under the app's name, so the old
        // authDetails entry lands where the first launch finds it.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Home);
        BlobCache.ApplicationName = "garbyandtidy";
        var old = new ServiceAuthModel { UserName = "old-user@app-users.example", Password = "old-password", DeviceId = "d", DeviceName = "Main Device" };
        BlobCache.LocalMachine.InsertObject("authDetails", old).ToTask().Wait();

        Launch();
        Assert.Equal(old.UserName, Credentials().UserName);
        // The first launch both takes over the old user name and makes sure that account exists on
        // the server.
        Assert.True(Server.Data.Accounts.ContainsKey(old.UserName));
    }

    [Fact]
    public void LanguageSwitch_ReachesTheOtherScreens()
    {
        Launch();
        // The switch retitles the main screen and the report screen; switching back from the main
        // screen restores English.
        var screen = Do("tap languageButton");
        Assert.Contains("mainTitle TextView \"Il-każijiet tiegħi\"", screen);
        Assert.Contains("topBarTitle TextView \"X'inhi l-problema?\"", Do("tap reportButton"));
        Assert.Contains("mainTitle TextView \"My cases\"", Do("back", "tap languageButton"));
    }

    [Fact]
    public void AboutAndTerms_ShowTheirPageInEachLanguage()
    {
        Launch();
        Assert.Contains("GarbyAndTidy lets you report upkeep problems", Do("tap aboutButton"));
        Assert.Contains("Send only true reports", Do("back", "tap torButton"));
        Do("back", "tap languageButton");
        var about = Do("tap aboutButton");
        Assert.Contains("about_title TextView \"Dwar\"", about);
        Assert.Contains("jippermettilek tirrapporta", about);
        var terms = Do("back", "tap torButton");
        Assert.Contains("topBarTitle TextView \"Termini tal-użu\"", terms);
        Assert.Contains("Ibgħat biss rapporti veri", terms);
    }

    [Fact]
    public void Contact_OpensTheLinkOrShowsTheConnectionError()
    {
        Launch();
        // With the server down, the contact tap shows the connection error and sends nothing out.
        UseServer(Down);
        Assert.Contains("dialog \"Error\": \"Could not connect.", Do("tap contactButton"));
        Assert.Empty(AndroidHost.SentOut);

        UseServer(Server.Url);
        // With the fixture's server back, OK closes the dialog and the tap sends out the
        // ContactLink from the server's configuration.
        Assert.Contains("sent out: https://council.example/contact", Do("dialog OK", "tap contactButton"));
    }
}
