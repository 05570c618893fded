/*
 * Keeps the app's small persistent state in the Akavache user-account blob cache: generated
 * service credentials, a messaging-token-sent flag, comment images, ticket feedback flags and
 * ticket status lookups. Every method first sets BlobCache's static application name and date
 * kind, so whichever method runs first leaves the shared cache configured the same way. Each
 * writer flushes after inserting. EnsureMigrated can replace the UserAccount cache with a copy of
 * the local-machine database, so calls made before it would see the old data. Readers check
 * GetAllKeys before GetObject, so absent keys yield defaults instead of key-not-found errors.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using Akavache;
using Akavache.Sqlite3;

namespace GarbyAndTidy;

public static class StorageUtil
{
    // Migrating storage to common location (only once).
    public static async Task EnsureMigrated()
    {
        BlobCache.ApplicationName = "garbyandtidy";
        var bc = BlobCache.UserAccount;

        // The cast exposes the SQLite connection so that the database file path can be used; a
        // UserAccount cache of any other type makes this throw InvalidCastException.
        var slbc = (SqlRawPersistentBlobCache)bc;
        var sp = slbc.Connection.DatabasePath;

        var allKeys = await bc.GetAllKeys().ToTask();
        // The marker key is written into the migrated database itself, so once it exists later
        // calls skip the copy entirely.
        if (!allKeys.Contains("migrated_to_user_account"))
        {
            // Flushing and disposing close the user-account database before its file is deleted,
            // and the short delay gives that close time to finish before any file operations
            // begin.
            await slbc.Flush().ToTask();
            slbc.Dispose();
            await Task.Delay(250);

            var lbc = (SqlRawPersistentBlobCache)BlobCache.LocalMachine;
            var lp = lbc.Connection.DatabasePath;

            // The user-account file is replaced by the local-machine file; if no local-machine
            // file exists, the new cache below starts from an empty database at the same path.
            if (File.Exists(sp))
                File.Delete(sp);

            if (File.Exists(lp))
                File.Copy(lp, sp);

            BlobCache.ApplicationName = "garbyandtidy";
            // A fresh cache is built on the replaced file and installed as UserAccount, so every
            // later StorageUtil call reads the copied data.
            BlobCache.UserAccount = new SqlRawPersistentBlobCache(sp);
            bc = BlobCache.UserAccount;

            await bc.InsertObject("migrated_to_user_account", true).ToTask();
        }
    }

    public static async Task StoreCredentialsAsync(ServiceAuthModel details)
    {
        BlobCache.ApplicationName = "garbyandtidy";
        BlobCache.ForcedDateTimeKind = DateTimeKind.Local;
        var bc = BlobCache.UserAccount;

        await bc.InsertObject("authDetails", details).ToTask();
        await bc.Flush().ToTask();
    }

    [SuppressMessage("Critical Code Smell", "S3776:Cognitive Complexity of methods should not be too high", Justification = "<Dikastirju>")]
    public static async Task<ServiceAuthModel> GetCredentialsAsync()
    {
        BlobCache.ApplicationName = "garbyandtidy";
        BlobCache.ForcedDateTimeKind = DateTimeKind.Local;
        var bc = BlobCache.UserAccount;

        var allKeys = await bc.GetAllKeys().ToTask();
        // With no stored details, a new random identity is made. User name and password are each a
        // GUID with its dashes removed (32 hex characters), while the device id keeps the dashed
        // 36-character form. It is saved before being returned, so later calls get the same
        // credentials.
        if (!allKeys.Contains("authDetails"))
        {
            var userName = Guid.NewGuid().ToString().Replace("-", string.Empty);
            var password = Guid.NewGuid().ToString().Replace("-", string.Empty);
            var deviceId = Guid.NewGuid().ToString();
            var sam = new ServiceAuthModel
            {
                UserName = userName + "@app-users.example",
                Password = password,
                DeviceId = deviceId,
                DeviceName = "Main Device"
            };

            await StoreCredentialsAsync(sam);

            return sam;
        }
        else
        {
            return await bc.GetObject<ServiceAuthModel>("authDetails").ToTask();
        }
    }

    public static async Task StoreCommentImageAsync(string id, string base64)
    {
        BlobCache.ApplicationName = "garbyandtidy";
        BlobCache.ForcedDateTimeKind = DateTimeKind.Local;
        var bc = BlobCache.UserAccount;

        await bc.InsertObject("comment_image_" + id, base64).ToTask();
        await bc.Flush().ToTask();
    }

    public static async Task StoreTokenSentAsync(bool flag)
    {
        BlobCache.ApplicationName = "garbyandtidy";
        BlobCache.ForcedDateTimeKind = DateTimeKind.Local;
        var bc = BlobCache.UserAccount;

        await bc.InsertObject("messaging_token_sent", flag).ToTask();
        await bc.Flush().ToTask();
    }

    public static async Task<bool> GetTokenSentAsync()
    {
        BlobCache.ApplicationName = "garbyandtidy";
        BlobCache.ForcedDateTimeKind = DateTimeKind.Local;
        var bc = BlobCache.UserAccount;

        var allKeys = await bc.GetAllKeys().ToTask();
        // Returns true only when the flag exists and was stored as true; a missing key counts as
        // not sent.
        if (allKeys.Contains("messaging_token_sent")
            && await bc.GetObject<bool>("messaging_token_sent").ToTask() == true)
        {
            return true;
        }
        return false;
    }

    public static async Task<IList<string>> GetTicketIdsAsync()
    {
        BlobCache.ApplicationName = "garbyandtidy";
        BlobCache.ForcedDateTimeKind = DateTimeKind.Local;
        var bc = BlobCache.UserAccount;

        var allKeys = await bc.GetAllKeys().ToTask();
        if (allKeys.Contains("my_ticket_cases"))
        {
            var tickets = await bc.GetObject<List<UserTicketModel>>("my_ticket_cases").ToTask();
            return tickets.Select(t => t.TicketId).ToList();
        }
        // When no case list is cached, the method returns an empty list rather than null.
        return Array.Empty<string>();
    }

    public static async Task<bool> IsTicketDirtyAsync(string id)
    {
        BlobCache.ApplicationName = "garbyandtidy";
        BlobCache.ForcedDateTimeKind = DateTimeKind.Local;
        var bc = BlobCache.UserAccount;

        var allKeys = await bc.GetAllKeys().ToTask();
        if (allKeys.Contains("my_updated_tickets"))
        {
            var updatedTicketIds = await bc.GetObject<List<string>>("my_updated_tickets").ToTask();
            if (updatedTicketIds is not null
                && updatedTicketIds.Count > 0
                && updatedTicketIds.Contains(id))
            {
                return true;
            }
        }
        return false;
    }

    public static async Task MakeTicketPristineAsync(string id)
    {
        BlobCache.ApplicationName = "garbyandtidy";
        BlobCache.ForcedDateTimeKind = DateTimeKind.Local;
        var bc = BlobCache.UserAccount;

        var allKeys = await bc.GetAllKeys().ToTask();
        if (allKeys.Contains("my_updated_tickets"))
        {
            var updatedTicketIds = await bc.GetObject<List<string>>("my_updated_tickets").ToTask();
            if (updatedTicketIds is not null
                && updatedTicketIds.Count > 0)
            {
                // Removes every occurrence of the id; when the list is absent or empty, nothing is
                // written.
                updatedTicketIds = updatedTicketIds.Where(s => s != id).ToList();

                await bc.InsertObject("my_updated_tickets", updatedTicketIds).ToTask();
                await bc.Flush().ToTask();
            }
        }
    }

    public static async Task SetTicketFeedbackPostabilityAsync(string id, bool canPost)
    {
        BlobCache.ApplicationName = "garbyandtidy";
        BlobCache.ForcedDateTimeKind = DateTimeKind.Local;
        var bc = BlobCache.UserAccount;

        await bc.InsertObject("ticket_feedback_avail_" + id, canPost).ToTask();
        await bc.Flush().ToTask();
    }

    public static async Task<string> GetTicketStatusAsync(string id)
    {
        BlobCache.ApplicationName = "garbyandtidy";
        BlobCache.ForcedDateTimeKind = DateTimeKind.Local;
        var bc = BlobCache.UserAccount;

        var allKeys = await bc.GetAllKeys().ToTask();
        // A per-ticket status entry takes priority over the status held in the cached case list;
        // the result is null when neither source has the ticket.
        if (allKeys.Contains("my_ticket_" + id + "_status"))
        {
            return await bc.GetObject<string>("my_ticket_" + id + "_status").ToTask();
        }
        else if (allKeys.Contains("my_ticket_cases"))
        {
            var tickets = await bc.GetObject<List<UserTicketModel>>("my_ticket_cases").ToTask();
            var ticket = tickets.Where(t => t.TicketId == id).FirstOrDefault();

            if (ticket is not null)
            {
                return ticket.Status;
            }
            return null;
        }
        return null;
    }

}
