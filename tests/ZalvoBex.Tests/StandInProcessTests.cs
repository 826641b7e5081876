using System.Net;
using System.Net.Sockets;
using LiveCoachAnchorClient.Services;

namespace ZalvoBex.Tests;

/// <summary>
/// The app's supervisors starting the stand-ins from the settings a user sets. Serial, since
/// they change the process environment.
/// </summary>
public class StandInProcessTests
{
    private static readonly string StandIns = Path.Combine(
        AppContext.BaseDirectory.Replace(Path.Combine("tests", "ZalvoBex.Tests"), Path.Combine("stubs", "LocalStandIns")), "LocalStandIns.dll");

    private static string FreeLoopbackUrl()
    {
        // Port 0 lets the operating system choose an unused port; disposing the listener on return
        // frees it for the relay.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
    }

    [Fact]
    public async Task RelayIsStartedFromCommandWhenHealthFails()
    {
        var url = FreeLoopbackUrl();
        try
        {
            Environment.SetEnvironmentVariable("LIVECOACH_RELAY_COMMAND", null);
            // With no relay command set and nothing healthy at the url, starting is expected to
            // throw.
            await Assert.ThrowsAsync<InvalidOperationException>(() => LocalRelayProcessSupervisor.EnsureStartedAsync(url, ""));

            // timeout ends the relay after the test.
            Environment.SetEnvironmentVariable("LIVECOACH_RELAY_COMMAND", $"timeout 25 dotnet \"{StandIns}\" relay");
            await LocalRelayProcessSupervisor.EnsureStartedAsync(url, "k");
            using var http = new HttpClient();
            // The request sends no credentials, so a 401 shows that a relay is answering at the
            // url and checks access.
            Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync($"{url}/api/coach/latest?room=demo")).StatusCode);
        }
        finally
        {
            Environment.SetEnvironmentVariable("LIVECOACH_RELAY_COMMAND", null);
        }
    }

    [Fact]
    public async Task AnalysisEngineRunsAndReportsHeartbeat()
    {
        var folder = Directory.CreateTempSubdirectory("zalvobex-").FullName;
        var engine = new LocalAnalysisEngine(Path.Combine(folder, "capture-health.json"));
        try
        {
            Environment.SetEnvironmentVariable("LIVECOACH_ANALYSIS_ENGINE_COMMAND", null);
            engine.Start();
            // Without a command no process starts, and the status names the missing variable.
            Assert.Equal(0, engine.ProcessId);
            Assert.Contains("LIVECOACH_ANALYSIS_ENGINE_COMMAND", engine.Status);

            Environment.SetEnvironmentVariable("LIVECOACH_ANALYSIS_ENGINE_COMMAND", $"dotnet \"{StandIns}\" engine");
            engine.Start();
            Assert.True(engine.ProcessId > 0);
            // Polls up to 100 times at 100 ms, about ten seconds, for the engine's first
            // heartbeat.
            for (var wait = 0; wait < 100 && !engine.ReadCaptureHealth().StatusFresh; wait++) await Task.Delay(100);
            var health = engine.ReadCaptureHealth();
            Assert.True(health.StatusFresh);
            Assert.False(health.CaptureSucceeded || health.AudioFresh);
        }
        finally
        {
            engine.Stop();
            Environment.SetEnvironmentVariable("LIVECOACH_ANALYSIS_ENGINE_COMMAND", null);
            Directory.Delete(folder, true);
        }
        // After Stop the process id goes back to 0.
        Assert.Equal(0, engine.ProcessId);
    }
}
