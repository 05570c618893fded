/*
 * Category-picker screen in a chain of activities. It receives a location, service credentials and
 * a list of region ids from its caller, then opens LocationActivity for whichever of eight
 * category buttons is tapped. Credentials and regions travel between activities as JSON strings,
 * and the same values are saved to and restored from the instance-state bundle so they survive
 * recreation. Back reports a cancelled result, while an Ok result from LocationActivity makes this
 * screen return Ok with the ticket number. Labels switch to Maltese when the shared preference is
 * set.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Widget;
using Newtonsoft.Json;

namespace GarbyAndTidy;

[Activity(Label = "@string/app_name", 
    Icon = "@mipmap/logo", 
    Name = "com.garlelin.garbyandtidy.UpkeepActivity",
    WindowSoftInputMode = SoftInput.AdjustPan)]
public class UpkeepActivity : AndroidX.AppCompat.App.AppCompatActivity
{
    double _latitude;
    double _longitude;
    ServiceAuthModel _authDetails;
    List<int> _regions;

    public void OnBack(object sender, EventArgs e)
    {
        Intent reply = new Intent();
        SetResult(Result.Canceled, reply);
        Finish();
    }

    /// <summary>
    /// Maps each category button's view id to its category string resource. It is static, so it is
    /// built once per process on the first click and then reused.
    /// </summary>
    static Dictionary<int, int> _catMap = null;
    static void InitCats()
    {
        if (_catMap is null)
        {
            _catMap = new Dictionary<int, int>();
            _catMap[Resource.Id.button_maintenance] = Resource.String.category_maintenance;
            _catMap[Resource.Id.button_parks] = Resource.String.category_parksAndGardens;
            _catMap[Resource.Id.button_unauthorized] = Resource.String.category_unauthorized;
            _catMap[Resource.Id.button_asb] = Resource.String.category_ASB;
            _catMap[Resource.Id.button_entities] = Resource.String.category_entities;
            _catMap[Resource.Id.button_police] = Resource.String.category_police;
            _catMap[Resource.Id.button_church] = Resource.String.category_church;
            _catMap[Resource.Id.button_general] = Resource.String.category_generic;
        }
    }

    public void OnClick(object sender, EventArgs e)
    {
        InitCats();

        var b = (View)sender;

        var intent = new Intent(this, typeof(LocationActivity));
        intent.PutExtra("location_latitude", _latitude);
        intent.PutExtra("location_longitude", _longitude);
        // The category text always comes from the non-Maltese resources, whatever the language
        // setting. A sender whose id is not in the map would throw KeyNotFoundException, so any
        // new button needs a map entry.
        intent.PutExtra("location_category", GetString(_catMap[b.Id]));
        intent.PutExtra("location_authDetails", JsonConvert.SerializeObject(_authDetails));
        intent.PutExtra("location_regions", JsonConvert.SerializeObject(_regions));

        // Request code 6 is the one OnActivityResult checks for.
        StartActivityForResult(intent, 6);
    }

    protected override void OnActivityResult(int requestCode, Android.App.Result resultCode, Intent data)
    {
        // A cancelled or any other result leaves this screen open, so another category can be
        // chosen.
        if (resultCode == Result.Ok)
        {
            if (requestCode == 6)
            {
                Intent reply = new Intent();
                reply.PutExtra("queue_ticketNumber", data.GetStringExtra("queue_ticketNumber"));
                SetResult(Result.Ok, reply);
                Finish();
            }
        }
    }

    protected override void OnCreate(Bundle savedInstanceState)
    {
        base.OnCreate(savedInstanceState);
        SetContentView(Resource.Layout.upkeep);

        // Intent extras are read only on a fresh start; on recreation, the fields are filled by
        // OnRestoreInstanceState, which runs later and uses the same keys.
        if (savedInstanceState is null)
        {
            _latitude = Intent.GetDoubleExtra("upkeep_latitude", 0);
            _longitude = Intent.GetDoubleExtra("upkeep_longitude", 0);
            // A missing extra becomes the JSON literal "null", which deserializes to a null field
            // instead of throwing.
            _authDetails = JsonConvert.DeserializeObject<ServiceAuthModel>(Intent.GetStringExtra("upkeep_authDetails") ?? "null");
            _regions = JsonConvert.DeserializeObject<List<int>>(Intent.GetStringExtra("upkeep_regions") ?? "null");
        }

        FindViewById<ImageButton>(Resource.Id.backButton).Click += OnBack;

        FindViewById<View>(Resource.Id.button_maintenance).Click += OnClick;
        FindViewById<View>(Resource.Id.button_parks).Click += OnClick;
        FindViewById<View>(Resource.Id.button_unauthorized).Click += OnClick;
        FindViewById<View>(Resource.Id.button_asb).Click += OnClick;
        FindViewById<View>(Resource.Id.button_entities).Click += OnClick;
        FindViewById<View>(Resource.Id.button_police).Click += OnClick;
        FindViewById<View>(Resource.Id.button_church).Click += OnClick;
        FindViewById<View>(Resource.Id.button_general).Click += OnClick;

        var prefs = GetSharedPreferences("garbyprefs", FileCreationMode.Private);
        if (prefs.GetBoolean("use_maltese", false) == true)
        {
            FindViewById<TextView>(Resource.Id.topBarTitle).SetText(Resource.String.upkeepAgenda_mt);
            FindViewById<TextView>(Resource.Id.textView_maintenance).SetText(Resource.String.category_maintenance_mt);
            FindViewById<TextView>(Resource.Id.textView_parks).SetText(Resource.String.category_parksAndGardens_mt);
            FindViewById<TextView>(Resource.Id.textView_unauthorized).SetText(Resource.String.category_unauthorized_mt);
            FindViewById<TextView>(Resource.Id.textView_asb).SetText(Resource.String.category_ASB_mt);
            FindViewById<TextView>(Resource.Id.textView_entities).SetText(Resource.String.category_entities_mt);
            FindViewById<TextView>(Resource.Id.textView_police).SetText(Resource.String.category_police_mt);
            FindViewById<TextView>(Resource.Id.textView_church).SetText(Resource.String.category_church_mt);
            FindViewById<TextView>(Resource.Id.textView_general).SetText(Resource.String.category_generic_mt);
        }
    }

    protected override void OnResume()
    {
        base.OnResume();
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
    }

    protected override void OnRestoreInstanceState(Bundle savedInstanceState)
    {
        base.OnRestoreInstanceState(savedInstanceState);

        // These keys mirror OnSaveInstanceState; changing one side without the other silently
        // loses the value.
        _latitude = savedInstanceState.GetDouble("upkeep_latitude", 0);
        _longitude = savedInstanceState.GetDouble("upkeep_longitude", 0);
        _authDetails = JsonConvert.DeserializeObject<ServiceAuthModel>(savedInstanceState.GetString("upkeep_authDetails", "null"));
        _regions = JsonConvert.DeserializeObject<List<int>>(savedInstanceState.GetString("upkeep_regions", "null"));
    }

    protected override void OnSaveInstanceState(Bundle outState)
    {
        base.OnSaveInstanceState(outState);

        outState.PutDouble("upkeep_latitude", _latitude);
        outState.PutDouble("upkeep_longitude", _longitude);
        // Fields are stored as JSON text, the same form used for the intent extras; a null field
        // is written as "null" and reads back as null.
        outState.PutString("upkeep_authDetails", JsonConvert.SerializeObject(_authDetails));
        outState.PutString("upkeep_regions", JsonConvert.SerializeObject(_regions));
    }
}
