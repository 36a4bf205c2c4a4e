/*
 * Tests License's static members directly: each test sets Api, Dir, FilePath, Key, Expire or Plan
 * itself before calling Activate, Heartbeat, Usable, Save or Load. A TestServer gives fixed
 * replies and counts requests, so the tests can tell which calls reached the network.
 */
using System;
using System.IO;
using Xunit;

public class LicenseTests
{
    [Fact]
    public void ActivateRefusesShortUnreachableAndServerError()
    {
        using (TestServer srv = new TestServer(403, "{\"ok\":false,\"error\":\"卡号已被其他电脑绑定\"}"))
        {
            License.Api = srv.Url;
            Assert.Equal("请输入完整的卡号", License.Activate("ab12"));
            // A zero request count after the short key proves the length check runs before any
            // network call.
            Assert.Equal(0, srv.Requests);
            // The error field of the 403 reply comes back as the message.
            Assert.Equal("卡号已被其他电脑绑定", License.Activate("abcd-1234-efgh"));
            Assert.Equal(1, srv.Requests);
        }
        // With nothing listening on this port, Activate gives the connection-failure message
        // instead of a server error.
        License.Api = "http://127.0.0.1:" + Kit.FreePort();
        Assert.Equal("连不上授权服务器，请检查网络后重试", License.Activate("abcd-1234-efgh"));
    }

    [Fact]
    public void HeartbeatRefreshesExpiryOnlyWhenAccepted()
    {
        License.Dir = Kit.TempDir();
        License.FilePath = Path.Combine(License.Dir, "license.dat");
        License.Key = "ABCD1234";
        DateTime before = DateTime.Now.AddDays(3);
        License.Expire = before;
        using (TestServer srv = new TestServer(403, "{\"ok\":false,\"error\":\"授权无效\"}"))
        {
            License.Api = srv.Url;
            License.Heartbeat();
            Assert.Equal(1, srv.Requests);
            // A refused heartbeat leaves Expire exactly as it was.
            Assert.Equal(before, License.Expire);
        }
        using (TestServer srv = new TestServer(200, "{\"ok\":true,\"expireAt\":\"2030-01-02T03:04:05Z\"}"))
        {
            License.Api = srv.Url;
            License.Heartbeat();
            // expireAt is read as UTC and kept as local time, while the licence file keeps the
            // original string.
            Assert.Equal(new DateTime(2030, 1, 2, 3, 4, 5, DateTimeKind.Utc).ToLocalTime(), License.Expire);
            Assert.Contains("2030-01-02T03:04:05Z", File.ReadAllText(License.FilePath));
        }
    }

    [Fact]
    public void UsableKeepsSevenDayGrace()
    {
        License.Key = "ABCD1234";
        // Six days past expiry still counts as usable, and eight days past does not, so the grace
        // period ends between those two.
        License.Expire = DateTime.Now.AddDays(-6);
        Assert.True(License.Usable());
        License.Expire = DateTime.Now.AddDays(-8);
        Assert.False(License.Usable());
        // An empty key is unusable even with thirty days left.
        License.Key = "";
        License.Expire = DateTime.Now.AddDays(30);
        Assert.False(License.Usable());
    }

    [Fact]
    public void SaveThenLoadGivesBackTheLicence()
    {
        License.Dir = Kit.TempDir();
        License.FilePath = Path.Combine(License.Dir, "license.dat");
        DateTime exp = DateTime.Now.AddDays(20);
        // Sub-second ticks are cut off so the equality check after Load does not depend on
        // fractions of a second.
        exp = exp.AddTicks(-(exp.Ticks % TimeSpan.TicksPerSecond));
        License.Key = "ABCD1234"; License.Plan = "year"; License.Expire = exp;
        License.Save();
        License.Key = ""; License.Plan = ""; License.Expire = DateTime.MinValue;
        License.Load();
        Assert.Equal("ABCD1234", License.Key);
        Assert.Equal("year", License.Plan);
        Assert.Equal(exp, License.Expire);
    }
}
