/*
 * EnsureStartedAsync returns at once if the relay already answers; otherwise it launches a local
 * relay process when the URL is loopback and a command is set, then polls health until it answers
 * or 15 s pass. The process handle is static, so a relay still running from an earlier call is
 * reused instead of launched again.
 */
using System.Diagnostics;
using System.Net.Http;

namespace LiveCoachAnchorClient.Services;

/// <summary>
/// Makes sure the coach relay answers /health; a loopback relay is started from
/// LIVECOACH_RELAY_COMMAND when it does not.
/// </summary>
public static class LocalRelayProcessSupervisor
{
    /// <summary>
    /// Each health probe gives up after 3 s.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(3) };
    private static Process? relayProcess;

    public static async Task EnsureStartedAsync(string relayUrl, string? relayKey, CancellationToken cancellationToken = default)
    {
        if (await IsHealthyAsync(relayUrl, cancellationToken)) return;
        var command = Environment.GetEnvironmentVariable("LIVECOACH_RELAY_COMMAND");
        if (!Uri.TryCreate(relayUrl, UriKind.Absolute, out var uri) || !uri.IsLoopback || string.IsNullOrWhiteSpace(command))
        {
            throw new InvalidOperationException($"Relay 不可用：{relayUrl}");
        }
        if (relayProcess is null || relayProcess.HasExited)
        {
            relayProcess = string.IsNullOrWhiteSpace(relayKey)
                ? ExternalCommand.Start(command, "--urls", relayUrl)
                : ExternalCommand.Start(command, "--urls", relayUrl, "--key", relayKey);
        }
        // Polls every 300 ms plus request time, so at most about 50 probes before the timeout.
        var deadline = DateTime.UtcNow.AddSeconds(15);
        while (DateTime.UtcNow < deadline)
        {
            await Task.Delay(300, cancellationToken);
            if (await IsHealthyAsync(relayUrl, cancellationToken)) return;
        }
        throw new TimeoutException($"本机 Relay 15 秒内未就绪：{relayUrl}");
    }

    private static async Task<bool> IsHealthyAsync(string relayUrl, CancellationToken cancellationToken)
    {
        try
        {
            using var response = await Http.GetAsync($"{relayUrl}/health", cancellationToken);
            return response.IsSuccessStatusCode;
        }
        catch (HttpRequestException)
        {
            return false;
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // A 3 s client timeout counts as unhealthy, while cancellation by the caller
            // propagates.
            return false;
        }
    }
}
