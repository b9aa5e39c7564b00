using System.Collections.ObjectModel;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using DDO_Launcher.Models;

namespace DDO_Launcher.Services;

/// <summary>
/// Polls the RPC status endpoint on a 30-second cadence. Each entry has
/// <c>status</c>, <c>result</c>, <c>name</c>, <c>location</c>, <c>players</c>,
/// <c>playersMax</c> and <c>hide</c>; hidden entries are left out.
/// </summary>
public class ServerHealthService
{
    private readonly HttpClient _http;
    private CancellationTokenSource? _cts;

    public ServerHealthService(HttpClient http)
    {
        _http = http;
    }

    public async Task StartPollingAsync(ObservableCollection<ServerStatus> targetCollection)
    {
        // A second call cancels the earlier loop, which stops at its next await, so only one loop
        // keeps filling the collection.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        var token = _cts.Token;

        while (!token.IsCancellationRequested)
        {
            try
            {
                // The token also aborts a request still in flight when polling stops.
                var json = await _http.GetStringAsync(ServerConfig.ServerStatusUrl, token);
                var statuses = JsonSerializer.Deserialize<List<ServerStatus>>(json);

                if (statuses != null)
                {
                    // The collection is bound to the UI and must change on the dispatcher thread.
                    // Invoke blocks this loop until the swap is done.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        targetCollection.Clear();
                        foreach (var s in statuses.Where(s => !s.IsHide))
                            targetCollection.Add(s);
                    });
                }
            }
            catch (TaskCanceledException) when (token.IsCancellationRequested)
            {
                // Cancellation ends the loop; every other error, a timed-out request included, is
                // swallowed below and polling continues.
                break;
            }
            catch
            {
                // Ignore polling errors silently — keep showing the last good list.
            }

            try
            {
                // The 30 seconds count from the end of each request, not from its start.
                await Task.Delay(30_000, token);
            }
            catch (TaskCanceledException)
            {
                break;
            }
        }
    }

    public void StopPolling()
    {
        _cts?.Cancel();
    }
}
