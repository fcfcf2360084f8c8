using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Evnolix.Licensing.Identity;

/// <summary>
/// MachineId is the SHA-256 of the configured salt and the operating system's machine id, so it is
/// stable across runs and differs between products.
/// </summary>
internal sealed class ClientIdentityProvider : IClientIdentityProvider
{
    public ClientIdentityProvider(LicensingOptions options)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(options.MachineIdSalt + ReadOsMachineId()));
        MachineId = Convert.ToHexStringLower(hash);
    }

    public string MachineId { get; }

    public string MachineName => Environment.MachineName;

    public string AppVersion =>
        Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? Assembly.GetEntryAssembly()?.GetName().Version?.ToString()
        ?? "0.0.0";

    public string Platform => RuntimeInformation.RuntimeIdentifier;

    private static string ReadOsMachineId()
    {
        try
        {
            if (OperatingSystem.IsLinux())
            {
                foreach (var path in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
                {
                    if (File.Exists(path) && File.ReadAllText(path).Trim() is { Length: > 0 } id)
                    {
                        return id;
                    }
                }
            }
            else if (OperatingSystem.IsWindows())
            {
                if (Microsoft.Win32.Registry.GetValue(
                        @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) is string guid)
                {
                    return guid;
                }
            }
            else if (OperatingSystem.IsMacOS())
            {
                using var process = System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo("ioreg", "-rd1 -c IOPlatformExpertDevice")
                    {
                        RedirectStandardOutput = true,
                        UseShellExecute = false
                    });
                var output = process?.StandardOutput.ReadToEnd() ?? string.Empty;
                process?.WaitForExit();
                var line = output.Split('\n').FirstOrDefault(l => l.Contains("IOPlatformUUID", StringComparison.Ordinal));
                if (line?.Split('"') is { Length: >= 4 } parts)
                {
                    return parts[3];
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                                              or System.ComponentModel.Win32Exception or System.Security.SecurityException)
        {
            // Fall back to the machine name below.
        }

        return Environment.MachineName;
    }
}
