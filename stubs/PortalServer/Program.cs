// Replacement for the content portal's web API that SyreVex calls: a minimal API over the users,
// menus, articles and contact settings of portal.json, kept in memory.
using System.Net;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace PortalServer;

public record User(string UserName, string Password, bool TwoFactor);
public record Menu(int Id, int Parent, Dictionary<int, string> Names, string? Link, string? CssClass, List<int> Articles);
public record Body(string Title, string Text);
public record Article(int Id, string Author, string Image, DateTime Timestamp, string Embed, JsonNode? Attachments, JsonNode? Meta, Dictionary<int, Body> Bodies);
public record LoginModel(string? UserName, string? Password, bool RememberMe);

/// <summary>The portal's state, read from portal.json at start.</summary>
public class PortalData
{
    public List<User> Users { get; set; } = new();
    public List<Menu> Menus { get; set; } = new();
    public List<Article> Articles { get; set; } = new();
    public JsonNode? ContactSettings { get; set; }
    /// <summary>How many requests have reached the server.</summary>
    public int Requests;
}

/// <summary>The query options that the article endpoints take.</summary>
public class ArticleQuery
{
    public int? NumChars { get; set; }
    public int? NumArts { get; set; }
    public int? Lang { get; set; }
    public int? Offset { get; set; }
    public bool? Attachments { get; set; }
    public bool? Embed { get; set; }
    public bool? Meta { get; set; }
    public bool? Bodies { get; set; }
    public bool? Latest { get; set; }
    public bool? IncludeBody { get; set; }
    public string? Query { get; set; }
}

public static class PortalApp
{
    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull);
        var data = System.Text.Json.JsonSerializer.Deserialize<PortalData>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "portal.json")), new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web))!;
        builder.Services.AddSingleton(data);
        var app = builder.Build();
        var apiKey = app.Configuration["ApiKey"];

        app.Use(async (ctx, next) =>
        {
            Interlocked.Increment(ref data.Requests);
            if (ctx.Request.Path.StartsWithSegments("/api") && ctx.Request.Headers["X-Api-Key"] != apiKey)
            {
                ctx.Response.StatusCode = StatusCodes.Status403Forbidden;
                await ctx.Response.WriteAsJsonAsync(new[] { "The API key is missing or not valid." });
            }
            else
                await next();
            Console.WriteLine($"{ctx.Request.Method} {ctx.Request.Path}{ctx.Request.QueryString} {ctx.Response.StatusCode}");
        });

        app.MapGet("/api/Account/GetAntiXSRF", (HttpContext ctx) =>
        {
            ctx.Response.Cookies.Append("XSRF-TOKEN", NewToken(), new CookieOptions { Path = "/" });
            return Results.Ok();
        });

        app.MapPost("/api/Account/Login", (HttpContext ctx, LoginModel model) =>
        {
            var token = ctx.Request.Cookies["XSRF-TOKEN"];
            if (token is null || ctx.Request.Headers["X-XSRF-TOKEN"] != token)
                return Results.BadRequest(new[] { "The anti-forgery token is missing or does not match." });
            var user = data.Users.FirstOrDefault(u => string.Equals(u.UserName, model.UserName, StringComparison.OrdinalIgnoreCase));
            if (user is null || user.Password != model.Password)
                return Results.BadRequest(new[] { "The user name or password is incorrect." });
            if (user.TwoFactor)
                return Results.Unauthorized();
            ctx.Response.Cookies.Append("PortalLogin", NewToken(), new CookieOptions { Path = "/", HttpOnly = true, Expires = model.RememberMe ? DateTimeOffset.UtcNow.AddDays(14) : null });
            return Results.Ok();
        });

        app.MapGet("/api/Article/ContentItem/{id:int}", (int id, [AsParameters] ArticleQuery q) =>
            data.Articles.FirstOrDefault(a => a.Id == id) is { } article ? Results.Json(View(article, q)) : Results.NotFound());

        app.MapGet("/api/Article/LatestItems", ([AsParameters] ArticleQuery q) =>
            Results.Json(Page(data.Articles.OrderByDescending(a => a.Timestamp), q)));

        app.MapGet("/api/Article/ContentItems/{menuId:int}", (int menuId, [AsParameters] ArticleQuery q) =>
        {
            // Menu 0 is the portal root, which holds all of the portal's articles.
            var menu = data.Menus.FirstOrDefault(m => m.Id == menuId);
            if (menu is null && menuId != 0)
                return Results.NotFound();
            var articles = menu is null ? data.Articles : menu.Articles.Select(id => data.Articles.First(a => a.Id == id));
            return Results.Json(Page(q.Latest == true ? articles.OrderByDescending(a => a.Timestamp) : articles, q));
        });

        app.MapGet("/api/Article/Search", ([AsParameters] ArticleQuery q) =>
        {
            var words = (q.Query ?? "").ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var found = data.Articles.Where(a =>
            {
                var body = BodyOf(a, q.Lang);
                var held = Regex.Matches((body.Title + " " + Plain(body.Text)).ToLowerInvariant(), @"\w+").Select(m => m.Value).ToHashSet();
                return words.All(w => w[0] == '-' ? !held.Contains(w[1..]) : held.Contains(w.TrimStart('+')));
            });
            return Results.Json(Page(found.OrderByDescending(a => a.Timestamp), q));
        });

        app.MapGet("/api/Menu/MenuItem/{id:int}", (int id, int? lang) =>
            data.Menus.FirstOrDefault(m => m.Id == id) is { } menu ? Results.Json(MenuView(menu, lang)) : Results.NotFound());

        app.MapGet("/api/Menu/Menu/{id:int}", (int id, int? lang) =>
            data.Menus.Any(m => m.Id == id) ? Results.Json(data.Menus.Where(m => m.Parent == id).Select(m => MenuView(m, lang))) : Results.NotFound());

        app.MapGet("/api/ContactUs/GetSettings", () => Results.Json(data.ContactSettings));

        return app;
    }

    static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16));

    static Body BodyOf(Article article, int? lang) => article.Bodies.GetValueOrDefault(lang ?? 1) ?? article.Bodies.Values.First();

    static IEnumerable<object> Page(IEnumerable<Article> articles, ArticleQuery q) =>
        articles.Skip(q.Offset ?? 0).Take(q.NumArts ?? 10).Select(a => View(a, q)).ToList();

    static object View(Article article, ArticleQuery q)
    {
        var body = BodyOf(article, q.Lang);
        return new
        {
            id = article.Id,
            title = body.Title,
            text = q.IncludeBody == false ? null : Cut(body.Text, q.NumChars ?? -1),
            author = article.Author,
            image = article.Image,
            timestamp = article.Timestamp,
            embed = q.Embed == true ? article.Embed : null,
            meta = q.Meta == true ? article.Meta : null,
            attachments = q.Attachments == true ? article.Attachments : null,
            bodies = q.Bodies == true ? article.Bodies.Select(b => new { id = b.Key, title = b.Value.Title, text = b.Value.Text }) : null
        };
    }

    /// <summary>Cuts a body as BodyText says: -1 all, -2 plain text, -3 the first paragraph, n the first n characters.</summary>
    static string Cut(string html, int numChars) => numChars switch
    {
        -2 => Plain(html),
        -3 => Regex.Match(html, "<p>.*?</p>", RegexOptions.Singleline) is { Success: true } p ? p.Value : html,
        > 0 => new string(Plain(html).Take(numChars).ToArray()),
        _ => html
    };

    static string Plain(string html) => WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(html, @"</p>\s*<p>", " "), "<[^>]+>", "")).Trim();

    static object MenuView(Menu menu, int? lang) => new
    {
        id = menu.Id,
        effectiveId = menu.Id,
        Name = menu.Names.GetValueOrDefault(lang ?? 1) ?? menu.Names.Values.First(),
        link = menu.Link,
        cssClass = menu.CssClass,
        hideSubmenus = false
    };
}
