/*
 * Integration tests for CacheManager against a Redis server on the test host. A second, raw
 * connection to the same server checks keys and expiry directly, so the tests see what
 * CacheManager actually writes. The keys have fixed names and are not cleaned up, and each test
 * overwrites what it uses.
 */
namespace CalriNix.Tests
{
    using System;
    using CalriNix.Cache;
    using CalriNix.Example;
    using StackExchange.Redis;
    using Xunit;

    public class CacheManagerTests
    {
        private const string Host = "127.0.0.1:6379";
        private readonly CacheManager cache = new CacheManager(Host);
        private readonly IDatabase redis = ConnectionMultiplexer.Connect(Host).GetDatabase();

        [Fact]
        public void SetThenGetTyped_MissingGivesDefault_NullRemoves()
        {
            cache.Set("test:note", new Note { Text = "hello", Count = 3 });
            var note = cache.Get<Note>("test:note");
            Assert.Equal("hello", note.Text);
            Assert.Equal(3, note.Count);

            cache.Set("test:note", null);
            // Setting null deletes the key rather than storing an empty value.
            Assert.False(redis.KeyExists("test:note"));
            // A missing key gives the type's default, null for a class.
            Assert.Null(cache.Get<Note>("test:note"));
        }

        [Fact]
        public void SetWithMinutes_ExpiresAfterThem_WithoutMinutesNever()
        {
            cache.Set("test:expiring", "value", 5);
            var ttl = redis.KeyTimeToLive("test:expiring").Value;
            // The lower bound allows for time passing between the set and the check.
            Assert.InRange(ttl, TimeSpan.FromMinutes(4.9), TimeSpan.FromMinutes(5));

            cache.Set("test:lasting", "value");
            // With no minutes the key has no expiry, so its time to live is null.
            Assert.Null(redis.KeyTimeToLive("test:lasting"));
        }

        [Fact]
        public void Get_ReadsStringSetHereOrWrittenByAnotherClient()
        {
            redis.StringSet("test:plain", "written elsewhere");
            Assert.Equal("written elsewhere", cache.Get("test:plain"));

            cache.Set("test:text", "set here");
            Assert.Equal("set here", cache.Get("test:text"));
        }
    }
}
