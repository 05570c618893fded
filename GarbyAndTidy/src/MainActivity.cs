/*
 * Runs the app's home screen. Each resume loads the stored credentials, fetches the user's tickets
 * and lists them with a localized status and a marker for changed cases. Tapping a row opens
 * CaseActivity with that case and the credentials as JSON. Reporting starts UpkeepActivity with
 * the last GPS fix and waits for a ticket number. When the number arrives, it is announced, cached
 * and followed by a reload of the list. The language button flips a stored flag and recreates the
 * screen.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Locations;
using Android.OS;
using Android.Widget;
using AndroidX.AppCompat.App;
using AndroidX.Core.App;
using AndroidX.Core.Content;
using Newtonsoft.Json;
using AlertDialog = AndroidX.AppCompat.App.AlertDialog;

namespace GarbyAndTidy;

/// <summary>
/// The main screen: my cases, and the way to report a problem, the about and terms pages, the
/// contact link and the language switch.
/// </summary>
[Activity(Label = "@string/app_name",
    Icon = "@mipmap/logo",
    Name = "com.garlelin.garbyandtidy.MainActivity")]
public class MainActivity : AppCompatActivity
{
    /// <summary>
    /// Starts empty so the list has something to show before the first fetch; afterwards its order
    /// matches the rows on screen.
    /// </summary>
    IList<UserTicketModel> _cases = Array.Empty<UserTicketModel>();
    ServiceAuthModel? _authDetails;

    bool UseMaltese => GetSharedPreferences("garbyprefs", FileCreationMode.Private).GetBoolean("use_maltese", false);

    /// <summary>
    /// Every call gets a new client, so cookies are not carried from one request to the next.
    /// </summary>
    static HttpClient NewClient() => new HttpClient(new HttpClientHandler { UseCookies = true });

    protected override void OnCreate(Bundle savedInstanceState)
    {
        base.OnCreate(savedInstanceState);
        SetContentView(Resource.Layout.main);

        FindViewById<ListView>(Resource.Id.cases).ItemClick += OnCase;
        FindViewById<Button>(Resource.Id.reportButton).Click += OnReport;
        FindViewById<Button>(Resource.Id.aboutButton).Click += (s, e) => StartActivity(new Intent(this, typeof(AboutActivity)));
        FindViewById<Button>(Resource.Id.torButton).Click += (s, e) => StartActivity(new Intent(this, typeof(TorActivity)));
        FindViewById<Button>(Resource.Id.contactButton).Click += OnContact;
        FindViewById<Button>(Resource.Id.languageButton).Click += OnLanguage;

        if (UseMaltese)
        {
            FindViewById<TextView>(Resource.Id.mainTitle).SetText(Resource.String.main_title_mt);
            FindViewById<Button>(Resource.Id.reportButton).SetText(Resource.String.btn_report_mt);
            FindViewById<Button>(Resource.Id.aboutButton).SetText(Resource.String.btn_about_mt);
            FindViewById<Button>(Resource.Id.torButton).SetText(Resource.String.btn_tor_mt);
            FindViewById<Button>(Resource.Id.contactButton).SetText(Resource.String.btn_contact_mt);
            FindViewById<Button>(Resource.Id.languageButton).SetText(Resource.String.btn_language_mt);
        }

        // The report screen starts from the last known GPS location, which needs this permission.
        if (ContextCompat.CheckSelfPermission(this, Android.Manifest.Permission.AccessFineLocation) != Permission.Granted)
            ActivityCompat.RequestPermissions(this, new[] { Android.Manifest.Permission.AccessFineLocation }, 1);
    }

    // The list is read on every resume, so a return from another screen shows its changes.
    protected override async void OnResume()
    {
        base.OnResume();
        await ListCasesAsync();
    }

    async Task ListCasesAsync()
    {
        var um = UseMaltese;
        // A ticket whose status is S is shown through the string resource named S_en or S_mt.
        var suffix = um ? "_mt" : "_en";
        _authDetails = await StorageUtil.GetCredentialsAsync();
        _cases = await AjaxUtil.GetMyTicketsAsync(NewClient(), _authDetails);
        var rows = new List<string>();
        foreach (var c in _cases)
        {
            var row = $"{c.TicketId} · {GetString(Resources.GetIdentifier(c.Status + suffix, "string", PackageName))} · {c.Complaint}";
            // An "updated" marker is appended only when storage reports the ticket as dirty.
            if (await StorageUtil.IsTicketDirtyAsync(c.TicketId!))
                row += " · " + GetString(um ? Resource.String.case_updated_mt : Resource.String.case_updated);
            rows.Add(row);
        }
        FindViewById<ListView>(Resource.Id.cases).Adapter = new ArrayAdapter<string>(this, Android.Resource.Layout.SimpleListItem1, rows);
    }

    void OnCase(object? sender, AdapterView.ItemClickEventArgs e)
    {
        var intent = new Intent(this, typeof(CaseActivity));
        // The tapped position indexes _cases directly, since the rows were built from it in the
        // same order.
        intent.PutExtra("case_case", JsonConvert.SerializeObject(_cases[e.Position]));
        intent.PutExtra("case_authDetails", JsonConvert.SerializeObject(_authDetails));
        StartActivity(intent);
    }

    void OnReport(object? sender, EventArgs e)
    {
        // Both coordinates stay 0 when the permission is missing or the GPS provider has no last
        // fix.
        double latitude = 0, longitude = 0;
        if (ContextCompat.CheckSelfPermission(this, Android.Manifest.Permission.AccessFineLocation) == Permission.Granted
            && ((LocationManager)GetSystemService(LocationService)).GetLastKnownLocation(LocationManager.GpsProvider) is { } location)
        {
            latitude = location.Latitude;
            longitude = location.Longitude;
        }
        var intent = new Intent(this, typeof(UpkeepActivity));
        intent.PutExtra("upkeep_latitude", latitude);
        intent.PutExtra("upkeep_longitude", longitude);
        intent.PutExtra("upkeep_authDetails", JsonConvert.SerializeObject(_authDetails));
        intent.PutExtra("upkeep_regions", (string?)null);
        // Request code 5 is the one OnActivityResult matches.
        StartActivityForResult(intent, 5);
    }

    protected override async void OnActivityResult(int requestCode, Result resultCode, Intent data)
    {
        base.OnActivityResult(requestCode, resultCode, data);
        if (requestCode == 5 && resultCode == Result.Ok)
        {
            var um = UseMaltese;
            // This is the ticket number that the report flow returns under this key.
            var ticketNumber = data.GetStringExtra("queue_ticketNumber");
            new AlertDialog.Builder(this)
                .SetTitle(GetString(um ? Resource.String.ticket_sent_title_mt : Resource.String.ticket_sent_title))
                .SetMessage(GetString(um ? Resource.String.ticket_sent_msg_mt : Resource.String.ticket_sent_msg) + " " + ticketNumber)
                .SetPositiveButton("OK", (s, a) => { })
                .Show();
            // The dialog is shown first, then the new ticket is cached using freshly read
            // credentials, and then the list is reloaded so the ticket appears in it.
            await AjaxUtil.CacheMyTicketAsync(NewClient(), await StorageUtil.GetCredentialsAsync(), ticketNumber);
            await ListCasesAsync();
        }
    }

    async void OnContact(object? sender, EventArgs e)
    {
        var link = await AjaxUtil.GetContactLinkAsync(NewClient());
        // A null link is reported with the connection-error wording.
        if (link is null)
        {
            var um = UseMaltese;
            new AlertDialog.Builder(this)
                .SetMessage(GetString(um ? Resource.String.connection_error_msg_mt : Resource.String.connection_error_msg))
                .SetTitle(GetString(um ? Resource.String.error_title_mt : Resource.String.error_title))
                .SetPositiveButton("OK", (s, a) => { })
                .Show();
            return;
        }
        StartActivity(new Intent(Intent.ActionView, Android.Net.Uri.Parse(link)));
    }

    void OnLanguage(object? sender, EventArgs e)
    {
        // Commit writes the flag synchronously, so the recreated activity already reads the new
        // language.
        GetSharedPreferences("garbyprefs", FileCreationMode.Private).Edit().PutBoolean("use_maltese", !UseMaltese).Commit();
        Recreate();
    }
}
