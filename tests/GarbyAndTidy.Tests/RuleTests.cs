/*
 * Calls the app's storage, network and view classes directly rather than through the screen:
 * comment syncing and its dirty marks, merging cached comments, recycled comment rows, the comment
 * watcher, the stored ticket status, category monikers and model validation rules. The constructor
 * points Akavache at Home under the app's name, so the stores these tests write and read are the
 * app's own.
 */
using System.ComponentModel.DataAnnotations;
using System.Reactive.Threading.Tasks;
using System.Xml.Linq;
using Akavache;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;
using Xunit;

namespace GarbyAndTidy.Tests;

public class RuleTests : AppTest
{
    public RuleTests(ServerFixture server) : base(server)
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Home);
        BlobCache.ApplicationName = "garbyandtidy";
    }

    /// <summary>
    /// A new handler gives each client its own cookie jar, so a client holds only the session from
    /// its own login.
    /// </summary>
    private static HttpClient Client() => new HttpClient(new HttpClientHandler { UseCookies = true });

    private static async Task<string> NewTicket(HttpClient hc, ServiceAuthModel creds)
    {
        // Logging in on hc leaves the session cookie there; the ticket post is refused without it.
        await AjaxUtil.EnsureLoginAsync(hc, creds);
        return await AjaxUtil.PostTicketAsync(hc, new TicketModel { Message = "Litter", Category = "Littering", ManualLocation = new() { Locality = "Mosta", Street = "Main Street" } });
    }

    [Fact]
    public async Task UpdateAllComments_IsTrueOnlyForTicketsNewlyMarked()
    {
        var creds = await StorageUtil.GetCredentialsAsync();
        var id = await NewTicket(Client(), creds);
        // Each check uses a fresh client; with no council comment yet, nothing is newly marked and
        // the result is false.
        Assert.False(await AjaxUtil.UpdateAllCommentsAsync(Client(), creds));

        Server.Council(id, "Comment", "first");
        // The first council comment marks the ticket dirty, so the result is true.
        Assert.True(await AjaxUtil.UpdateAllCommentsAsync(Client(), creds));
        Assert.True(await StorageUtil.IsTicketDirtyAsync(id));

        Server.Council(id, "Comment", "second");
        // A second comment on a ticket that is already dirty marks nothing new, so false.
        Assert.False(await AjaxUtil.UpdateAllCommentsAsync(Client(), creds));

        // Once the ticket is made pristine, the next comment marks it again and gives true.
        await StorageUtil.MakeTicketPristineAsync(id);
        Server.Council(id, "Comment", "third");
        Assert.True(await AjaxUtil.UpdateAllCommentsAsync(Client(), creds));
    }

    [Fact]
    public async Task UpdateTicketComments_MergesWithoutDuplicates()
    {
        var creds = await StorageUtil.GetCredentialsAsync();
        var hc = Client();
        var id = await NewTicket(hc, creds);
        await AjaxUtil.PostTicketCommentAsync(hc, id, new TicketCommentModel { Text = "one" });
        await AjaxUtil.PostTicketCommentAsync(hc, id, new TicketCommentModel { Text = "two" });
        await AjaxUtil.CacheTicketCommentsAsync(Client(), creds, id);

        // The cached copy of "two" is dated before "one", so the server sends "two" again: nothing new.
        var key = "my_ticket_" + id + "_comments";
        var cached = Stored<List<TicketCommentViewModel>>(key);
        cached[1].UpdateTime = cached[0].UpdateTime.AddSeconds(-1);
        await BlobCache.UserAccount.InsertObject(key, cached).ToTask();

        Assert.False(await AjaxUtil.UpdateTicketCommentsAsync(Client(), creds, id));
        // Each comment stays once, and "two" now comes first because its edited time is the
        // earlier one.
        Assert.Equal(new[] { "two", "one" }, Stored<List<TicketCommentViewModel>>(key).Select(c => c.Text));
    }

    [Fact]
    public async Task CommentRow_ShowsOnlyThePictureOfTheCommentBoundLast()
    {
        Launch();
        var creds = Credentials();
        var hc = Client();
        var id = await NewTicket(hc, creds);
        // The photo goes to the server as a base64 JPEG body.
        var photo = new ImageModel { ImageBody = Convert.ToBase64String(File.ReadAllBytes(Photo)), ImageMime = "image/jpeg" };
        // The first comment comes back from the server with its stored image; the second, built
        // locally, has none.
        var comments = new List<TicketCommentViewModel> { await AjaxUtil.PostTicketCommentAsync(hc, id, new TicketCommentModel { Text = "see", Image = photo }), new() { Text = "no photo" } };
        var adapter = new CommentAdapter(AndroidHost.Top, comments, creds);
        RecyclerView.ViewHolder row = null;
        // The row is recycled for the second comment while the first one's picture downloads.
        AndroidHost.Top.RunOnUiThread(() => { row = adapter.OnCreateViewHolder(null, 0); adapter.OnBindViewHolder(row, 0); adapter.OnBindViewHolder(row, 1); });
        AndroidHost.WaitForIdle();
        // After the download settles the thumbnail stays Gone, so the first comment's late picture
        // never shows on the row now bound to "no photo".
        Assert.Equal(ViewStates.Gone, row.ItemView.FindViewById<ImageView>(Resource.Id.commentThumbnail).Visibility);
    }

    [Fact]
    public void CommentWatcher_KeepsNotifyingTheScreenThatStillWatchesATicket()
    {
        Launch();
        var watcher = new CommentWatcher();
        var told = new List<string>();
        var about = new AboutActivity();
        watcher.AddHandler(about, () => told.Add("about"), "GT-1");
        watcher.AddHandler(new MainActivity(), () => told.Add("main"), "GT-1");
        // Removing the about screen's handler must leave the main screen's handler for the same
        // ticket in place.
        watcher.RemoveHandler(about);
        watcher.NotifyActivity("GT-1");
        // Lets any queued handler run before the list is checked.
        AndroidHost.WaitForIdle();
        Assert.Equal(new[] { "main" }, told);
    }

    [Fact]
    public async Task GetTicketStatus_PrefersTheTicketsOwnKeyToTheList()
    {
        var list = new List<UserTicketModel> { new() { TicketId = "GT-1", Status = "open", Category = "Other" } };
        await BlobCache.UserAccount.InsertObject("my_ticket_cases", list).ToTask();
        // With only the cases list stored, the status comes from the list entry, and an unlisted
        // ticket gives null.
        Assert.Equal("open", await StorageUtil.GetTicketStatusAsync("GT-1"));
        Assert.Null(await StorageUtil.GetTicketStatusAsync("GT-2"));

        // A status stored under the ticket's own key wins over the list entry.
        await BlobCache.UserAccount.InsertObject("my_ticket_GT-1_status", "closed").ToTask();
        Assert.Equal("closed", await StorageUtil.GetTicketStatusAsync("GT-1"));
    }

    [Fact]
    public void CategoryMoniker_MapsEveryCategoryTheReportScreenSends()
    {
        // Every category_ string in the default strings.xml, leaving out names ending in _mt, is a
        // category the report screen can send, and each must map to a moniker.
        var sent = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "Resources", "values", "strings.xml")).Root.Elements("string")
            .Where(e => ((string)e.Attribute("name")).StartsWith("category_") && !((string)e.Attribute("name")).EndsWith("_mt"));
        foreach (var category in sent)
            Assert.StartsWith("category_", new UserTicketModel { Category = category.Value }.CategoryMoniker);
        // Both of these category names map to the same moniker.
        Assert.Equal("category_lass", new UserTicketModel { Category = "Littering" }.CategoryMoniker);
        Assert.Equal("category_lass", new UserTicketModel { Category = "Litter-picking & Street Sweeping" }.CategoryMoniker);
        // An unmapped category throws KeyNotFoundException instead of giving a default.
        Assert.Throws<KeyNotFoundException>(() => new UserTicketModel { Category = "Parks" }.CategoryMoniker);
    }

    /// <summary>
    /// validateAllProperties is true, so every attribute rule is checked, not only the required
    /// ones; the results list is discarded.
    /// </summary>
    private static bool Valid(object model) => Validator.TryValidateObject(model, new ValidationContext(model), null, true);

    [Fact]
    public void Models_KeepTheirValidationRules()
    {
        // The ID cases pin the rule's edges: 1234567M and 123G pass, while a two-digit number or
        // an X ending fails.
        Assert.True(Valid(new PersonalDetailsModel { IdNumber = "1234567M" }));
        Assert.True(Valid(new PersonalDetailsModel { IdNumber = "123G" }));
        Assert.False(Valid(new PersonalDetailsModel { IdNumber = "12M" }));
        Assert.False(Valid(new PersonalDetailsModel { IdNumber = "1234567X" }));

        // 35.757 with 14.62 passes, but 35.756 or a longitude of 14.63 fails, so the bounds lie
        // between those pairs.
        Assert.True(Valid(new GpsLocationModel { Latitude = 35.757, Longitude = 14.62 }));
        Assert.False(Valid(new GpsLocationModel { Latitude = 35.756, Longitude = 14.5 }));
        Assert.False(Valid(new GpsLocationModel { Latitude = 35.9, Longitude = 14.63 }));

        // Ratings must lie from 1 to 5, the same range PostTicketFeedback on the server requires.
        Assert.False(Valid(new TicketFeedbackModel { Rating = 0 }));
        Assert.True(Valid(new TicketFeedbackModel { Rating = 1 }));
        Assert.True(Valid(new TicketFeedbackModel { Rating = 5 }));
        Assert.False(Valid(new TicketFeedbackModel { Rating = 6 }));
    }
}
