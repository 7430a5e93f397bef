/*
 * Tests the DNS config loader and the DnsManager built on it. Each test writes its JSON to
 * dns-config.json beside the test binary, loads it, and deletes the file before asserting.
 * NameServer reads the first IPv4 name server from resolv.conf so the active-DNS check has a real
 * adapter address to match.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;

namespace SelsaRix;

// One class, so xunit runs these one at a time: they share dns-config.json next to the executable.
public sealed class SelsaRixTests
{
    private static readonly string ConfigPath = Path.Combine(AppContext.BaseDirectory, "dns-config.json");

    private static DnsConfig LoadConfig(string json)
    {
        File.WriteAllText(ConfigPath, json);
        // The finally deletes the file even when Load throws, as in the malformed case, so no
        // config is left for the next test.
        try { return DnsConfig.Load(); }
        finally { File.Delete(ConfigPath); }
    }

    // As MainWindow joins them: the config is loaded, then handed to the manager.
    private static DnsManager Manager(string json) => new(LoadConfig(json));

    // On Linux .NET reports resolv.conf's name servers as every adapter's DNS addresses.
    private static string NameServer() => File.ReadLines("/etc/resolv.conf")
        .Select(line => line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
        .First(parts => parts.Length > 1 && parts[0] == "nameserver" && !parts[1].Contains(':'))[1];

    [Fact]
    public void Load_ReadsGivenKeysKeepsDefaultsAndRejectsMalformedJson()
    {
        var defaults = new DnsConfig();

        var config = LoadConfig("""{ "primaryIPv4": "127.0.0.1", "checkHost": "localhost" }""");
        Assert.Equal("127.0.0.1", config.PrimaryIPv4);
        Assert.Equal("localhost", config.CheckHost);
        Assert.Equal(defaults.SecondaryIPv4, config.SecondaryIPv4);
        Assert.Equal(defaults.Disclaimer, config.Disclaimer);

        // A JSON null document still yields the default values.
        Assert.Equal(defaults.PrimaryIPv4, LoadConfig("null").PrimaryIPv4);
        Assert.ThrowsAny<JsonException>(() => LoadConfig("{ \"primaryIPv4\": "));
    }

    [Fact]
    public void IsSelsaRixActive_ComparesOnlyThePrimaryWithTheAdaptersNameServers()
    {
        var nameServer = NameServer();

        // Only the primary counts: the resolv.conf server is reported active when it is the
        // primary, but not when it is only the secondary.
        Assert.True(Manager($$"""{ "primaryIPv4": "{{nameServer}}", "secondaryIPv4": "127.0.0.1" }""").IsSelsaRixActive());
        Assert.False(Manager($$"""{ "primaryIPv4": "127.0.0.1", "secondaryIPv4": "{{nameServer}}" }""").IsSelsaRixActive());
    }

    [Fact]
    public async Task CheckConnectionAsync_IsTrueOnlyWhenTheCheckHostResolves()
    {
        Assert.True(await Manager("""{ "checkHost": "localhost" }""").CheckConnectionAsync());
        // Names under .invalid never resolve, so the check must fail.
        Assert.False(await Manager("""{ "checkHost": "selsarix.invalid" }""").CheckConnectionAsync());
    }

    [Fact]
    public async Task EnableAndDisable_FailWithoutElevationAndLeaveNoScriptBehind()
    {
        var dns = Manager("""{ "primaryIPv4": "127.0.0.1", "secondaryIPv4": "127.0.0.1" }""");
        // Comparing the selsarix-*.ps1 listing in the temp folder before and after shows that
        // neither failing call leaves a script behind.
        string[] Scripts() => Directory.GetFiles(Path.GetTempPath(), "selsarix-*.ps1");
        var before = Scripts();

        await Assert.ThrowsAnyAsync<Exception>(dns.EnableAsync);
        await Assert.ThrowsAnyAsync<Exception>(dns.DisableAsync);

        Assert.Equal(before, Scripts());
    }
}
