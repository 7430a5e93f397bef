/*
 * Main window that shows whether the DNS override is active and lets the user toggle it or test
 * name resolution. The constructor loads the config, builds one DnsManager around it, shows the
 * disclaimer and reads the current state. Both button handlers share the _busy flag, so only one
 * operation runs at a time. Results and exception messages are shown in MessageText.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace SelsaRix;

public partial class MainWindow : Window
{
    private readonly DnsConfig _config;
    private readonly DnsManager _dns;
    /// <summary>
    /// Shared by both handlers. Each handler disables only its own button, so this flag is what
    /// stops the other button from starting a second operation.
    /// </summary>
    private bool _busy;

    public MainWindow()
    {
        InitializeComponent();
        _config = DnsConfig.Load();
        _dns = new DnsManager(_config);
        MessageText.Text = _config.Disclaimer;
        RefreshStatus();
    }

    /// <summary>
    /// Re-reads the live adapter state, so the label, colours and button text always follow the
    /// actual DNS settings rather than the last action.
    /// </summary>
    private void RefreshStatus()
    {
        var active = _dns.IsSelsaRixActive();
        StatusText.Text = active ? "Status: Active" : "Status: Inactive";
        StatusText.Foreground = new SolidColorBrush(active ? Color.FromRgb(15, 157, 88) : Color.FromRgb(95, 99, 104));
        ToggleButton.Content = active ? "Disable SelsaRix" : "Enable SelsaRix";
        ToggleButton.Background = new SolidColorBrush(active ? Color.FromRgb(217, 48, 37) : Color.FromRgb(11, 95, 255));
    }

    private async void ToggleButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        _busy = true;
        ToggleButton.IsEnabled = false;

        try
        {
            // The direction is chosen from the current adapter state at click time, not from the
            // button label.
            if (_dns.IsSelsaRixActive())
            {
                MessageText.Text = "Restoring automatic DNS…";
                await _dns.DisableAsync();
                MessageText.Text = "SelsaRix disabled. Adapters restored to automatic DNS.";
            }
            else
            {
                MessageText.Text = "Administrator permission required…";
                await _dns.EnableAsync();
                MessageText.Text = "SelsaRix enabled.";
            }
        }
        catch (Exception ex)
        {
            MessageText.Text = ex.Message;
        }
        finally
        {
            // Runs even after a failure or a declined prompt, so the display shows whatever state
            // the adapters actually ended up in.
            RefreshStatus();
            ToggleButton.IsEnabled = true;
            _busy = false;
        }
    }

    private async void CheckButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        _busy = true;
        CheckButton.IsEnabled = false;
        MessageText.Text = "Checking…";

        try
        {
            var ok = await _dns.CheckConnectionAsync();
            MessageText.Text = ok ? "SelsaRix is reachable" : "Could not verify SelsaRix";
        }
        catch (Exception ex)
        {
            MessageText.Text = ex.Message;
        }
        finally
        {
            CheckButton.IsEnabled = true;
            _busy = false;
        }
    }

    private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        // UseShellExecute lets the system's default handler open the link. Marking the event
        // handled stops WPF from navigating itself.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        e.Handled = true;
    }
}
