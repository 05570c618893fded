/*
 * Opens a newly reported case and checks its screen: comments with text and photos, the connection
 * error, hiding the message box, council comments and status arriving through push commands,
 * feedback once the case is closed, the sync-all mark on the list and state kept across rotation.
 * Server.Council changes the case on the server's side, and the test then pushes sync-one or
 * sync-all to the app.
 */
using Xunit;

namespace GarbyAndTidy.Tests;

public class CaseTests : AppTest
{
    public CaseTests(ServerFixture server) : base(server) { }

    /// <summary>
    /// Launches, reports a case and opens row 0 of the cases list, returning the new ticket id; the
    /// calling test then acts on that case screen.
    /// </summary>
    private string OpenNewCase(string text)
    {
        Launch();
        var id = Report(text);
        Do("item cases 0");
        return id;
    }

    [Fact]
    public void Comments_ArePostedWithTextAndPhotos()
    {
        var id = OpenNewCase("Graffiti on the wall");
        // An empty send is refused with a prompt; after OK, a text comment is sent and shows in
        // the list.
        Assert.Contains("Write a comment or add a photo.", Do("tap send"));
        Assert.Contains("commentTextLabel TextView \"Still there\"", Do("dialog OK", "type msg Still there", "tap send"));

        // photo2 picks from the gallery while no photo is chosen and removes the photo once one
        // is; a chosen photo disables the camera button.
        var screen = Do("tap photo2", "pick " + Photo);
        Assert.Contains("postImg ImageView 960x720", screen);
        Assert.Contains("photo1 Button \"Camera\" disabled", screen);
        screen = Do("tap photo2");
        Assert.DoesNotContain("postImg", screen);
        Assert.Contains("photo2 Button \"Gallery\"", screen);

        // After a camera photo is sent, the comment shows its thumbnail and the gallery button is
        // back in place.
        screen = Do("tap photo1", "camera " + Photo, "tap send");
        Assert.Contains("commentThumbnail ImageView 960x720", screen);
        Assert.Contains("photo2 Button \"Gallery\"", screen);

        // A PNG from the gallery is sent as the JPEG that it was turned into.
        Do("tap photo2", "pick " + Png, "tap send");
        // Stored reads the app's cached comments of this ticket, the last being the one just sent.
        Assert.Equal("image/jpeg", Stored<List<TicketCommentViewModel>>($"my_ticket_{id}_comments").Last().Image.ImageMime);
    }

    [Fact]
    public void Comments_ShowTheConnectionErrorWhenTheServerIsDown()
    {
        OpenNewCase("Broken swing");
        UseServer(Down);
        // The failed send leaves the typed text in the box, so nothing has to be written again.
        var screen = Do("type msg Any news?", "tap send");
        Assert.Contains("dialog \"Error\": \"Could not connect.", screen);
        Assert.Contains("msg EditText \"Any news?\"", screen);
    }

    [Fact]
    public void MessageBox_IsHiddenAfterThreeUserCommentsAndOnAClosedCase()
    {
        var id = OpenNewCase("Pothole");
        // Three user comments in a row replace the box with the final message.
        var screen = Do("type msg one", "tap send", "type msg two", "tap send", "type msg three", "tap send");
        Assert.DoesNotContain("msg EditText", screen);
        Assert.Contains("ticketFinalMsg TextView", screen);

        // A council comment reaches the open screen through sync-one, with no tap.
        Server.Council(id, "Comment", "We will look at it");
        screen = Do("push sync-one " + id);
        Assert.Contains("commentTextLabel TextView \"We will look at it\"", screen);
        Assert.Contains("commentUserLabel TextView \"Council\"", screen);
        // After the council's reply the box is back, so the user can write again.
        Assert.Contains("msg EditText", screen);

        // A closed case shows neither the box nor the final message.
        Server.Council(id, "Status", "closed");
        screen = Do("push sync-one " + id);
        Assert.Contains("ticketStatus TextView \"Closed\"", screen);
        Assert.DoesNotContain("msg EditText", screen);
        Assert.DoesNotContain("ticketFinalMsg", screen);
    }

    [Fact]
    public void Feedback_NeedsARatingAndIsSentOnce()
    {
        Launch();
        var id = Report("Dead animal on the road");
        Server.Council(id, "Status", "closed");
        // sync-all picks up the closed status, and the case then shows the feedback box.
        var screen = Do("push sync-all", "item cases 0");
        Assert.Contains("feedbackBox ViewGroup", screen);
        // Sending without a chosen star is refused.
        Assert.Contains("Choose a rating from one to five stars.", Do("tap sendFeedback"));

        // The fourth star and the typed text survive a rotation, and the fifth star stays empty.
        screen = Do("dialog OK", "tap starbtn4", "type ticketFeedback Quick work", "rotate");
        Assert.Contains("starbtn4 ImageButton star_full", screen);
        Assert.Contains("starbtn5 ImageButton star_empty", screen);
        Assert.Contains("ticketFeedback EditText \"Quick work\"", screen);
        // Once sent, the box is gone, and it stays gone when the case is opened again.
        Assert.DoesNotContain("feedbackBox", Do("tap sendFeedback"));
        Assert.DoesNotContain("feedbackBox", Do("back", "item cases 0"));
    }

    [Fact]
    public void SyncAll_MarksTheCaseUntilItIsOpened()
    {
        Launch();
        var id = Report("Overflowing bin");
        Server.Council(id, "Comment", "Emptied this morning");
        // After sync-all the row carries the updated mark, still there after rotating.
        Assert.Contains($"#0 {id} · Open · Overflowing bin · updated", Do("push sync-all", "rotate"));
        Assert.Contains("commentTextLabel TextView \"Emptied this morning\"", Do("item cases 0"));
        // Opening the case clears the mark, so the row ends right after the complaint; dropping \r
        // lets the check hold with either line ending.
        Assert.Contains($"#0 {id} · Open · Overflowing bin\n", Do("back").Replace("\r", ""));
    }

    [Fact]
    public void SyncOne_RunsAgainAfterASyncThatFailed()
    {
        var id = OpenNewCase("Fallen tree");
        UseServer(Down);
        // This sync fails; the next one, with the server back, must still run and fetch the
        // council's comment.
        Do("push sync-one " + id);
        UseServer(Server.Url);
        Server.Council(id, "Comment", "Cleared");
        Assert.Contains("commentTextLabel TextView \"Cleared\"", Do("push sync-one " + id));
    }

    [Fact]
    public void Rotation_KeepsTheCaseScreenState()
    {
        var id = OpenNewCase("Broken sign");
        Server.Council(id, "Comment", "Noted");
        // The synced comment, the half-written text and the picked photo must all survive the
        // rotation.
        var screen = Do("push sync-one " + id, "type msg Half written", "tap photo2", "pick " + Photo, "rotate");
        Assert.Contains("commentTextLabel TextView \"Noted\"", screen);
        Assert.Contains("msg EditText \"Half written\"", screen);
        Assert.Contains("postImg ImageView 960x720", screen);
        Assert.Contains("photo2 Button \"Remove photo\"", screen);

        // With the photo removed and the text cleared there is nothing to send, and the check
        // dialog outlasts the rotation.
        screen = Do("tap photo2", "type msg", "tap send", "rotate");
        Assert.Contains("dialog \"Please check\": \"Please correct the following:", screen);
    }
}
