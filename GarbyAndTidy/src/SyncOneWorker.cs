/*
 * Background WorkManager job that refreshes the comments of one ticket, whose id arrives in the
 * input data under "id". After a successful run it tells CommentWatcher about that id; any
 * exception counts as a failed run.
 */
using Android.Content;
using AndroidX.Work;
using System.Net.Http;

namespace GarbyAndTidy;

public class SyncOneWorker : Worker
{
    string _id;
    int _runAttempts;

    public SyncOneWorker(Context context, WorkerParameters workerParams)
        : base(context, workerParams)
    {
        _id = workerParams.InputData.GetString("id");
        _runAttempts = workerParams.RunAttemptCount;
    }

    private async Task<bool> RunAsync()
    {
        try
        {
            var authDetails = await StorageUtil.GetCredentialsAsync();

            var httpMessageHandler = new HttpClientHandler { UseCookies = true };
            using var httpClient = new HttpClient(httpMessageHandler);
            await AjaxUtil.UpdateCommentsAsync(httpClient, authDetails, _id);

            return true;
        }
        catch
        {
            return false;
        }
    }

    public override ListenableWorker.Result DoWork()
    {
        if (RunAsync().Result)
        {
            CommentWatcher.Instance.NotifyActivity(_id);
            return Result.InvokeSuccess();
        }
        // Attempts 0 through 9 are retried and attempt 10 is reported as failed; CommentWatcher is
        // not notified in either case.
        return _runAttempts < 10 ?
            Result.InvokeRetry() :
            Result.InvokeFailure();
    }
}
