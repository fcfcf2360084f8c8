using System.Text.Json.Serialization;

namespace S3BucketClient.Modules.Connections.Contracts;

/// <summary>Strongly typed identifier for a saved bucket connection.</summary>
public readonly struct BucketConnectionId : IEquatable<BucketConnectionId>
{
    /// <summary>The underlying identifier value.</summary>
    public Guid Value { get; }

    /// <summary>Initializes a new id; reserved for internal/factory use.</summary>
    /// <param name="value">The underlying GUID; Guid.Empty is rejected.</param>
    [JsonConstructor]
    private BucketConnectionId(Guid value)
    {
        // Because this constructor is also the JSON constructor, stored ids holding Guid.Empty
        // fail to load, just as they fail through From. A default(BucketConnectionId) never runs
        // this check, so its Value is still Guid.Empty.
        if (value == Guid.Empty)
            throw new ArgumentException("BucketConnectionId cannot be empty.", nameof(value));

        // Value is assigned only once the check passes, so every id built through this constructor
        // wraps a non-empty GUID.
        Value = value;
    }

    /// <summary>Creates a new random identifier.</summary>
    public static BucketConnectionId New() => new(Guid.NewGuid());

    /// <summary>Wraps an existing GUID value.</summary>
    /// <param name="value">The GUID to wrap.</param>
    public static BucketConnectionId From(Guid value) => new(value);

    /// <inheritdoc />
    public override string ToString() => Value.ToString();

    /// <summary>Compares two identifiers for equality.</summary>
    /// <param name="left">First id.</param>
    /// <param name="right">Second id.</param>
    /// <returns>True when the values match.</returns>
    public static bool operator ==(BucketConnectionId left, BucketConnectionId right) => left.Equals(right);

    /// <summary>Compares two identifiers for inequality; true when the values differ.</summary>
    public static bool operator !=(BucketConnectionId left, BucketConnectionId right) => !(left == right);

    /// <inheritdoc />
    public override int GetHashCode() => Value.GetHashCode();

    /// <inheritdoc />
    public override bool Equals(object? obj) => obj is BucketConnectionId other && Equals(other);

    /// <summary>Compares this identifier with another for equality.</summary>
    public bool Equals(BucketConnectionId other) => Value.Equals(other.Value);
}
