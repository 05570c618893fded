/*
 * Background WorkManager job that refreshes all comments over a new cookie-enabled HttpClient,
 * using the stored or newly generated credentials; any exception counts as a failed run.
 */
using Android.Content;
using AndroidX.Work;
using System.Net.Http;

namespace GarbyAndTidy;

public class SyncAllWorker : Worker
{
    int _runAttempts;

    public SyncAllWorker(Context context, WorkerParameters workerParams)
        : base(context, workerParams)
    {
        _runAttempts = workerParams.RunAttemptCount;
    }

    private async Task<bool> RunAsync()
    {
        try
        {
            var authDetails = await StorageUtil.GetCredentialsAsync();

            var httpMessageHandler = new HttpClientHandler { UseCookies = true };
            using var httpClient = new HttpClient(httpMessageHandler);
            await AjaxUtil.UpdateAllCommentsAsync(httpClient, authDetails);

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
            return Result.InvokeSuccess();
        }
        // RunAttemptCount starts at 0, so a failing job is retried after attempts 0 through 9 and
        // reported as failed on attempt 10.
        return _runAttempts < 10 ?
            Result.InvokeRetry() :
            Result.InvokeFailure();
    }
}
