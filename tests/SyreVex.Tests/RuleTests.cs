/*
 * Unit tests for the normalisation of metadata values and for AkavacheCache's rate limiter. The
 * limiter test uses a cache name made unique with a fresh Guid, so counters from earlier runs
 * cannot affect it.
 */
using System;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using SyreVex;
using SyreVex.Models;
using Xunit;

namespace SyreVex.Tests
{
    public class RuleTests
    {
        [Fact]
        public void GetSanitizedValue_NormalizesNumbersAndDates()
        {
            // A long becomes a double, an ISO date string becomes a DateTime, and text stays as
            // given.
            Assert.Equal(5.0, new MetadataTuple { Value = 5L }.GetSanitizedValue(MetadataTypes.Number));
            Assert.Equal(new DateTime(2024, 5, 1, 10, 30, 0), new MetadataTuple { Value = "2024-05-01T10:30:00" }.GetSanitizedValue(MetadataTypes.DateTime));
            Assert.Equal("5", new MetadataTuple { Value = "5" }.GetSanitizedValue(MetadataTypes.Text));
        }

        [Fact]
        public async Task CheckRateLimit_RefusesPastTheLimitAndKeepsTheCache()
        {
            var cache = new AkavacheCache("syrevex-tests-" + Guid.NewGuid().ToString("N"));
            await Akavache.BlobCache.UserAccount.InsertObject("stored", "copy").ToTask();

            // With a limit of 2 the first two calls pass and every later call is refused. The
            // final check shows that refusing leaves the other entries in the user cache in place.
            Assert.True(await cache.CheckRateLimit("attempts", 2));
            Assert.True(await cache.CheckRateLimit("attempts", 2));
            Assert.False(await cache.CheckRateLimit("attempts", 2));
            Assert.False(await cache.CheckRateLimit("attempts", 2));
            Assert.False(await cache.CheckRateLimit("attempts", 2));
            Assert.Contains("stored", await Akavache.BlobCache.UserAccount.GetAllKeys().ToTask());
        }
    }
}
