/*
 * Integration tests that drive the Portal client against a shared PortalFixture server. They check
 * login codes, article options, paging, menus, search, contact settings and both caching modes.
 * Most tests build a fresh portal from the fixture so no client state carries over. The caching
 * tests instead keep one client and read the fixture's request counter before and after a call,
 * which tells a round trip to the server apart from a stored answer.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using SyreVex.Models;
using Xunit;

namespace SyreVex.Tests
{
    public class PortalTests : IClassFixture<PortalFixture>
    {
        /// <summary>
        /// xUnit shares one fixture across every test in the class, so its request counter keeps
        /// growing between tests; assertions compare before and after values rather than absolute
        /// counts.
        /// </summary>
        private readonly PortalFixture _server;

        public PortalTests(PortalFixture server) => _server = server;

        /// <summary>
        /// Unless told not to, fetches the anti-forgery token first and asserts that the fetch
        /// succeeded, then posts the credentials. The result pairs a login code with a list of
        /// messages, and that list is null on success.
        /// </summary>
        private async Task<Tuple<int, System.Collections.Generic.IEnumerable<string>>> Login(Portal portal, string user, string password, bool antiForgery = true)
        {
            if (antiForgery)
                Assert.True(await portal.GetAntiXSRFAsync());
            return await portal.LoginAsync(new LoginModel { UserName = user, Password = password });
        }

        [Fact]
        public async Task Login_MapsEachAnswerToItsCode()
        {
            Assert.Equal(Tuple.Create(LoginCode.Success, (System.Collections.Generic.IEnumerable<string>)null), await Login(_server.NewPortal(), "editor", "Editor#2024"));
            // This account answers with a second-step challenge instead of success.
            Assert.Equal(LoginCode.Challenge, (await Login(_server.NewPortal(), "admin", "Admin#2024")).Item1);

            var wrong = await Login(_server.NewPortal(), "editor", "wrong");
            Assert.Equal(LoginCode.Error, wrong.Item1);
            Assert.Contains("The user name or password is incorrect.", wrong.Item2);

            // Skipping the token fetch makes the server refuse a login that would otherwise
            // succeed.
            var noToken = await Login(_server.NewPortal(), "editor", "Editor#2024", antiForgery: false);
            Assert.Equal(LoginCode.Error, noToken.Item1);
            Assert.Contains("The anti-forgery token is missing or does not match.", noToken.Item2);

            // Nothing listens on port 1 of the loopback address, so the connection fails; the
            // client reports this as one error message instead of throwing.
            var unreachable = await Login(new Portal("http://127.0.0.1:1", PortalFixture.ApiKey), "editor", "Editor#2024", antiForgery: false);
            Assert.Equal(LoginCode.Error, unreachable.Item1);
            Assert.StartsWith("Could not reach SyreVex.", unreachable.Item2.Single());
        }

        [Fact]
        public async Task Article_ComesWithTheOptionsAskedFor()
        {
            var full = await _server.NewPortal().Articles().GetAsync(3);
            Assert.Equal("New bins for the square", full.Title);
            Assert.StartsWith("<p>Twelve new recycling bins", full.Text);
            Assert.Equal("notice3.pdf", full.Attachments.Single().Name);
            Assert.Contains("video3", full.Embed);
            Assert.Equal(4.0, full.Metadata["pages"].GetSanitizedValue(MetadataTypes.Number));
            Assert.Equal(new[] { 1, 2 }, full.Bodies.Select(b => b.Id));

            // The arguments after the id cap the text at 12 characters and switch off attachments,
            // embed, metadata and bodies, each of which then comes back null. The capped text has
            // no paragraph tag, so the cap counts characters of the plain text.
            var bare = await _server.NewPortal().Articles().GetAsync(3, 12, false, false, false, false);
            Assert.Equal("Twelve new r", bare.Text);
            Assert.Null(bare.Attachments);
            Assert.Null(bare.Embed);
            Assert.Null(bare.Metadata);
            Assert.Null(bare.Bodies);
            // An unknown id yields null rather than an exception.
            Assert.Null(await _server.NewPortal().Articles().GetAsync(999));
        }

        [Fact]
        public async Task LatestArticles_AreNewestFirstAndPaged()
        {
            var articles = _server.NewPortal().Articles();
            // These are two pages of four, at offsets 0 and 4. Eight distinct ids sorted by
            // descending timestamp prove that the pages neither overlap nor break the newest-first
            // order.
            var first = await articles.GetLatestAsync(0, 4, -2);
            var second = await articles.GetLatestAsync(4, 4, -2);
            var all = first.Concat(second).ToList();
            Assert.Equal(8, all.Select(a => a.Id).Distinct().Count());
            Assert.Equal(all.OrderByDescending(a => a.Timestamp).Select(a => a.Id), all.Select(a => a.Id));
            // Latest-article text comes back without the paragraph markup that the full article
            // carries.
            Assert.DoesNotContain("<p>", first[0].Text);
        }

        [Fact]
        public async Task Menus_GiveTheirChildrenAndArticles()
        {
            var portal = _server.NewPortal();
            var home = await portal.Menus().GetAsync(1);
            Assert.Equal("Home", home.Name);
            var children = await home.GetChildrenAsync();
            Assert.Equal(new[] { "News", "Events", "Services" }, children.Select(c => c.Name));
            Assert.Equal("Permits", (await children[2].GetChildrenAsync()).Single().Name);

            // A menu's articles come in ascending id order, while the latest call with a count of
            // 2 returns the newest two in reverse order, 6 then 5.
            var inOrder = await children[0].GetArticlesAsync(-1);
            Assert.Equal(new[] { 3, 4, 5, 6 }, inOrder.Select(a => a.Id));
            var latest = await children[0].GetLatestArticlesAsync(2, -1);
            Assert.Equal(new[] { 6, 5 }, latest.Select(a => a.Id));
        }

        [Fact]
        public async Task RootMenu_GivesAllTheArticles()
        {
            var root = _server.NewPortal().Menus().GetRoot();
            // With no offset the root yields ids 1 to 10; offset 10 with count 5 leaves only 11
            // and 12. The newest three start at 11, so recency here does not follow the highest
            // id.
            Assert.Equal(Enumerable.Range(1, 10), (await root.GetArticlesAsync(-1)).Select(a => a.Id));
            Assert.Equal(new[] { 11, 12 }, (await root.GetArticlesAsync(10, 5, -1)).Select(a => a.Id));
            Assert.Equal(new[] { 11, 10, 9 }, (await root.GetLatestArticlesAsync(3, -1)).Select(a => a.Id));
        }

        [Fact]
        public async Task Search_KeepsRequiredAndDropsExcludedWords()
        {
            // A leading minus removes articles that contain the word, and a leading plus requires
            // it.
            var found = await _server.NewPortal().Search().GetAsync("Square -christmas", 0, 10, -1);
            Assert.Equal(new[] { 7, 3 }, found.Select(a => a.Id));
            Assert.Equal(new[] { 9 }, (await _server.NewPortal().Search().GetAsync("square +market", 0, 10, -1)).Select(a => a.Id));
        }

        [Fact]
        public async Task Search_WithoutACountLeavesItToTheServer()
        {
            Assert.Equal(new[] { 9, 7, 3 }, (await _server.NewPortal().Search().GetAsync("square", 0)).Select(a => a.Id));
            // A count of zero is sent as given, and the client returns null instead of an empty
            // list.
            Assert.Null(await _server.NewPortal().Search().GetAsync("square", 0, 0, -1));
        }

        [Fact]
        public async Task ContactSettings_ListFieldsInOrder()
        {
            var settings = await _server.NewPortal().Contact().GetContactSettings();
            // Schema keys keep their declared order, and each priority carries its own set of
            // fields.
            Assert.Equal(new[] { "name", "email", "message" }, settings.Priorities[0].MetadataSchema.Keys);
            Assert.Equal(new[] { "name", "phone", "location", "since" }, settings.Priorities[1].MetadataSchema.Keys);
        }

        [Fact]
        public async Task CacheMode_ServesTheSecondReadWithoutARequest()
        {
            var menus = _server.NewCachedPortal(cacheMode: true).Menus();
            Assert.Equal("News", (await menus.GetAsync(2)).Name);
            var before = _server.Data.Requests;
            Assert.Equal("News", (await menus.GetAsync(2)).Name);
            Assert.Equal(before, _server.Data.Requests);
        }

        [Fact]
        public async Task RateLimitMode_ServesTheStoredCopyPastTheLimit()
        {
            // In rate-limit mode each of the first three reads goes to the server and adds one
            // request. After that the limit is reached, and further reads return the stored copy
            // without touching the counter.
            var articles = _server.NewCachedPortal(cacheMode: false).Articles();
            for (var i = 1; i <= 3; i++)
            {
                var before = _server.Data.Requests;
                Assert.Equal(5, (await articles.GetAsync(5)).Id);
                Assert.Equal(before + 1, _server.Data.Requests);
            }
            var count = _server.Data.Requests;
            Assert.Equal(5, (await articles.GetAsync(5)).Id);
            Assert.Equal(5, (await articles.GetAsync(5)).Id);
            Assert.Equal(5, (await articles.GetAsync(5)).Id);
            Assert.Equal(count, _server.Data.Requests);
        }
    }
}
