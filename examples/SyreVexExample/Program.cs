/*
 * Drives SyreVex from the command line with a portal URL, an API key and login credentials. With
 * fewer than four arguments it prints usage and exits with code 2. Otherwise it builds a cached
 * Portal and requests the anti-XSRF token before logging in. It then prints the first menu with
 * its children and their latest articles, one full article, search results and the contact
 * priorities, and returns 0.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using SyreVex;
using SyreVex.Models;

namespace SyreVexExample
{
    /// <summary>
    /// Uses SyreVex as a caller does: dotnet run -- PORTAL_URL API_KEY USER_NAME PASSWORD
    /// </summary>
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.WriteLine("usage: SyreVexExample PORTAL_URL API_KEY USER_NAME PASSWORD");
                return 2;
            }
            var portal = new Portal(args[0], args[1]).WithCache(new AkavacheCache("SyreVexExample"));

            // The anti-XSRF token is requested before the login post, which is the order this
            // example keeps.
            await portal.GetAntiXSRFAsync();
            var login = await portal.LoginAsync(new LoginModel { UserName = args[2], Password = args[3] });
            // When Item2 is null, the join receives an empty sequence and prints nothing after the
            // first value.
            Console.WriteLine("Login: {0} {1}", login.Item1, string.Join(" ", login.Item2 ?? Enumerable.Empty<string>()));

            var top = await portal.Menus().GetAsync(1);
            Console.WriteLine("Menu {0}: {1}", top?.Id, top?.Name);
            // A missing top menu and a null child list both collapse to an empty loop.
            foreach (var menu in (top == null ? null : await top.GetChildrenAsync()) ?? Array.Empty<MenuEntry>())
            {
                Console.WriteLine("  Menu {0}: {1}", menu.Id, menu.Name);
                foreach (var article in await menu.GetLatestArticlesAsync(3, 40) ?? Array.Empty<Article>())
                    Console.WriteLine("    {0:yyyy-MM-dd} {1}: {2}", article.Timestamp, article.Title, article.Text);
            }

            var full = await portal.Articles().GetAsync(3);
            if (full != null)
            {
                Console.WriteLine("Article {0}: {1} by {2}\n  {3}\n  embed: {4}", full.Id, full.Title, full.Author, full.Text, full.Embed);
                // Attachments, Metadata and Bodies are enumerated without null checks, so this
                // part expects the article to carry them.
                foreach (var attachment in full.Attachments)
                    Console.WriteLine("  attachment: {0} ({1})", attachment.Name, attachment.Path);
                foreach (var meta in full.Metadata)
                    Console.WriteLine("  {0}: {1}", meta.Value.Label, meta.Value.Value);
                foreach (var body in full.Bodies)
                    Console.WriteLine("  language {0}: {1}", body.Id, body.Title);
            }

            foreach (var found in await portal.Search().GetAsync("square -christmas", 0, 5, 60) ?? Array.Empty<Article>())
                Console.WriteLine("Found {0}: {1}", found.Id, found.Title);

            var contact = await portal.Contact().GetContactSettings();
            foreach (var priority in contact?.Priorities ?? Enumerable.Empty<Priorities>())
                Console.WriteLine("Priority {0}: {1}", priority.PriorityName, string.Join(", ", priority.MetadataSchema.Values.Select(f => f.DisplayNames[1] + (f.Required ? "*" : ""))));
            return 0;
        }
    }
}
