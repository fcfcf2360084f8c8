namespace S3BucketClient.Modules.FileSystem.Contracts;

/// <summary>The rules an object's user metadata is held to, shared by every driver.</summary>
public static class ObjectMetadata
{
    /// <summary>The limit on the normalized keys plus the values, counted in characters.</summary>
    public const int MaximumSizeBytes = 2048;

    /// <summary>The prefix user metadata headers carry.</summary>
    public const string HeaderPrefix = "x-amz-meta-";

    // Besides letters and digits, the symbols an HTTP header name may contain.
    private const string KeySymbols = "!#$%&'*+-.^_`|~";

    /// <summary>The key trimmed, lower-cased and with its header prefix taken off.</summary>
    public static string NormalizeKey(string key)
    {
        // Trimming first lets a padded key still have its prefix found. For example, "
        // X-Amz-Meta-Color " becomes "color".
        var trimmed = key.Trim();
        return trimmed.StartsWith(HeaderPrefix, StringComparison.OrdinalIgnoreCase)
            ? trimmed[HeaderPrefix.Length..].ToLowerInvariant()
            : trimmed.ToLowerInvariant();
    }

    /// <summary>Null when the key is one the store will take, otherwise the reason it is not.</summary>
    public static string? ValidateKey(string key) =>
        key.Length == 0 ? Resources.Strings.MetadataKeyEmpty
        : key.All(c => char.IsAsciiLetterOrDigit(c) || KeySymbols.Contains(c)) ? null
        : string.Format(Resources.Strings.MetadataKeyInvalid, key);

    /// <summary>Null when the value is printable ASCII, otherwise the reason it is not.</summary>
    public static string? ValidateValue(string key, string value) =>
        value.All(c => c >= 0x20 && c <= 0x7E) ? null
        : string.Format(Resources.Strings.MetadataValueInvalid, key);

    /// <summary>The given pairs with every key normalized and every value trimmed, validated and checked against the size limit.</summary>
    public static IReadOnlyDictionary<string, string> Normalize(IEnumerable<KeyValuePair<string, string>> metadata)
    {
        // Keys are lower-cased before they reach here, so "Color" and "x-amz-meta-color" collide
        // and are rejected as duplicates.
        Dictionary<string, string> result = new(StringComparer.Ordinal);
        foreach (var (rawKey, rawValue) in metadata)
        {
            var key = NormalizeKey(rawKey);
            var value = rawValue.Trim();
            // Validation sees the normalized key. A key that was only the prefix is reported as
            // empty.
            if ((ValidateKey(key) ?? ValidateValue(key, value)) is { } problem)
                throw new ArgumentException(problem);
            // Two rows for one key is not a set: keeping the last one would save something the dialog never showed.
            if (!result.TryAdd(key, value))
                throw new ArgumentException(string.Format(Resources.Strings.MetadataKeyDuplicate, key));
        }
        // The limit applies to the whole set after normalization, with no prefix counted.
        var sent = SizeInBytes(result);
        if (sent > MaximumSizeBytes)
            throw new ArgumentException(string.Format(Resources.Strings.MetadataTooLarge, sent, MaximumSizeBytes));
        return result;
    }

    /// <summary>
    /// Counts UTF-16 chars. Pairs that passed validation are all ASCII, so this equals their byte
    /// count. For example, "color" and "red" count 8.
    /// </summary>
    public static int SizeInBytes(IEnumerable<KeyValuePair<string, string>> metadata) =>
        metadata.Sum(pair => pair.Key.Length + pair.Value.Length);
}
