/*
 * Shows a splash screen, opened from the launcher or from links with two custom URL schemes, then
 * hands over to MainActivity. On creation it migrates stored data, creates a high-importance
 * notification channel on Android 8.0 and later, and, unless the token is already marked as sent,
 * sends the Firebase messaging token with the stored credentials. On resume it waits briefly and
 * opens the main screen. Both lifecycle methods are async void, so OnResume's delay runs alongside
 * OnCreate's awaited work rather than after it.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Gms.Extensions;
using Firebase.Messaging;
using Java.Lang;
using System.Net.Http;
using System.Threading.Tasks;
using AndroidX.AppCompat.App;

namespace GarbyAndTidy
{
    [Activity(Theme = "@style/SplashTheme", Label = "@string/app_name", Name = "com.garlelin.garbyandtidy.SplashActivity", MainLauncher = true, ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait, Icon = "@mipmap/logo")]
    [IntentFilter(new[] { Intent.ActionView },
              Categories = new[] { Intent.CategoryDefault, Intent.CategoryBrowsable },
              DataScheme = "govmtgarbyandtidy",
     Icon = "@mipmap/logo")]
    [IntentFilter(new[] { Intent.ActionView },
          Categories = new[] { Intent.CategoryDefault, Intent.CategoryBrowsable },
          DataScheme = "m",
 Icon = "@mipmap/logo")]
    public class SplashActivity : Activity
    {
        protected override async void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // Awaited before the layout is set and before any other StorageUtil call below.
            await StorageUtil.EnsureMigrated();

            SetContentView(Resource.Layout.splashlayout);

            NotificationManager notificationManager = NotificationManager.FromContext(this);

            // Create the NotificationChannel, but only on API 26+ because
            // the NotificationChannel class is new and not in the support library
            if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.O)
            {
                // Create the NotificationChannel
                NotificationChannel channel = new NotificationChannel("notify_001", "Notifications", NotificationImportance.High);
                notificationManager.CreateNotificationChannel(channel);
            }

            // Skipped once the stored flag says the token was already sent.
            if (!await StorageUtil.GetTokenSentAsync())
            {
                // Get the FCM token
                Android.Gms.Tasks.Task task = FirebaseMessaging.Instance.GetToken();
                Java.Lang.String javaToken = await task.AsAsync<Java.Lang.String>();
                string token = javaToken.ToString();

                // An empty token skips the upload and leaves the stored flag untouched.
                if (!string.IsNullOrEmpty(token))
                {
                    ServiceAuthModel credentials = await StorageUtil.GetCredentialsAsync();
                    bool isTokenSent = await AjaxUtil.UpdateMessagingToken(new HttpClient(new HttpClientHandler() { UseCookies = true, }), credentials, token);
                    // The upload result is stored even when it is false.
                    await StorageUtil.StoreTokenSentAsync(isTokenSent);
                }
            }
        }

        protected override async void OnResume()
        {
            base.OnResume();
            // Keeps the splash visible for 2750 ms (2.75 seconds).
            await Task.Delay(2750);
            this.StartActivity(new Intent(this, typeof(MainActivity)));
            // Finishing removes the splash from the back stack, so Back from MainActivity does not
            // return here.
            Finish();
        }
    }
}
