namespace S3BucketClient.Modules.Connections.Infrastructure.Import;

/// <summary>
/// An INI file as the AWS CLI and rclone write it: <c>[section]</c> headers, <c>key = value</c>
/// lines split at the first <c>=</c>, whole-line <c>#</c>/<c>;</c> comments, and the AWS nested
/// form where <c>s3 =</c> is followed by indented <c>key = value</c> lines.
/// </summary>
public sealed class IniDocument
{
    private IniDocument(IReadOnlyList<IniSection> sections) => Sections = sections;

    /// <summary>The sections in file order; a name used twice gives two sections.</summary>
    public IReadOnlyList<IniSection> Sections { get; }

    public static IniDocument Parse(string text)
    {
        var sections = new List<IniSection>();
        IniSection? current = null;
        // The key whose value was left empty: indented lines below it belong to its block.
        string? openBlock = null;

        foreach (var rawLine in text.TrimStart('\uFEFF').Split('\n'))
        {
            var line = rawLine.TrimEnd('\r');
            var trimmed = line.Trim();
            if (trimmed.Length == 0 || trimmed[0] is '#' or ';')
            {
                continue;
            }

            if (trimmed[0] == '[' && trimmed[^1] == ']')
            {
                current = new IniSection(trimmed[1..^1].Trim());
                sections.Add(current);
                openBlock = null;
                continue;
            }

            var equals = trimmed.IndexOf('=');
            if (current is null || equals <= 0)
            {
                continue;
            }

            var key = trimmed[..equals].Trim();
            var value = trimmed[(equals + 1)..].Trim();
            var indented = line.Length > 0 && char.IsWhiteSpace(line[0]);

            if (indented && openBlock is not null)
            {
                current.Nested[openBlock][key] = value;
                continue;
            }

            current.Values[key] = value;
            if (value.Length == 0)
            {
                openBlock = key;
                current.Nested.TryAdd(key, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
            }
            else
            {
                openBlock = null;
            }
        }

        return new IniDocument(sections);
    }
}

/// <summary>One <c>[section]</c>: its values and its nested blocks, keys compared ignoring case.</summary>
public sealed class IniSection(string name)
{
    public string Name { get; } = name;

    public Dictionary<string, string> Values { get; } = new(StringComparer.OrdinalIgnoreCase);

    public Dictionary<string, Dictionary<string, string>> Nested { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The value of a key, or null when the key is absent.</summary>
    public string? Get(string key) => Values.TryGetValue(key, out var value) ? value : null;

    /// <summary>A key inside a nested block such as <c>s3 = / endpoint_url = …</c>.</summary>
    public string? GetNested(string block, string key) =>
        Nested.TryGetValue(block, out var values) && values.TryGetValue(key, out var value) ? value : null;
}
