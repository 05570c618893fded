using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using PortalServer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SyreVex.Tests
{
    /// <summary>The portal replacement, started in-process on a free port of 127.0.0.1.</summary>
    public class PortalFixture : IAsyncLifetime
    {
        public const string ApiKey = "test-key";
        private WebApplication _app;

        public string Url { get; private set; }
        public PortalData Data => _app.Services.GetRequiredService<PortalData>();

        public Portal NewPortal() => new Portal(Url, ApiKey);

        /// <summary>A portal whose reads go through a new AkavacheCache in its own data folder.</summary>
        public Portal NewCachedPortal(bool cacheMode) =>
            NewPortal().WithCache(new AkavacheCache("syrevex-tests-" + Guid.NewGuid().ToString("N")), cacheMode);

        public async Task InitializeAsync()
        {
            _app = PortalApp.Build(new[] { "--urls", "http://127.0.0.1:0", "--ApiKey", ApiKey });
            await _app.StartAsync();
            Url = _app.Urls.First();
        }

        public async Task DisposeAsync() => await _app.DisposeAsync();
    }
}
