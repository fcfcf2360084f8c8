using System.Security.Cryptography;
using System.Text;

namespace S3BucketClient.Shared.Cryptography;

/// <summary>
/// The keys of an rclone crypt remote: the content key, the name key and the name tweak, in the order rclone
/// splits them from the scrypt output of the password and salt.
/// </summary>
public sealed class RcloneCryptKeys
{
    private const int DataKeyLength = 32;
    private const int NameKeyLength = 32;
    private const int NameTweakLength = 16;

    /// <summary>rclone's salt for a crypt remote without <c>password2</c>.</summary>
    private static ReadOnlySpan<byte> DefaultSalt =>
    [
        0xA8, 0x0D, 0xF4, 0x3A, 0x8F, 0xBD, 0x03, 0x08, 0xA7, 0xCA, 0xB8, 0x3E, 0x58, 0x1F, 0x86, 0xB1
    ];

    public RcloneCryptKeys(byte[] dataKey, byte[] nameKey, byte[] nameTweak)
    {
        if (dataKey.Length != DataKeyLength) throw new ArgumentException("The data key must be 32 bytes.", nameof(dataKey));
        if (nameKey.Length != NameKeyLength) throw new ArgumentException("The name key must be 32 bytes.", nameof(nameKey));
        if (nameTweak.Length != NameTweakLength) throw new ArgumentException("The name tweak must be 16 bytes.", nameof(nameTweak));
        DataKey = dataKey;
        NameKey = nameKey;
        NameTweak = nameTweak;
    }

    /// <summary>The XSalsa20-Poly1305 key for file content.</summary>
    public byte[] DataKey { get; }

    /// <summary>The AES key for EME name encryption.</summary>
    public byte[] NameKey { get; }

    /// <summary>The EME tweak for name encryption.</summary>
    public byte[] NameTweak { get; }

    /// <summary>
    /// Derives the keys as rclone does: scrypt (N=16384, r=8, p=1) of the password with the salt, or with
    /// rclone's default salt when <paramref name="salt"/> is null or empty, split 32/32/16. An empty password
    /// gives all-zero keys, as in rclone.
    /// </summary>
    public static RcloneCryptKeys Derive(string password, string? salt)
    {
        var length = DataKeyLength + NameKeyLength + NameTweakLength;
        var key = new byte[length];
        if (password.Length > 0)
        {
            var passwordBytes = Encoding.UTF8.GetBytes(password);
            var saltBytes = string.IsNullOrEmpty(salt) ? DefaultSalt.ToArray() : Encoding.UTF8.GetBytes(salt);
            try
            {
                key = Scrypt.DeriveKey(passwordBytes, saltBytes, 16384, 8, 1, length);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(passwordBytes);
            }
        }

        try
        {
            return new RcloneCryptKeys(
                key[..DataKeyLength],
                key[DataKeyLength..(DataKeyLength + NameKeyLength)],
                key[(DataKeyLength + NameKeyLength)..]);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }
}
