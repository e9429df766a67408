/*
 * Tests DnsFallback with injected resolver, DNS-over-HTTPS and connect delegates, so no network is
 * touched. They cover handing a failed system lookup to the DoH providers and keeping that answer,
 * retrying a failed lookup when the fallback is switched off, and parsing DoH JSON answers.
 */
using System.Net;
using System.Net.Sockets;

namespace EvreRia.Tests;

public sealed class DnsFallbackTests
{
    [Fact]
    public async Task AFailingSystemResolverHandsOverToDnsOverHttps()
    {
        var asked = new List<string>();
        var connected = new List<IPAddress[]>();
        // The lock keeps the list whole if providers are asked at the same time.
        var dns = new DnsFallback(
            system: (_, _) => throw new SocketException((int)SocketError.HostNotFound),
            dohGet: (url, _) => { lock (asked) asked.Add(url); return Task.FromResult("""{"Status":0,"Answer":[{"type":1,"data":"127.0.0.1"}]}"""); },
            connect: (addresses, _, _) => { connected.Add(addresses); return Task.FromResult<Stream>(new MemoryStream()); },
            forceDoh: false);

        // The first connect goes through the providers; the second reuses the kept answer.
        await dns.ConnectAsync(new DnsEndPoint("updates.example", 443), default);
        await dns.ConnectAsync(new DnsEndPoint("updates.example", 443), default);

        Assert.All(connected, a => Assert.Equal([IPAddress.Loopback], a));
        Assert.Contains(asked, u => u.Contains("name=updates.example&type=A"));
        // The answer is kept: the second connect asks no provider again.
        Assert.Equal(DnsFallback.DefaultProviders.Length, asked.Count);
    }

    [Fact]
    public async Task WithTheFallbackOffAFailedLookupIsTriedAgainOnTheNextConnect()
    {
        int lookups = 0;
        // Setting the force variable to none turns the fallback off; the finally block clears it
        // so later tests see the default.
        Environment.SetEnvironmentVariable(DnsFallback.ForceVariable, "none");
        try
        {
            // The first system lookup throws TryAgain, and later ones return loopback.
            var dns = new DnsFallback(
                system: (_, _) => ++lookups == 1 ? throw new SocketException((int)SocketError.TryAgain) : Task.FromResult(new[] { IPAddress.Loopback }),
                connect: (_, _, _) => Task.FromResult<Stream>(new MemoryStream()));

            await Assert.ThrowsAsync<SocketException>(() => dns.ConnectAsync(new DnsEndPoint("updates.example", 443), default).AsTask());
            await dns.ConnectAsync(new DnsEndPoint("updates.example", 443), default);
            // The failure was not kept: the second connect looked up again and succeeded.
            Assert.Equal(2, lookups);
        }
        finally { Environment.SetEnvironmentVariable(DnsFallback.ForceVariable, null); }
    }

    [Fact]
    public void ParseDohJsonKeepsOnlyDistinctIPv4AnswersOfASuccessfulQuery()
    {
        var a = DnsFallback.ParseDohJson("""
            {"Status":0,"Answer":[{"type":5,"data":"cdn.example."},{"type":1,"data":"10.0.0.1"},
             {"type":1,"data":"::1"},{"type":1,"data":"10.0.0.1"},{"type":1,"data":"10.0.0.2"}]}
            """);
        Assert.Equal([IPAddress.Parse("10.0.0.1"), IPAddress.Parse("10.0.0.2")], a);
        // Empty text, a non-object, a failed Status, a fractional Status, a missing Answer and
        // broken JSON each give no addresses.
        foreach (var json in new[] { "", "[]", "{\"Status\":2,\"Answer\":[{\"type\":1,\"data\":\"10.0.0.1\"}]}", "{\"Status\":0.5}", "{\"Status\":0}", "{oops" })
            Assert.Empty(DnsFallback.ParseDohJson(json));
    }
}
