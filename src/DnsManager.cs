/*
 * Switches the system DNS resolver on every active hardware adapter to the configured addresses
 * and back, and reports whether that setting is in effect. Enabling and disabling build a
 * PowerShell script, write it to a temporary file and run it elevated. The caller waits for the
 * script to exit and gets an exception on failure. Detection reads adapter DNS lists directly,
 * with no elevation. The connectivity check only resolves the configured host through whatever
 * resolver the system currently uses.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SelsaRix;

public sealed class DnsManager
{
    private readonly DnsConfig _config;

    public DnsManager(DnsConfig config)
    {
        _config = config;
    }

    /// <summary>
    /// Counts as active as soon as any adapter that is up and not loopback or tunnel lists
    /// PrimaryIPv4 among its IPv4 DNS servers. The test is an exact string comparison, and
    /// SecondaryIPv4 is not consulted.
    /// </summary>
    public bool IsSelsaRixActive()
    {
        foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (adapter.OperationalStatus != OperationalStatus.Up) continue;
            if (adapter.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel) continue;

            var properties = adapter.GetIPProperties();
            foreach (var ip in properties.DnsAddresses)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork && ip.ToString() == _config.PrimaryIPv4)
                    return true;
            }
        }

        return false;
    }

    public Task EnableAsync()
    {
        return RunElevatedPowerShellAsync(BuildEnableScript());
    }

    public Task DisableAsync()
    {
        return RunElevatedPowerShellAsync(BuildDisableScript());
    }

    public async Task<bool> CheckConnectionAsync()
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            // The token cancels the lookup after 8 seconds. Cancellation and every other exception
            // are caught below and reported as false.
            var addresses = await Dns.GetHostAddressesAsync(_config.CheckHost, cts.Token);
            return addresses.Length > 0;
        }
        catch
        {
            return false;
        }
    }

    private string BuildEnableScript()
    {
        var primary = Escape(_config.PrimaryIPv4);
        // A blank SecondaryIPv4 falls back to the primary. In the script, Select-Object -Unique
        // then collapses equal entries, so with the defaults each adapter gets a single server.
        // Doubled braces in this interpolated string produce literal PowerShell script-block
        // braces.
        var secondary = Escape(string.IsNullOrWhiteSpace(_config.SecondaryIPv4) ? _config.PrimaryIPv4 : _config.SecondaryIPv4);
        return $@"$ErrorActionPreference = 'Stop'
$servers = @('{primary}','{secondary}') | Select-Object -Unique
Get-NetAdapter | Where-Object {{ $_.Status -eq 'Up' -and $_.HardwareInterface -eq $true }} | ForEach-Object {{
  Set-DnsClientServerAddress -InterfaceIndex $_.ifIndex -ServerAddresses $servers
}}
Clear-DnsClientCache";
    }

    private static string BuildDisableScript()
    {
        // -ResetServerAddresses puts adapters back to automatically assigned DNS.
        // ErrorActionPreference 'Stop' makes any failing cmdlet end the script with a nonzero exit
        // code, which the caller turns into an exception. Clearing the cache drops answers
        // obtained from the previous servers.
        return @"$ErrorActionPreference = 'Stop'
Get-NetAdapter | Where-Object { $_.Status -eq 'Up' -and $_.HardwareInterface -eq $true } | ForEach-Object {
  Set-DnsClientServerAddress -InterfaceIndex $_.ifIndex -ResetServerAddresses
}
Clear-DnsClientCache";
    }

    /// <summary>
    /// Values go inside single-quoted PowerShell literals, where a quote is escaped by doubling it.
    /// PowerShell also treats the typographic single quotes as quote characters, so those are
    /// doubled too.
    /// </summary>
    private static string Escape(string value) => value
        .Replace("'", "''")
        .Replace("\u2018", "\u2018\u2018")
        .Replace("\u2019", "\u2019\u2019")
        .Replace("\u201A", "\u201A\u201A")
        .Replace("\u201B", "\u201B\u201B");

    private static async Task RunElevatedPowerShellAsync(string script)
    {
        var temp = Path.Combine(Path.GetTempPath(), $"selsarix-{Guid.NewGuid():N}.ps1");
        await File.WriteAllTextAsync(temp, script, Encoding.UTF8);

        try
        {
            // Verb runas only works with UseShellExecute, and it raises the elevation prompt. A
            // declined prompt surfaces as an exception from Process.Start, not as an exit code.
            var startInfo = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = $"-NoProfile -ExecutionPolicy Bypass -File \"{temp}\"",
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden
            };

            using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("Could not start elevated PowerShell.");
            await process.WaitForExitAsync();
            if (process.ExitCode != 0)
                throw new InvalidOperationException("DNS change failed or was cancelled. Administrator permission is required.");
        }
        finally
        {
            // The temporary script is removed whether or not the run succeeded, and a failed
            // delete is ignored.
            try { File.Delete(temp); } catch { }
        }
    }
}
