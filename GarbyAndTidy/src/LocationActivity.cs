/*
 * Collects the second step of a report and posts it as a ticket. It reads its starting values from
 * the launching intent, fills two linked spinners from a bundled JSON resource, and keeps at most
 * one Base64 photo. On send, it validates the chosen place and, when needed, replaces the device
 * position with a geocoded address. It then logs in and posts the ticket on one HttpClient. The
 * fields hold all report state, and they travel through the instance-state bundle as JSON so that
 * the screen survives recreation. Every label is picked afresh from the language flag in the
 * shared preferences.
 */
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Media;
using Android.OS;
using Android.Views;
using Android.Widget;
using Newtonsoft.Json;
using AlertDialog = AndroidX.AppCompat.App.AlertDialog;

namespace GarbyAndTidy;

/// <summary>
/// Second step of a report: the complaint, its locality and street, optional personal details and a
/// photo. It posts the ticket and hands its number back to UpkeepActivity.
/// </summary>
[Activity(Label = "@string/app_name",
    Icon = "@mipmap/logo",
    Name = "com.garlelin.garbyandtidy.LocationActivity",
    WindowSoftInputMode = SoftInput.AdjustPan)]
public class LocationActivity : AndroidX.AppCompat.App.AppCompatActivity
{
    double _latitude;
    double _longitude;
    string? _category;
    ServiceAuthModel? _authDetails;
    List<int>? _regions;
    ImageModel? _photo;
    string? _errors;
    /// <summary>
    /// Indexed by the locality spinner's positions, because that spinner's adapter is built from
    /// this very list.
    /// </summary>
    List<LocalCouncil> _localities = new();
    List<Street> _allStreets = new();
    /// <summary>
    /// Indexed by the street spinner's positions; ListStreets rebuilds it and that adapter together
    /// on every locality change.
    /// </summary>
    List<Street> _streets = new();

    /// <summary>
    /// Read from the preferences on each access rather than cached, so every label choice sees the
    /// current flag.
    /// </summary>
    bool UseMaltese => GetSharedPreferences("garbyprefs", FileCreationMode.Private).GetBoolean("use_maltese", false);

    public void OnBack(object? sender, EventArgs e)
    {
        // A Canceled result with an empty intent tells the caller that no ticket number is coming
        // back.
        SetResult(Result.Canceled, new Intent());
        Finish();
    }

    void DismissErrors(object? o, DialogClickEventArgs e)
    {
        // Clearing the message here keeps OnSaveInstanceState from storing it, so a dismissed
        // dialog is not shown again after recreation.
        _errors = null;
    }

    protected override void OnCreate(Bundle savedInstanceState)
    {
        base.OnCreate(savedInstanceState);
        SetContentView(Resource.Layout.location);

        // Only a fresh start reads the intent; after recreation OnRestoreInstanceState, which runs
        // after OnCreate, refills these fields from the bundle.
        if (savedInstanceState is null)
        {
            _latitude = Intent.GetDoubleExtra("location_latitude", 0);
            _longitude = Intent.GetDoubleExtra("location_longitude", 0);
            _category = Intent.GetStringExtra("location_category");
            // The "null" fallback makes a missing extra deserialize to null instead of handing
            // JsonConvert a null string.
            _authDetails = JsonConvert.DeserializeObject<ServiceAuthModel>(Intent.GetStringExtra("location_authDetails") ?? "null");
            _regions = JsonConvert.DeserializeObject<List<int>>(Intent.GetStringExtra("location_regions") ?? "null");
        }

        var um = UseMaltese;
        // The localities and their streets ship with the app; -3 marks the entry that chooses none.
        var data = JsonConvert.DeserializeAnonymousType(
            new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("GarbyAndTidy.localities.json")!).ReadToEnd(),
            new { Localities = new List<LocalCouncil>(), Streets = new List<Street>() })!;
        // Prepend puts the placeholder at position 0, which is where the spinner starts; its id -3
        // is what GetLocationNotChosenMessage receives until a real locality is picked.
        _localities = data.Localities.Prepend(new LocalCouncil(-3, GetString(um ? Resource.String.choose_locality_mt : Resource.String.choose_locality))).ToList();
        _allStreets = data.Streets;
        var localitySpinner = FindViewById<Spinner>(Resource.Id.locality);
        localitySpinner.Adapter = new ArrayAdapter<LocalCouncil>(this, Android.Resource.Layout.SimpleSpinnerItem, _localities);
        localitySpinner.ItemSelected += OnLocality;
        // With the placeholder id, the street list starts as its own placeholder plus only the
        // streets whose LocalityId is -3.
        ListStreets(-3);

        FindViewById<ImageButton>(Resource.Id.backButton).Click += OnBack;
        FindViewById<Button>(Resource.Id.photoButton).Click += OnPhoto;
        FindViewById<Button>(Resource.Id.sendButton).Click += OnSend;

        if (um)
        {
            FindViewById<TextView>(Resource.Id.topBarTitle).SetText(Resource.String.locationAgenda_mt);
            FindViewById<EditText>(Resource.Id.complaint).SetHint(Resource.String.complaint_hint_mt);
            FindViewById<EditText>(Resource.Id.idCard).SetHint(Resource.String.idcard_hint_mt);
            FindViewById<EditText>(Resource.Id.email).SetHint(Resource.String.email_hint_mt);
            FindViewById<EditText>(Resource.Id.phone).SetHint(Resource.String.phone_hint_mt);
            FindViewById<Button>(Resource.Id.photoButton).SetText(Resource.String.btn_image_choose_mt);
            FindViewById<Button>(Resource.Id.sendButton).SetText(Resource.String.send_btn_submit_mt);
        }
    }

    void ListStreets(int localityId)
    {
        _streets = _allStreets.Where(s => s.LocalityId == localityId)
            .Prepend(new Street(-3, GetString(UseMaltese ? Resource.String.choose_street_mt : Resource.String.choose_street))).ToList();
        // A new adapter each time also sends the street spinner back to its placeholder, so a
        // street from the previous locality cannot stay selected.
        FindViewById<Spinner>(Resource.Id.street).Adapter = new ArrayAdapter<Street>(this, Android.Resource.Layout.SimpleSpinnerItem, _streets);
    }

    void OnLocality(object? sender, AdapterView.ItemSelectedEventArgs e) => ListStreets(_localities[e.Position].Id);

    void ShowPhoto()
    {
        var iv = FindViewById<ImageView>(Resource.Id.photo);
        // The photo lives only as a Base64 string, so it is decoded back to bytes here; with no
        // photo both bytes and bitmap stay null.
        var bits = _photo is null ? null : Convert.FromBase64String(_photo.ImageBody!);
        iv.SetImageBitmap(bits is null ? null : BitmapFactory.DecodeByteArray(bits, 0, bits.Length));
        // The image view collapses entirely when there is no photo, rather than leaving an empty
        // box.
        iv.Visibility = bits is null ? ViewStates.Gone : ViewStates.Visible;
        var um = UseMaltese;
        FindViewById<Button>(Resource.Id.photoButton).SetText(_photo is null
            ? (um ? Resource.String.btn_image_choose_mt : Resource.String.btn_image_choose)
            : (um ? Resource.String.btn_image_remove_mt : Resource.String.btn_image_remove));
    }

    // As on the case screen, the button picks a photo when there is none and removes it otherwise.
    void OnPhoto(object? sender, EventArgs e)
    {
        if (_photo is null)
        {
            var imgIntent = new Intent(Intent.ActionGetContent);
            imgIntent.SetType("image/*");
            // Request code 2 is the one OnActivityResult matches.
            StartActivityForResult(Intent.CreateChooser(imgIntent, "Pick Image"), 2);
        }
        else
        {
            _photo = null;
            ShowPhoto();
        }
    }

    protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
    {
        base.OnActivityResult(requestCode, resultCode, data);
        // A cancelled chooser fails this test and leaves any current photo as it was.
        if (requestCode == 2 && resultCode == Result.Ok)
        {
            // Prepared as a comment's photo is: sampled, turned upright and scaled to 720.
            var input = ContentResolver.OpenInputStream(data.Data);
            // The picked content is opened three times because each pass consumes its stream:
            // first for the sample size, then for the EXIF orientation, then for the actual
            // decode.
            var sampleSize = CaseActivity.GetImageSampleSize(input, 720);
            input.Dispose();
            var exifr = ContentResolver.OpenInputStream(data.Data);
            // An image without an orientation tag counts as Normal, meaning no rotation.
            var orient = new ExifInterface(exifr).GetAttributeInt(ExifInterface.TagOrientation, (int)Orientation.Normal);
            exifr.Dispose();
            var outData = CaseActivity.ProcessImageStream(ContentResolver.OpenInputStream(data.Data), 720, sampleSize, orient);
            // The stored Base64 string is what ShowPhoto decodes and what OnSaveInstanceState
            // serializes.
            _photo = new ImageModel { ImageBody = Convert.ToBase64String(outData), ImageMime = "image/jpeg" };
            ShowPhoto();
        }
    }

    /// <summary>
    /// Blank input becomes null and anything else is trimmed, so " 12345M " is sent as "12345M" and
    /// "   " is not sent at all.
    /// </summary>
    static string? Optional(string text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    void ShowErrors()
    {
        // The dialog cannot be cancelled, so only its OK button closes it, and that button runs
        // DismissErrors.
        new AlertDialog.Builder(this)
            .SetMessage(_errors)
            .SetTitle(GetString(UseMaltese ? Resource.String.validation_error_title_mt : Resource.String.validation_error_title))
            .SetPositiveButton("OK", DismissErrors)
            .SetCancelable(false)
            .Show();
    }

    async void OnSend(object? sender, EventArgs e)
    {
        var um = UseMaltese;
        var locality = _localities[FindViewById<Spinner>(Resource.Id.locality).SelectedItemPosition];
        var street = _streets[FindViewById<Spinner>(Resource.Id.street).SelectedItemPosition];
        // The placeholders are rejected here, before any network work starts.
        _errors = ValidationUtil.GetLocationNotChosenMessage(locality.Id, street.Id, um, this);
        if (_errors != null)
        {
            ShowErrors();
            return;
        }

        var send = FindViewById<Button>(Resource.Id.sendButton);
        // The button stays disabled through all the awaits below, so a second tap cannot start
        // another send while one is in flight.
        send.Enabled = false;
        send.SetText(um ? Resource.String.send_btn_sending_mt : Resource.String.send_btn_sending);
        // A single client with cookies enabled serves the geocoding call, the login and the post,
        // so whatever the login sets is sent again with the ticket.
        var hc = new HttpClient(new HttpClientHandler { UseCookies = true });
        // The device's location is used when it lies within the Maltese Islands; otherwise the
        // chosen street is geocoded.
        var gps = new GpsLocationModel { Latitude = _latitude, Longitude = _longitude };
        // Validating all properties checks every attribute on the model, not only the required
        // ones; when any check fails, a query of the form "Street, Locality" is geocoded instead.
        if (!Validator.TryValidateObject(gps, new ValidationContext(gps), null, true))
            gps = await AjaxUtil.EncodeAddressAsync(hc, street.Name + ", " + locality.Name);
        var model = new TicketModel
        {
            Message = FindViewById<EditText>(Resource.Id.complaint).Text,
            Category = _category,
            Images = _photo is null ? null : new[] { _photo },
            PersonalDetails = new PersonalDetailsModel
            {
                IdNumber = Optional(FindViewById<EditText>(Resource.Id.idCard).Text),
                Email = Optional(FindViewById<EditText>(Resource.Id.email).Text),
                Phone = Optional(FindViewById<EditText>(Resource.Id.phone).Text)
            },
            ManualLocation = new ManualLocationModel { Locality = locality.Name, Street = street.Name },
            GpsLocation = gps
        };
        // The personal details, manual location and GPS position are validated together; the login
        // and post run only when all three pass.
        _errors = ValidationUtil.GetErrorMessage(new object?[] { model.PersonalDetails, model.ManualLocation, model.GpsLocation }!, um, this);
        string? ticketNumber = null;
        if (_errors == null)
        {
            await AjaxUtil.EnsureLoginAsync(hc, _authDetails!);
            ticketNumber = await AjaxUtil.PostTicketAsync(hc, model);
        }
        // The button is re-enabled and relabelled in every outcome, before any dialog is shown.
        send = FindViewById<Button>(Resource.Id.sendButton);
        send.Enabled = true;
        send.SetText(um ? Resource.String.send_btn_submit_mt : Resource.String.send_btn_submit);

        // There are three outcomes: a validation message, a failed post that yields no number, or
        // a ticket number that closes this screen.
        if (_errors != null)
            ShowErrors();
        else if (ticketNumber == null)
            new AlertDialog.Builder(this)
                .SetMessage(GetString(AjaxUtil.IsConnectionError
                    ? (um ? Resource.String.connection_error_msg_mt : Resource.String.connection_error_msg)
                    : (um ? Resource.String.submit_error_msg_mt : Resource.String.submit_error_msg)))
                .SetTitle(GetString(AjaxUtil.IsConnectionError
                    ? (um ? Resource.String.error_title_mt : Resource.String.error_title)
                    : (um ? Resource.String.submit_error_title_mt : Resource.String.submit_error_title)))
                .SetPositiveButton("OK", (s, a) => { })
                .SetCancelable(false)
                .Show();
        else
        {
            var reply = new Intent();
            // The caller receives the number under this key along with an Ok result.
            reply.PutExtra("queue_ticketNumber", ticketNumber);
            SetResult(Result.Ok, reply);
            Finish();
        }
    }

    protected override void OnRestoreInstanceState(Bundle savedInstanceState)
    {
        // The extras come back before the base restores the spinners and fields.
        _latitude = savedInstanceState.GetDouble("location_latitude", 0);
        _longitude = savedInstanceState.GetDouble("location_longitude", 0);
        _category = savedInstanceState.GetString("location_category", null);
        _authDetails = JsonConvert.DeserializeObject<ServiceAuthModel>(savedInstanceState.GetString("location_authDetails", "null"));
        _regions = JsonConvert.DeserializeObject<List<int>>(savedInstanceState.GetString("location_regions", "null"));
        // A missing photo key falls back to "null", which deserializes to no photo.
        _photo = JsonConvert.DeserializeObject<ImageModel>(savedInstanceState.GetString("location_photo", "null"));
        // The fields are filled before the base call runs, so any code triggered by restoring the
        // views already sees them.
        base.OnRestoreInstanceState(savedInstanceState);
        ShowPhoto();
        _errors = savedInstanceState.GetString("location_errors", null);
        // A message that was pending when the activity was destroyed is shown again in a fresh
        // dialog.
        if (_errors != null)
            ShowErrors();
    }

    protected override void OnSaveInstanceState(Bundle outState)
    {
        base.OnSaveInstanceState(outState);
        outState.PutDouble("location_latitude", _latitude);
        outState.PutDouble("location_longitude", _longitude);
        outState.PutString("location_category", _category);
        outState.PutString("location_authDetails", JsonConvert.SerializeObject(_authDetails));
        outState.PutString("location_regions", JsonConvert.SerializeObject(_regions));
        outState.PutString("location_photo", JsonConvert.SerializeObject(_photo));
        // _errors is non-null only while the dialog is open, so only an undismissed message is
        // saved.
        outState.PutString("location_errors", _errors);
    }
}
