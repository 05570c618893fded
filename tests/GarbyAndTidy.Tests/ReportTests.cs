/*
 * Reports cases through the app and checks what reaches the server: category, locality, street,
 * location and photo, plus the list row and case screen shown afterwards. Also covers the
 * validation dialog, the connection error and fields kept across rotation.
 */
using Xunit;

namespace GarbyAndTidy.Tests;

public class ReportTests : AppTest
{
    public ReportTests(ServerFixture server) : base(server) { }

    [Fact]
    public void Report_SendsTheTicketListsItAndShowsItsPhoto()
    {
        Launch();
        // The ticket stored on the server shows that Report chose Grass Cutting in Mosta on
        // Eucharistic Congress Road.
        var id = Report("Long grass in the square");
        var ticket = Server.Data.Tickets.Single(t => t.TicketId == id);
        Assert.Equal(("Grass Cutting", "Mosta", "Eucharistic Congress Road"), (ticket.Category, ticket.Locality, ticket.Street));
        // With no GPS fix the location comes from the geocoder.
        Assert.Equal((35.9092, 14.4256), (ticket.GpsLocation.Latitude, ticket.GpsLocation.Longitude));

        // After reporting, the cases list shows the new ticket as row 0 with status Open.
        Assert.Contains($"#0 {id} · Open · Long grass in the square", Android.Runtime.AndroidHost.Screen());
        var screen = Do("item cases 0");
        Assert.Contains($"ticketId TextView \"{id}\"", screen);
        // The case screen shows the sent photo at 960x720.
        Assert.Contains("ticketImage0 ImageView 960x720", screen);
    }

    [Fact]
    public void Report_TakesTheDeviceLocationWithinMalta()
    {
        Launch();
        // A fix within Malta is sent as given, with no geocoding of the street.
        Do("gps 35.95 14.41");
        var id = Report("Broken bench");
        var ticket = Server.Data.Tickets.Single(t => t.TicketId == id);
        Assert.Equal((35.95, 14.41), (ticket.GpsLocation.Latitude, ticket.GpsLocation.Longitude));
    }

    [Fact]
    public void Report_ShowsWhatIsWrongAndKeepsTheScreen()
    {
        Launch();
        // Sending an empty report lists every missing field in one dialog.
        var screen = Do("tap reportButton", "tap button_general", "tap sendButton");
        Assert.Contains("Choose a locality.", screen);
        Assert.Contains("Choose a street.", screen);

        // Once locality and street are chosen, only the bad email is reported.
        screen = Do("dialog OK", "select locality 1", "select street 1", "type email not-an-email", "tap sendButton");
        Assert.Contains("The email address is not valid.", screen);
        Assert.DoesNotContain("Choose a street.", screen);

        // With the server down the error shows and the app stays on LocationActivity, so the form
        // is kept.
        UseServer(Down);
        screen = Do("dialog OK", "type email me@example.com", "tap sendButton");
        Assert.Contains("dialog \"Error\": \"Could not connect.", screen);
        Assert.StartsWith("== LocationActivity", screen);
    }

    [Fact]
    public void Rotation_KeepsTheReportScreensExtrasAndFields()
    {
        Launch();
        // Rotation both before and after filling keeps the category, the typed text, the spinner
        // choices and the picked PNG.
        var screen = Do("gps 35.9 14.5", "tap reportButton", "rotate", "tap button_police", "type complaint Blocked pavement",
            "select locality 2", "select street 3", "type phone 21234567", "tap photoButton", "pick " + Png, "rotate");
        Assert.Contains("complaint EditText \"Blocked pavement\"", screen);
        Assert.Contains("locality Spinner \"Sliema\"", screen);
        Assert.Contains("street Spinner \"The Strand\"", screen);
        Assert.Contains("phone EditText \"21234567\"", screen);
        Assert.Contains("photo ImageView 960x720", screen);

        // The police button goes out as the Enforcement category, the earlier GPS fix is used and
        // the PNG is sent as a JPEG.
        Do("tap sendButton");
        var ticket = Server.Data.Tickets.Last(t => t.Complaint == "Blocked pavement");
        Assert.Equal(("Enforcement", 35.9, 14.5, "image/jpeg"), (ticket.Category, ticket.GpsLocation.Latitude, ticket.GpsLocation.Longitude, ticket.Images.Single().ImageMime));
    }
}
