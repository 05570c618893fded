/*
 * Screen that shows a bundled HTML page in a WebView. It picks the Maltese page and title when the
 * "use_maltese" preference in "garbyprefs" is set, and the default page otherwise; the back button
 * simply finishes the activity.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using AndroidX.AppCompat.App;
using Android.OS;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using System.Reflection;
using System.Text;

namespace GarbyAndTidy;

[Activity(Label = "@string/app_name", 
    Icon = "@mipmap/logo", 
    Name = "com.garlelin.garbyandtidy.TorActivity",
    WindowSoftInputMode = SoftInput.AdjustPan)]
public class TorActivity : AppCompatActivity
{
    public void OnBack(object sender, EventArgs e)
    {
        Finish();
    }

    protected override void OnCreate(Bundle savedInstanceState)
    {
        base.OnCreate(savedInstanceState);
        SetContentView(Resource.Layout.tor);

        FindViewById<ImageButton>(Resource.Id.backButton).Click += OnBack;

        var prefs = GetSharedPreferences("garbyprefs", FileCreationMode.Private);
        var tw = FindViewById<WebView>(Resource.Id.torWeb);

        string content = string.Empty;
        if (prefs.GetBoolean("use_maltese", false) == true)
        {
            // Only the Maltese case changes the title; otherwise the layout's own title text
            // stays.
            FindViewById<TextView>(Resource.Id.topBarTitle).SetText(Resource.String.torAgenda_mt);

            var assembly = Assembly.GetExecutingAssembly();
            // GetManifestResourceStream returns null when the embedded resource name does not
            // match, so this name must track the project's resource naming.
            using var sr = new StreamReader(assembly.GetManifestResourceStream("GarbyAndTidy.tor_mt.html"));
            content = sr.ReadToEnd();
        }
        else
        {
            var assembly = Assembly.GetExecutingAssembly();
            using var sr = new StreamReader(assembly.GetManifestResourceStream("GarbyAndTidy.tor.html"));
            content = sr.ReadToEnd();
        }
        // Base64 encoding lets the page contain characters such as '#' and '%' that LoadData would
        // otherwise treat specially in raw data.
        content = Convert.ToBase64String(Encoding.UTF8.GetBytes(content));
        tw.LoadData(content, "text/html; charset=utf-8", "base64");
        // A transparent background lets the layout behind the WebView show through.
        tw.SetBackgroundColor(Color.Transparent);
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
    }

    protected override void OnSaveInstanceState(Bundle outState)
    {
        base.OnSaveInstanceState(outState);
    }
}
