/*
 * Loads the DNS settings the app uses: resolver addresses, the host name used for connectivity
 * checks, contact links and the disclaimer text. The settings come from JSON whose keys come from
 * the JsonPropertyName attributes. Each property starts with a built-in default, so a JSON file
 * that leaves a key out keeps that default.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelsaRix;

public sealed class DnsConfig
{
    [JsonPropertyName("serviceName")] public string ServiceName { get; set; } = "SelsaRix";
    [JsonPropertyName("primaryIPv4")] public string PrimaryIPv4 { get; set; } = "203.0.113.10";
    [JsonPropertyName("secondaryIPv4")] public string SecondaryIPv4 { get; set; } = "203.0.113.10";
    [JsonPropertyName("checkHost")] public string CheckHost { get; set; } = "resolver.example";
    [JsonPropertyName("websiteUrl")] public string WebsiteUrl { get; set; } = "https://resolver.example";
    [JsonPropertyName("telegramUrl")] public string TelegramUrl { get; set; } = "https://t.me/example_channel";
    [JsonPropertyName("email")] public string Email { get; set; } = "contact@resolver.example";
    [JsonPropertyName("disclaimer")] public string Disclaimer { get; set; } = "SelsaRix helps you reach sanction-restricted websites and provides Safe Family filtering. It is not intended for bypassing government filtering.";

    public static DnsConfig Load()
    {
        // Paths are tried in order: next to the executable, then a shared folder five levels up,
        // then four levels up. The first file that exists wins, and later paths are not read. A
        // file holding JSON null yields defaults. Malformed JSON throws from Deserialize, and Load
        // does not catch it.
        var candidates = new[]
        {
            Path.Combine(AppContext.BaseDirectory, "dns-config.json"),
            Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "shared", "dns-config.json")),
            Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "shared", "dns-config.json"))
        };

        foreach (var candidate in candidates)
        {
            if (!File.Exists(candidate)) continue;
            return JsonSerializer.Deserialize<DnsConfig>(File.ReadAllText(candidate)) ?? new DnsConfig();
        }

        return new DnsConfig();
    }
}
