using System.Diagnostics;
using S3BucketClient.Shared.Cryptography;

namespace S3BucketClient.Shared.Cryptography.Tests;

/// <summary>Runs Debian's rclone, the reference the crypt tests compare against.</summary>
internal static class Rclone
{
    public static (int ExitCode, string Output) TryRun(params string[] arguments)
    {
        var start = new ProcessStartInfo("rclone")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        process.WaitForExit();
        return (process.ExitCode, process.ExitCode == 0 ? output.Result : error.Result);
    }

    public static string Run(params string[] arguments)
    {
        var (exitCode, output) = TryRun(arguments);
        Assert.True(exitCode == 0, $"rclone {string.Join(' ', arguments)} failed: {output}");
        return output;
    }

    /// <summary>rclone's own obscuring of a config password.</summary>
    public static string Obscure(string value) => Run("obscure", value).Trim();
}

/// <summary>
/// An rclone crypt remote over a temporary local folder: files are made through rclone and the folder shows the
/// names rclone encrypted.
/// </summary>
internal sealed class CryptRemote : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("s3bc-crypt-").FullName;
    private readonly string _config;
    private readonly string _password;
    private readonly string? _salt;

    public CryptRemote(string password, string? salt, string nameMode, string nameEncoding = "base32",
        bool encryptDirectoryNames = true)
    {
        _password = password;
        _salt = salt;
        Base = Directory.CreateDirectory(Path.Combine(_root, "base")).FullName;
        _config = Path.Combine(_root, "rclone.conf");
        var lines = new List<string>
        {
            "[c]",
            "type = crypt",
            $"remote = {Base}",
            $"password = {Rclone.Obscure(password)}",
            $"filename_encryption = {nameMode}",
            $"filename_encoding = {nameEncoding}",
            $"directory_name_encryption = {(encryptDirectoryNames ? "true" : "false")}",
        };
        if (salt is not null) lines.Add($"password2 = {Rclone.Obscure(salt)}");
        File.WriteAllLines(_config, lines);
    }

    /// <summary>The folder under the crypt remote.</summary>
    public string Base { get; }

    /// <summary>A name cipher with the same keys and settings as the remote.</summary>
    public RcloneNameCipher Cipher(RcloneCryptSettings settings) =>
        new(RcloneCryptKeys.Derive(_password, _salt), settings);

    /// <summary>Creates an empty file through the crypt remote.</summary>
    public void Touch(string path) => Rclone.Run("--config", _config, "touch", "c:" + path);

    /// <summary>What rclone lists through the crypt remote.</summary>
    public string[] ListDecrypted() => Lines(Rclone.Run("--config", _config, "lsf", "-R", "c:"));

    /// <summary>What the folder under the remote holds: directories end in "/".</summary>
    public string[] ListRaw() => Lines(Rclone.Run("--config", _config, "lsf", "-R", Base));

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private static string[] Lines(string output) =>
        output.Split('\n', StringSplitOptions.RemoveEmptyEntries).Order(StringComparer.Ordinal).ToArray();
}
