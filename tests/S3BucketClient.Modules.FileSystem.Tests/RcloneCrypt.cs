using System.Diagnostics;

namespace S3BucketClient.Modules.FileSystem.Tests;

/// <summary>Debian's rclone with a crypt remote named "secret" over a local folder, configured through the environment.</summary>
internal sealed class RcloneCrypt(string directory, string password, string filenameEncryption = "standard")
{
    public async Task<byte[]> CatAsync(string path) => await RunAsync(["cat", "secret:" + path], null);

    public async Task WriteAsync(string path, byte[] content) => await RunAsync(["rcat", "secret:" + path], content);

    public static async Task<string> ObscureAsync(string value)
        => System.Text.Encoding.UTF8.GetString(await RunRawAsync(["obscure", value], null, new Dictionary<string, string>())).Trim();

    private async Task<byte[]> RunAsync(string[] arguments, byte[]? input)
    {
        var environment = new Dictionary<string, string>
        {
            ["RCLONE_CONFIG_SECRET_TYPE"] = "crypt",
            ["RCLONE_CONFIG_SECRET_REMOTE"] = directory,
            ["RCLONE_CONFIG_SECRET_PASSWORD"] = await ObscureAsync(password),
            ["RCLONE_CONFIG_SECRET_FILENAME_ENCRYPTION"] = filenameEncryption,
            ["RCLONE_CONFIG_SECRET_DIRECTORY_NAME_ENCRYPTION"] = "true",
        };
        return await RunRawAsync(arguments, input, environment);
    }

    private static async Task<byte[]> RunRawAsync(string[] arguments, byte[]? input, Dictionary<string, string> environment)
    {
        var info = new ProcessStartInfo("rclone")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        foreach (var argument in arguments)
            info.ArgumentList.Add(argument);
        info.Environment["RCLONE_CONFIG"] = Path.Combine(Path.GetTempPath(), "s3bc-fs-tests", "empty-rclone.conf");
        foreach (var (name, value) in environment)
            info.Environment[name] = value;

        using var process = Process.Start(info)!;
        var errors = process.StandardError.ReadToEndAsync();
        using var output = new MemoryStream();
        var copy = process.StandardOutput.BaseStream.CopyToAsync(output);
        if (input is not null)
            await process.StandardInput.BaseStream.WriteAsync(input);
        process.StandardInput.Close();
        await copy;
        await process.WaitForExitAsync();
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"rclone {string.Join(' ', arguments)} failed: {await errors}");
        return output.ToArray();
    }
}
