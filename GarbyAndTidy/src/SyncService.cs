/*
 * Firebase messaging service that reports new messaging tokens to the server and turns incoming
 * data messages into queued sync jobs. A message whose "action" extra is "sync-all" schedules
 * SyncAllWorker, while "sync-one" schedules SyncOneWorker for the message's "id" extra. Both jobs
 * wait for a connected network and back off exponentially on retry.
 */
using Android.App;
using Android.Content;
using AndroidX.Work;
using Firebase.Messaging;
using System.Net.Http;

namespace GarbyAndTidy;

[Service(Exported = false, Name = "com.garlelin.garbyandtidy.SyncService"),
    IntentFilter(new string[] { "com.google.firebase.MESSAGING_EVENT" })]
public class SyncService : FirebaseMessagingService
{
    public override async void OnNewToken(string token)
    {
        // The flag is cleared before sending, so if sending throws or never completes, the stored
        // state still says the new token has not reached the server; afterwards it records whether
        // the update succeeded.
        await StorageUtil.StoreTokenSentAsync(false);

        var authDetails = await StorageUtil.GetCredentialsAsync();
        using var hc = new HttpClient(new HttpClientHandler { UseCookies = true });
        var success = await AjaxUtil.UpdateMessagingToken(hc, authDetails, token);

        await StorageUtil.StoreTokenSentAsync(success);
    }

    public override void HandleIntent(Intent intent)
    {
        // Only data messages with extras schedule work; any other action value is ignored here.
        if (intent.Action == "com.google.android.c2dm.intent.RECEIVE" 
            && intent.Extras is not null)
        {
            var action = intent.GetStringExtra("action") ?? string.Empty;
            if (action == "sync-all")
            {
                var wm = WorkManager.GetInstance(this);
#pragma warning disable CA2252 // This API requires opting into preview features
                // Both sync kinds share the unique name "sync" with AppendOrReplace, so jobs run one
                // after another rather than overlapping, and a chain whose last job failed is
                // started afresh instead of failing every job appended to it.
                wm.BeginUniqueWork("sync",
                    ExistingWorkPolicy.AppendOrReplace,
                    OneTimeWorkRequest.Builder.From<SyncAllWorker>()
                    .SetConstraints(new Constraints.Builder()
                        .SetRequiredNetworkType(NetworkType.Connected)
                        .Build())
                    .SetBackoffCriteria(BackoffPolicy.Exponential, TimeSpan.FromMilliseconds(100))
                    .Build()).Enqueue();
#pragma warning restore CA2252 // This API requires opting into preview features
            }
            else if (action == "sync-one")
            {
                // A missing id becomes an empty string, which is what the worker then receives.
                var id = intent.GetStringExtra("id") ?? string.Empty;

                var wm = WorkManager.GetInstance(this);
#pragma warning disable CA2252 // This API requires opting into preview features
                wm.BeginUniqueWork("sync",
                    ExistingWorkPolicy.AppendOrReplace,
                    OneTimeWorkRequest.Builder.From<SyncOneWorker>()
                        .SetInputData(new Data.Builder()
                            .PutString("id", id)
                            .Build())
                        .SetConstraints(new Constraints.Builder()
                            .SetRequiredNetworkType(NetworkType.Connected)
                            .Build())
                        .SetBackoffCriteria(BackoffPolicy.Exponential, TimeSpan.FromMilliseconds(100))
                        .Build()).Enqueue();
#pragma warning restore CA2252 // This API requires opting into preview features
            }
        }
        // Base handling runs for every intent, whether or not a job was queued.
        base.HandleIntent(intent);
    }
}
