using System.Diagnostics;
using System.Text.RegularExpressions;

namespace LiveCoachAnchorClient.Services;

internal static partial class ExternalCommand
{
    /// <summary>
    /// Starts a command line from a setting ("program arg …", double quotes group words) with
    /// more arguments after its own.
    /// </summary>
    public static Process Start(string commandLine, params string[] extraArguments)
    {
        var words = Words().Matches(commandLine).Select(match => match.Value.Trim('"')).ToList();
        var info = new ProcessStartInfo(words[0]) { UseShellExecute = false, CreateNoWindow = true };
        foreach (var argument in words.Skip(1).Concat(extraArguments)) info.ArgumentList.Add(argument);
        return Process.Start(info) ?? throw new InvalidOperationException($"无法启动：{words[0]}");
    }

    [GeneratedRegex("\"[^\"]*\"|\\S+")]
    private static partial Regex Words();
}
