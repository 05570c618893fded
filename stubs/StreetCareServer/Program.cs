// Replacement for the GarbyAndTidy app's web API: accounts, tickets, comments and images kept in
// memory, geocoding from localities.json, and the council's side (system comments, status).
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace StreetCareServer;

/// <summary>
/// Serves the app's web API from memory: Build loads the locality list, registers one
/// StreetCareData and maps the /api routes the app calls, plus /council routes through which tests
/// play the council. A middleware collapses repeated slashes before routing and logs each request
/// with its status code. Login puts a random hex session id in a cookie, and UserOf maps that
/// cookie back to a user. WithTicket and Council run each ticket call under the lock on the shared
/// data; Council first stamps UpdateTime, which a council comment then takes as its own time.
/// </summary>
public record ServiceAuthModel(string? UserName, string? Password, string? DeviceId, string? DeviceName);
public record IdModel(string? Id);
public record Locality(string Name, double Latitude, double Longitude);
public record GpsLocationModel(double Latitude, double Longitude);
public record ManualLocationModel(string? Locality, string? Street);
public record ImageModel(string? ImageBody, string? ImageMime);
public record StoredImageModel(string ImagePath, string? ImageMime);
public record TicketModel(string? Message, string? Category, ImageModel[]? Images, ManualLocationModel? ManualLocation, GpsLocationModel? GpsLocation);
public record TicketCommentModel(string? Text, ImageModel? Image);
public record TicketFeedbackModel(int Rating, string? Feedback);

public class Account
{
    public required string UserName { get; init; }
    public required string Password { get; init; }
    public string? MessagingToken { get; set; }
}

public class Comment
{
    public required string Id { get; init; }
    public required string TicketId { get; init; }
    public bool IsSystemComment { get; init; }
    public string? Text { get; init; }
    public DateTime UpdateTime { get; init; }
    public StoredImageModel? Image { get; init; }
    internal string? ImageBody;
}

public class Ticket
{
    public required string Id { get; init; }
    public required string TicketId { get; init; }
    public required string UserName { get; init; }
    public string? Locality { get; init; }
    public string? Street { get; init; }
    public string? Complaint { get; init; }
    public string Status { get; set; } = "open";
    public bool IsExternal { get; init; }
    public DateTime UpdateTime { get; set; }
    public string? Category { get; init; }
    public StoredImageModel? BeforeImage { get; init; }
    public StoredImageModel? AfterImage { get; init; }
    public List<StoredImageModel> Images { get; init; } = new();
    internal List<string> ImageBodies = new();
    public GpsLocationModel? GpsLocation { get; init; }
    internal List<Comment> Comments = new();
    internal TicketFeedbackModel? Feedback;
}

/// <summary>The server's state; every change happens under its lock.</summary>
public class StreetCareData
{
    public List<Locality> Localities { get; init; } = new();
    public Dictionary<string, Account> Accounts { get; } = new();
    public Dictionary<string, string> Sessions { get; } = new();
    public List<Ticket> Tickets { get; } = new();
    public int NextTicket = 1001;
}

public static class StreetCareApp
{
    const string SessionCookie = "StreetCareSession";

    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        var data = new StreetCareData
        {
            Localities = JsonSerializer.Deserialize<List<Locality>>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "localities.json")), new JsonSerializerOptions(JsonSerializerDefaults.Web))!
        };
        builder.Services.AddSingleton(data);
        var app = builder.Build();

        app.Use(async (ctx, next) =>
        {
            // The app's address ends in '/', so its paths arrive as //api/...
            ctx.Request.Path = new PathString(Regex.Replace(ctx.Request.Path.Value ?? "/", "/{2,}", "/"));
            await next();
            Console.WriteLine($"{ctx.Request.Method} {ctx.Request.Path}{ctx.Request.QueryString} {ctx.Response.StatusCode}");
        });
        app.UseRouting();

        string? UserOf(HttpContext ctx) =>
            ctx.Request.Cookies[SessionCookie] is { } session && data.Sessions.TryGetValue(session, out var user) ? user : null;

        // Runs a ticket call under the lock for the session's user: 401 without a session, 404
        // for a ticket that is not theirs.
        IResult WithTicket(HttpContext ctx, string id, Func<Ticket, IResult> work)
        {
            lock (data)
            {
                if (UserOf(ctx) is not { } user)
                    return Results.Unauthorized();
                var ticket = data.Tickets.FirstOrDefault(t => t.TicketId == id && t.UserName == user);
                return ticket is null ? Results.NotFound() : work(ticket);
            }
        }

        IResult Council(string id, Func<Ticket, IResult> work)
        {
            lock (data)
            {
                var ticket = data.Tickets.FirstOrDefault(t => t.TicketId == id);
                if (ticket is null)
                    return Results.NotFound();
                ticket.UpdateTime = DateTime.UtcNow;
                return work(ticket);
            }
        }

        app.MapPost("/api/Account/Register", (ServiceAuthModel model) =>
        {
            lock (data)
            {
                if (string.IsNullOrEmpty(model.UserName) || string.IsNullOrEmpty(model.Password) || data.Accounts.ContainsKey(model.UserName))
                    return Results.BadRequest();
                data.Accounts[model.UserName] = new Account { UserName = model.UserName, Password = model.Password };
                return Results.Ok();
            }
        });

        app.MapPost("/api/Account/Login", (HttpContext ctx, ServiceAuthModel model) =>
        {
            lock (data)
            {
                if (model.UserName is null || !data.Accounts.TryGetValue(model.UserName, out var account) || account.Password != model.Password)
                    return Results.Unauthorized();
                var session = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
                data.Sessions[session] = account.UserName;
                ctx.Response.Cookies.Append(SessionCookie, session, new CookieOptions { Path = "/", HttpOnly = true });
                return Results.Ok();
            }
        });

        app.MapPut("/api/Account/UpdateMessagingToken", (HttpContext ctx, IdModel model) =>
        {
            lock (data)
            {
                if (UserOf(ctx) is not { } user)
                    return Results.Unauthorized();
                data.Accounts[user].MessagingToken = model.Id;
                return Results.Ok();
            }
        });

        app.MapPost("/api/Ticket/PostTicket", (HttpContext ctx, TicketModel model) =>
        {
            lock (data)
            {
                if (UserOf(ctx) is not { } user)
                    return Results.Unauthorized();
                var ticketId = "GT-" + data.NextTicket++;
                var images = model.Images ?? Array.Empty<ImageModel>();
                var ticket = new Ticket
                {
                    Id = Guid.NewGuid().ToString(),
                    TicketId = ticketId,
                    UserName = user,
                    Complaint = model.Message,
                    Category = model.Category,
                    Locality = model.ManualLocation?.Locality,
                    Street = model.ManualLocation?.Street,
                    UpdateTime = DateTime.UtcNow,
                    Images = images.Select((image, i) => new StoredImageModel($"{ticketId}/{i}", image.ImageMime)).ToList(),
                    ImageBodies = images.Select(image => image.ImageBody ?? "").ToList(),
                    GpsLocation = model.GpsLocation
                };
                data.Tickets.Add(ticket);
                return Results.Text(ticketId);
            }
        });

        app.MapPost("/api/Registry/EncodeAddress", (IdModel model) =>
        {
            var parts = (model.Id ?? "").Split(',', StringSplitOptions.TrimEntries);
            var locality = parts.Length >= 2 ? data.Localities.FirstOrDefault(l => string.Equals(l.Name, parts[^2], StringComparison.OrdinalIgnoreCase)) : null;
            return locality is null ? Results.NotFound() : Results.Json(new GpsLocationModel(locality.Latitude, locality.Longitude));
        });

        app.MapGet("/api/Registry/GetContactLink", () => Results.Text(app.Configuration["ContactLink"]));

        app.MapGet("/api/Ticket/GetMyTickets", (HttpContext ctx) =>
        {
            lock (data)
                return UserOf(ctx) is { } user ? Results.Json(data.Tickets.Where(t => t.UserName == user).ToList()) : Results.Unauthorized();
        });

        app.MapGet("/api/Ticket/GetMyTicket/{id}", (HttpContext ctx, string id) => WithTicket(ctx, id, ticket => Results.Json(ticket)));

        app.MapGet("/api/Ticket/GetTicketComments/{id}", (HttpContext ctx, string id, string? since) => WithTicket(ctx, id, ticket =>
        {
            var after = since is null ? DateTime.MinValue : JsonSerializer.Deserialize<DateTime>(since).ToUniversalTime();
            return Results.Json(ticket.Comments.Where(c => c.UpdateTime > after).OrderBy(c => c.UpdateTime).ToList());
        }));

        app.MapGet("/api/Ticket/GetTicketStatus/{id}", (HttpContext ctx, string id) => WithTicket(ctx, id, ticket => Results.Text(ticket.Status)));

        app.MapGet("/api/Ticket/GetCommentImage/{commentId}", (HttpContext ctx, string commentId) =>
        {
            lock (data)
            {
                if (UserOf(ctx) is not { } user)
                    return Results.Unauthorized();
                var comment = data.Tickets.Where(t => t.UserName == user).SelectMany(t => t.Comments).FirstOrDefault(c => c.Id == commentId);
                return comment?.ImageBody is { } body ? Results.Text(body) : Results.NotFound();
            }
        });

        app.MapGet("/api/Ticket/GetTicketImage/{id}", (HttpContext ctx, string id, int index) => WithTicket(ctx, id, ticket =>
            index >= 0 && index < ticket.ImageBodies.Count ? Results.Text(ticket.ImageBodies[index]) : Results.NotFound()));

        app.MapPost("/api/Ticket/PostTicketComment/{id}", (HttpContext ctx, string id, TicketCommentModel model) => WithTicket(ctx, id, ticket =>
        {
            if (ticket.Status == "closed")
                return Results.BadRequest();
            var commentId = Guid.NewGuid().ToString();
            var comment = new Comment
            {
                Id = commentId,
                TicketId = ticket.TicketId,
                Text = model.Text,
                UpdateTime = DateTime.UtcNow,
                Image = model.Image is null ? null : new StoredImageModel($"{ticket.TicketId}/comments/{commentId}", model.Image.ImageMime),
                ImageBody = model.Image?.ImageBody
            };
            ticket.Comments.Add(comment);
            ticket.UpdateTime = comment.UpdateTime;
            return Results.Json(comment);
        }));

        app.MapGet("/api/Ticket/GetTicketFeedbackPostability/{id}", (HttpContext ctx, string id) => WithTicket(ctx, id, ticket =>
            Results.Json(ticket.Status == "closed" && ticket.Feedback is null)));

        app.MapPost("/api/Ticket/PostTicketFeedback/{id}", (HttpContext ctx, string id, TicketFeedbackModel model) => WithTicket(ctx, id, ticket =>
        {
            if (ticket.Status != "closed" || ticket.Feedback is not null || model.Rating < 1 || model.Rating > 5)
                return Results.BadRequest();
            ticket.Feedback = model;
            ticket.UpdateTime = DateTime.UtcNow;
            return Results.Ok();
        }));

        app.MapPost("/council/Ticket/{id}/Comment", async (HttpRequest request, string id) =>
        {
            var text = await new StreamReader(request.Body).ReadToEndAsync();
            return Council(id, ticket =>
            {
                var comment = new Comment { Id = Guid.NewGuid().ToString(), TicketId = id, IsSystemComment = true, Text = text, UpdateTime = ticket.UpdateTime };
                ticket.Comments.Add(comment);
                return Results.Json(comment);
            });
        });

        app.MapPost("/council/Ticket/{id}/Status", async (HttpRequest request, string id) =>
        {
            var status = (await new StreamReader(request.Body).ReadToEndAsync()).Trim();
            if (status != "open" && status != "closed")
                return Results.BadRequest();
            return Council(id, ticket =>
            {
                ticket.Status = status;
                return Results.Text(status);
            });
        });

        return app;
    }
}
