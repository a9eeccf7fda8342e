/*
 * Reports serial ports appearing and disappearing on Windows. Start snapshots the port names and
 * starts a WMI watcher for device arrival and removal. Each event re-reads the names under a
 * one-slot semaphore and diffs them against the snapshot. It raises PortRemoved and then PortAdded
 * for each changed name. A caller's delegate suppresses this during a manual scan, and Dispose
 * sets a flag that later events check first.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Management; // Required for WMI watcher
using System.Runtime.Versioning;
using System.Threading.Tasks;
using Core.Utils;

namespace Core.Services;

[SupportedOSPlatform("windows")]
public class AutoPortScannerService : IDisposable
{
    private ManagementEventWatcher? _deviceWatcher;
    private bool _isWatching;

    /// <summary>
    /// Volatile because WMI events read it on other threads while Dispose sets it.
    /// </summary>
    private volatile bool _disposed;
    private readonly Func<bool> _isManualScanInProgress;

    public event Action<string>? PortAdded;
    public event Action<string>? PortRemoved;

    /// <summary>
    /// Port names as of the last diff; Start replaces it with a fresh snapshot, while Stop leaves
    /// it as is.
    /// </summary>
    private HashSet<string> _knownPorts = new();
    private readonly System.Threading.SemaphoreSlim _scanLock = new(1, 1);

    /// <summary>
    /// Construct the service with a delegate that returns true when a manual scan is running.
    /// While the delegate returns true, hardware events are skipped here.
    /// </summary>
    public AutoPortScannerService(Func<bool> isManualScanInProgress)
    {
        _isManualScanInProgress = isManualScanInProgress;
    }

    public void Start()
    {
        if (_isWatching) return;
        
        AppLogger.Info("Starting WMI Hardware Device Watcher...");
        
        _knownPorts = new HashSet<string>(SerialPort.GetPortNames());

        // Listen for device arrival (2) and removal (3) events
        var query = new WqlEventQuery("SELECT * FROM Win32_DeviceChangeEvent WHERE EventType = 2 OR EventType = 3");
        
        _deviceWatcher = new ManagementEventWatcher(query);
        // The async lambda's task is returned to nobody, so HandleHardwareChange catches every
        // exception itself rather than letting one escape the WMI callback.
        _deviceWatcher.EventArrived += async (s, e) => await HandleHardwareChange();
        _deviceWatcher.Start();
        _isWatching = true;
    }

    public void Stop()
    {
        if (!_isWatching) return;

        AppLogger.Info("Stopping WMI Hardware Device Watcher...");

        if (_deviceWatcher != null)
        {
            try
            {
                _deviceWatcher.Stop();
                _deviceWatcher.Dispose();
            }
            catch (Exception ex)
            {
                AppLogger.Warning($"Error disposing WMI watcher: {ex.Message}");
            }
            _deviceWatcher = null;
        }

        _isWatching = false;
    }

    private async Task HandleHardwareChange()
    {
        try
        {
            if (_disposed) return;

            // Skipped events are not lost: _knownPorts keeps its old contents, so the next event's
            // diff also reports changes made during the manual scan.
            if (_isManualScanInProgress != null && _isManualScanInProgress())
            {
                return; 
            }

            // Serialises overlapping events so two diffs never read and update _knownPorts at
            // once; subscribers run while this lock is held.
            await _scanLock.WaitAsync();
            try
            {
                // Wait 50ms for the OS registry to update so SerialPort.GetPortNames() is accurate
                await Task.Delay(50); 
                
                var currentPorts = new HashSet<string>(SerialPort.GetPortNames());
                
                // Example: known {COM3, COM4} and current {COM4, COM5} give removed [COM3] and
                // added [COM5], so COM3's removal is raised before COM5's arrival.
                var removedPorts = _knownPorts.Except(currentPorts).ToList();
                var addedPorts = currentPorts.Except(_knownPorts).ToList();

                foreach (var port in removedPorts)
                {
                    if (_knownPorts.Contains(port))
                    {
                        AppLogger.Info($"Device Removed: {port}");
                        _knownPorts.Remove(port);
                        PortRemoved?.Invoke(port);
                    }
                }

                foreach (var port in addedPorts)
                {
                    if (!_knownPorts.Contains(port))
                    {
                        AppLogger.Info($"Device Inserted: {port}");
                        _knownPorts.Add(port);
                        PortAdded?.Invoke(port);
                    }
                }
            }
            finally
            {
                // Dispose may already have disposed the semaphore while this event was running, so
                // Release can throw and is ignored.
                try { _scanLock.Release(); }
                catch (ObjectDisposedException) { }
            }
        }
        catch (ObjectDisposedException) { /* Ignore if the app is closing */ }
        catch (Exception ex) 
        { 
            AppLogger.Error("AutoScan WMI Event Error", ex); 
        }
    }

    public void Dispose()
    {
        _disposed = true;
        Stop();
        _scanLock?.Dispose();
        GC.SuppressFinalize(this);
    }
}
