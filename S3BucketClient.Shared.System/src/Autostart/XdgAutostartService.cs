using System.Text;

namespace S3BucketClient.Shared.System.Autostart;

/// <summary>
/// The freedesktop autostart entry <c>$XDG_CONFIG_HOME/autostart/S3BucketClient.desktop</c> (default
/// <c>~/.config</c>). Enabled means the entry exists and is not hidden.
/// </summary>
internal sealed class XdgAutostartService : IAutostartService
{
    private const string EntryFileName = "S3BucketClient.desktop";

    public async Task<bool> IsEnabledAsync()
    {
        var path = EntryPath();
        if (!File.Exists(path))
        {
            return false;
        }

        var lines = await File.ReadAllLinesAsync(path).ConfigureAwait(false);
        return !lines.Any(line => line.Replace(" ", "").Equals("Hidden=true", StringComparison.OrdinalIgnoreCase));
    }

    public async Task EnableAsync()
    {
        var path = EntryPath();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var entry = new StringBuilder()
            .AppendLine("[Desktop Entry]")
            .AppendLine("Type=Application")
            .AppendLine("Name=S3 Bucket Client")
            .AppendLine("Exec=" + string.Join(' ', Command().Select(Quote)))
            .AppendLine("X-GNOME-Autostart-enabled=true")
            .ToString();
        await File.WriteAllTextAsync(path, entry).ConfigureAwait(false);
    }

    public Task DisableAsync()
    {
        File.Delete(EntryPath());
        return Task.CompletedTask;
    }

    private static string EntryPath()
    {
        var configHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        if (string.IsNullOrEmpty(configHome))
        {
            configHome = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
        }

        return Path.Combine(configHome, "autostart", EntryFileName);
    }

    /// <summary>This program and the tray flag; run through <c>dotnet</c>, the program's assembly follows the host.</summary>
    private static IEnumerable<string> Command()
    {
        var processPath = Environment.ProcessPath ?? throw new InvalidOperationException("The program's path is unknown.");
        yield return processPath;
        if (Path.GetFileNameWithoutExtension(processPath) == "dotnet"
            && global::System.Reflection.Assembly.GetEntryAssembly()?.Location is { Length: > 0 } assemblyPath)
        {
            yield return assemblyPath;
        }

        yield return AutostartArguments.StartInTray;
    }

    /// <summary>Quotes an Exec argument as the desktop entry specification asks.</summary>
    private static string Quote(string argument)
    {
        if (argument.All(c => char.IsLetterOrDigit(c) || "-_./".Contains(c)))
        {
            return argument;
        }

        var escaped = new StringBuilder("\"");
        foreach (var c in argument)
        {
            if (c is '"' or '`' or '$' or '\\')
            {
                escaped.Append('\\');
            }

            escaped.Append(c);
        }

        return escaped.Append('"').ToString().Replace("%", "%%");
    }
}
