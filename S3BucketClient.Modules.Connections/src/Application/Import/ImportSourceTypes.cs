namespace S3BucketClient.Modules.Connections.Application.Import;

/// <summary>The applications connections can be imported from.</summary>
public enum ImportSourceKind
{
    AwsCli,
    Rclone,
    Cyberduck,
    S3Browser,
    FileZilla,
}

/// <summary>How an import candidate signs in, and whether its secret came along.</summary>
public enum ImportCredentials
{
    DefaultChain,
    AccessKey,
    SecretMissing,
    KeysMissing,
    Password,
    PasswordMissing,
    NoPassword,
}

/// <summary>One application whose saved connections can be read.</summary>
public interface IConnectionImportSource
{
    ImportSourceKind Kind { get; }

    /// <summary>Reads the application's files from where it keeps them.</summary>
    ImportScan ScanDefaultLocations(ImportLocations locations);

    /// <summary>Whether a file the user picked is one of this application's.</summary>
    bool CanRead(string path, string content);

    ImportScan ScanFile(string path, string content);
}

/// <summary>
/// The folders and environment the import sources look in. The real ones come from
/// <see cref="FromEnvironment"/>; another home (a test's) can be handed in.
/// </summary>
public sealed class ImportLocations(
    string home,
    string roamingAppData,
    string localAppData,
    string xdgConfigHome,
    Func<string, string?> getEnvironmentVariable)
{
    public string Home { get; } = home;
    public string RoamingAppData { get; } = roamingAppData;
    public string LocalAppData { get; } = localAppData;
    public string XdgConfigHome { get; } = xdgConfigHome;

    public string? GetEnvironmentVariable(string name) => getEnvironmentVariable(name);

    public static ImportLocations FromEnvironment()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var xdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        return new ImportLocations(
            home,
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            string.IsNullOrEmpty(xdg) ? Path.Combine(home, ".config") : xdg,
            Environment.GetEnvironmentVariable);
    }
}
