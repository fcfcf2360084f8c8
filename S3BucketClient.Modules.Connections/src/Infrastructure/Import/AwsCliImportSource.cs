/*
 * Turns the AWS CLI's shared credentials and config files into connection import candidates.
 * ScanDefaultLocations resolves the two file paths, parses the ones that exist and passes them to
 * Build, and ScanFile passes Build a single file whose content was already read. Build merges
 * sections from all files into one record per profile name, then reads each profile's keys, S3
 * endpoint, region and addressing style into a candidate. It also lists the profiles it left out
 * because they get their keys some other way. CanRead is a separate check: it parses content and
 * looks for keys typical of these files.
 */
using S3BucketClient.Modules.Connections.Application.Import;
using S3BucketClient.Modules.Connections.Contracts;

namespace S3BucketClient.Modules.Connections.Infrastructure.Import;

/// <summary>
///     Reads the AWS CLI's shared files —
///     <c>~/.aws/credentials</c> and <c>~/.aws/config</c>.
/// </summary>
internal sealed class AwsCliImportSource : IConnectionImportSource
{
    /// <inheritdoc />
    public ImportSourceKind Kind => ImportSourceKind.AwsCli;

    /// <inheritdoc />
    public ImportScan ScanDefaultLocations(ImportLocations locations)
    {
        // The default directory hangs off the home directory supplied by locations rather than one
        // read here, so the caller decides where scanning starts.
        var directory = Path.Combine(locations.Home, ".aws");

        // The variables replace the path outright rather than joining with it, so a non-empty
        // value short-circuits.
        var credentials = locations.GetEnvironmentVariable("AWS_SHARED_CREDENTIALS_FILE") is { Length: > 0 } envCredentials
                              ? envCredentials
                              : Path.Combine(directory, "credentials");
        var config = locations.GetEnvironmentVariable("AWS_CONFIG_FILE") is { Length: > 0 } envConfig
                         ? envConfig
                         : Path.Combine(directory, "config");

        // Credentials is added before config, and Build keeps the first value it sees, so the
        // credentials file wins when both set the same key.
        var files = new List<(string Path, IniDocument Document)>();
        foreach (var path in new[] { credentials, config })
        {
            // A missing file is left out of files, but Build still receives both paths as
            // searched, so the result shows where it looked.
            if (File.Exists(path))
            {
                files.Add((path, IniDocument.Parse(File.ReadAllText(path))));
            }
        }

        return Build([credentials, config], files);
    }

    /// <inheritdoc />
    public bool CanRead(string path, string content)
    {
        var document = IniDocument.Parse(content);
        // Accepts content where any section has one of three keys; a file holding only `[default]`
        // with `output = json` returns false.
        return document.Sections.Any(section => section.Get("aws_access_key_id") is not null
                                                || section.Get("region") is not null
                                                || section.Get("sso_session") is not null);
    }

    /// <inheritdoc />
    public ImportScan ScanFile(string path, string content)
    {
        return Build([path], [(path, IniDocument.Parse(content))]);
    }

    /// <summary>
    ///     The files merge by profile name; the first file to set a value wins.
    /// </summary>
    private static ImportScan Build(IReadOnlyList<string> searched, IReadOnlyList<(string Path, IniDocument Document)> files)
    {
        // Name → the file it was first seen in, plus its merged values.
        var credentials = new Dictionary<string, (string Path, IniSection Section)>(StringComparer.Ordinal);
        // Keyed by the name after `services `, so `[services my-s3]` is stored as `my-s3`.
        var services = new Dictionary<string, IniSection>(StringComparer.Ordinal);

        foreach (var (path, document) in files)
        {
            foreach (var section in document.Sections)
            {
                if (section.Name.StartsWith("services ", StringComparison.Ordinal))
                {
                    // Plain assignment, so a later file's services section of the same name
                    // replaces an earlier one; this is the reverse of the first-wins merge used
                    // for profiles.
                    services[section.Name["services ".Length..].Trim()] = section;
                    continue;
                }

                // SSO session sections hold shared login settings, not profiles, so they never
                // become candidates.
                if (section.Name.StartsWith("sso-session ", StringComparison.Ordinal))
                {
                    continue;
                }

                // The config writes `[profile dev]`; the credentials file writes `[dev]`.
                var name = section.Name.StartsWith("profile ", StringComparison.Ordinal)
                               ? section.Name["profile ".Length..].Trim()
                               : section.Name;

                // The path kept is the first file the name appeared in; `[dev]` in credentials and
                // `[profile dev]` in config merge under `dev`, with the credentials path.
                if (!credentials.TryGetValue(name, out var existing))
                {
                    existing = (path, new IniSection(name));
                    credentials[name] = existing;
                }

                foreach (var (key, value) in section.Values)
                {
                    // TryAdd keeps the earlier value: `region = us-east-1` in credentials and
                    // `region = eu-west-1` in config leaves `us-east-1`.
                    existing.Section.Values.TryAdd(key, value);
                }

                foreach (var (key, value) in section.Nested)
                {
                    // Merges by top-level nested key only: if the first file already has an `s3`
                    // block, a later file's whole `s3` block is ignored, including settings the
                    // first lacked.
                    existing.Section.Nested.TryAdd(key, value);
                }
            }
        }

        var candidates = new List<ImportCandidate>();
        var skipped = new List<string>();

        // Mapping `default` to the empty string sorts it first; the other profiles follow in
        // case-insensitive order.
        foreach (var (name, (path, profile)) in credentials.OrderBy(
                     pair => pair.Key == "default" ? "" : pair.Key, StringComparer.OrdinalIgnoreCase))
        {
            var accessKey = profile.Get("aws_access_key_id");
            var secretKey = profile.Get("aws_secret_access_key");

            // Profiles other than the default without embedded keys are skipped; those that
            // get their keys from elsewhere are reported.
            var isIndirect = IndirectCredentialKeys.Any(key => profile.Get(key) != null);

            // A profile without an access key is dropped unless it is `default`, which stays so it
            // can fall back to the default credential chain.
            if (accessKey is null && name != "default")
            {
                if (isIndirect)
                {
                    // Only profiles with one of the indirect-credential keys are reported; a
                    // keyless profile without them vanishes silently.
                    skipped.Add(string.Format(Resources.Strings.AwsSsoProfile, name));
                }

                continue;
            }

            // The S3 endpoint is `s3 = / endpoint_url =` nested under the profile;
            // `services =` names a `[services X]` section holding the same setting, and a
            // profile-wide `endpoint_url` is the last fallback.
            string? serviceUrl = profile.GetNested("s3", "endpoint_url");
            if (serviceUrl is null)
            {
                var servicesName = profile.Get("services");
                serviceUrl = servicesName is not null && services.TryGetValue(servicesName, out var servicesSection)
                                 ? servicesSection.GetNested("s3", "endpoint_url")
                                 : null;
                // Fallback order: the profile's own `s3` block, then the named services section,
                // then the profile-wide `endpoint_url`.
                serviceUrl ??= profile.Get("endpoint_url");
            }

            var addressingStyle = profile.GetNested("s3", "addressing_style");

            var classified = EndpointClassifier.Classify(serviceUrl, profile.Get("region"), null, toleratePath: true);

            string? chainHint = null;
            // A session token takes precedence: the temporary-keys hint is shown even when an
            // access key is present, and the default-chain hint appears only for a keyless
            // `default`.
            if (profile.Get("aws_session_token") is not null)
            {
                chainHint = Resources.Strings.AwsTemporaryKeys;
            }
            else if (accessKey is null)
            {
                chainHint = Resources.Strings.AwsDefaultChain;
            }

            // The secret is passed only when an access key exists, so a lone secret never produces
            // a half-filled key pair.
            candidates.Add(new ImportCandidate(
                ImportSourceKind.AwsCli,
                path,
                name == "default" ? Resources.Strings.AwsDefaultProfileName : "AWS " + name,
                classified.Provider,
                classified.ServiceUrl,
                classified.Region,
                "",
                null,
                addressingStyle switch { "path" => true, "virtual" => false, _ => null },
                accessKey,
                accessKey is null ? null : secretKey,
                chainHint,
                false));
        }

        return new ImportScan(ImportSourceKind.AwsCli, searched, files.Select(f => f.Path).ToList(), candidates, skipped);
    }

    /// <summary>
    /// Any one of these keys marks a profile as getting its credentials from elsewhere, which
    /// decides whether a skipped profile is reported.
    /// </summary>
    private static readonly string[] IndirectCredentialKeys =
        ["sso_session", "sso_start_url", "role_arn", "credential_process", "source_profile", "web_identity_token_file"];
}
