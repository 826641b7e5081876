// Stand-in for the capture engine (the program that captures the live console's sound and
// picture). It captures nothing: every second it rewrites the status file with its heartbeat
// alone, so the app sees a running engine that has no audio or picture yet.
using System.Text.Json;

namespace LocalStandIns;

public static class CaptureEngineStandIn
{
    public static async Task<int> RunAsync(string[] args)
    {
        var index = Array.IndexOf(args, "--status-file");
        if (index < 0 || index + 1 >= args.Length)
        {
            Console.Error.WriteLine("engine needs --status-file F");
            return 2;
        }
        var file = Path.GetFullPath(args[index + 1]);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        while (true)
        {
            var status = new Dictionary<string, object>
            {
                ["written_at_ms"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                ["selected_window_title"] = "",
                ["capture_succeeded"] = false
            };
            // Written aside and moved in, so a reader never sees half a file.
            await File.WriteAllTextAsync(file + ".tmp", JsonSerializer.Serialize(status));
            File.Move(file + ".tmp", file, overwrite: true);
            await Task.Delay(TimeSpan.FromSeconds(1));
        }
    }
}
