/*
 * Shows an about screen. On creation it reads the "use_maltese" preference, loads the matching
 * HTML page embedded in the assembly, base64-encodes it and displays it in a WebView with a
 * transparent background. The back button closes the activity.
 */
using System.Reflection;
using System.IO;
using System.Text;

using Android.App;
using Android.Content;
using Android.Widget;
using Android.Views;
using Android.OS;
using Android.Graphics;
using Android.Webkit;

using AndroidX.AppCompat.App;

using Firebase;

namespace GarbyAndTidy
{
    [Activity(Label = "@string/app_name", Name = "com.garlelin.garbyandtidy.AboutActivity", WindowSoftInputMode = SoftInput.AdjustPan, Icon = "@mipmap/logo")]
    public class AboutActivity : AppCompatActivity
    {
        public AboutActivity()
        {
        }

        /// <summary>
        /// Wired to the back button's Click event; Finish closes this activity.
        /// </summary>
        public void OnBack(object sender, System.EventArgs e)
        {
            Finish();
        }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // Insert the layout
            SetContentView(Resource.Layout.layout_about);

            var backbutton = FindViewById<ImageButton>(Resource.Id.about_back_button);
            backbutton.Click += OnBack;

            // Read preferences
            var preferences = GetSharedPreferences("garbyprefs", FileCreationMode.Private);

            var wv = FindViewById<WebView>(Resource.Id.about_web);
            string s = string.Empty;
            // A missing preference defaults to false, so the English page and the layout's default
            // title are used.
            if (preferences.GetBoolean("use_maltese", false) == true)
            {
                FindViewById<TextView>(Resource.Id.about_title).SetText(Resource.String.about_title_mt);
                // The resource name is built from the namespace, giving
                // "GarbyAndTidy.about_mt.html", so the page must be embedded under exactly that
                // name.
                using (var reader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream($"{nameof(GarbyAndTidy)}.about_mt.html")))
                    s = reader.ReadToEnd();
            }
            else
                using (var reader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream($"{nameof(GarbyAndTidy)}.about.html")))
                    s = reader.ReadToEnd();

            // Base64 lets characters such as '#' or '%' in the UTF-8 text reach LoadData
            // unaltered; it matches the "base64" encoding argument below.
            s = System.Convert.ToBase64String(Encoding.UTF8.GetBytes(s));

            wv.LoadData(s, "text/html; charset=utf-8", "base64");
            // Transparent, so the layout's background shows behind the page.
            wv.SetBackgroundColor(Color.Transparent);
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
}
