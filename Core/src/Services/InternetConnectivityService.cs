using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Core.Utils;
using System.Timers;

namespace Core.Services;

public partial class InternetConnectivityService : ObservableObject, IDisposable
{
    private readonly System.Timers.Timer _debounceTimer;

    [ObservableProperty]
    private bool _isInternetAvailable;

    public InternetConnectivityService()
    {
        _isInternetAvailable = CheckConnection();
        
        // 1 second debounce prevents polling loops while keeping UI very responsive
        _debounceTimer = new System.Timers.Timer(1000);
        _debounceTimer.AutoReset = false; 
        _debounceTimer.Elapsed += (s, e) => IsInternetAvailable = CheckConnection();

        NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
        NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
    }

    private void OnNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e)
    {
        if (!e.IsAvailable)
        {
            _debounceTimer.Stop();
            IsInternetAvailable = false;
            AppLogger.Info("Network adapter disabled. Internet set to False immediately.");
        }
        else
        {
            RestartDebounce();
        }
    }

    private void OnNetworkAddressChanged(object? sender, EventArgs e) => RestartDebounce();

    private void RestartDebounce()
    {
        _debounceTimer.Stop();
        _debounceTimer.Start();
    }

    public bool CheckConnection()
    {
        // 1. Fast OS-level check: Is the cable plugged in?
        if (!HasValidPhysicalConnection())
        {
            return false;
        }

        // 2. Real-world check: Can we actually talk to the internet?
        // We attempt to connect to Cloudflare's DNS server (1.1.1.1) on port 53, or to the host:port
        // that the environment variable CYVIVAN_CONNECTIVITY_PROBE names.
        try
        {
            string[] probe = (Environment.GetEnvironmentVariable("CYVIVAN_CONNECTIVITY_PROBE") ?? "1.1.1.1:53").Split(':');
            using var tcpClient = new TcpClient();
            var result = tcpClient.BeginConnect(probe[0], int.Parse(probe[1]), null, null);
            
            // Wait up to 2 seconds for a response. 
            // If the router is plugged in but there is no internet, this will fail.
            var success = result.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(2));
            
            if (!success)
            {
                return false; // Timeout reached, internet is essentially down
            }

            tcpClient.EndConnect(result);
            return true; // We reached Cloudflare!
        }
        catch (Exception)
        {
            return false; // DNS/Routing failure
        }
    }

    /// <summary>
    /// Checks if any operational Ethernet or WiFi adapter has a valid gateway IP.
    /// </summary>
    private bool HasValidPhysicalConnection()
    {
        if (!NetworkInterface.GetIsNetworkAvailable()) return false;

        foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
        {
            // Focus on actual ports (Ethernet cables/Wi-Fi), ignoring internal software adapters
            if (ni.NetworkInterfaceType == NetworkInterfaceType.Ethernet || 
                ni.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
            {
                if (ni.OperationalStatus == OperationalStatus.Up)
                {
                    var props = ni.GetIPProperties();
                    // If it is Up but has no Gateway, it is a disconnected cable
                    if (props.GatewayAddresses.Count > 0)
                    {
                        return true;
                    }
                }
            }
        }
        return false;
    }

    public void Dispose()
    {
        _debounceTimer.Dispose();
        NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
        NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
    }
}
