using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace S3BucketClient.Shared.Cryptography;

/// <summary>
/// Encrypts and decrypts the file and directory names of an rclone crypt remote. The name encryption uses the
/// derived name key and name tweak through EME and PKCS#7 padding.
/// </summary>
/// <remarks>
/// The last path segment is a file name and every earlier one is a directory name, and a file name keeps any
/// <c>-v2012-06-01-161218-414</c> version suffix outside the encryption.
/// </remarks>
public sealed class RcloneNameCipher : IDisposable
{
    /// <summary>The longest name that rclone encrypts, 2048 bytes of UTF-8 minus the format byte.</summary>
    public const int MaximumNameBytes = 2047;

    private readonly RcloneCryptSettings _settings;
    private readonly string _suffix;
    private readonly byte[] _nameKey;
    private readonly byte[] _nameTweak;
    private readonly Eme _eme;
    private readonly INameEncoding _encoding;

    /// <summary>Prepares an rclone crypt remote name cipher.</summary>
    public RcloneNameCipher(RcloneCryptKeys keys, RcloneCryptSettings settings)
    {
        _settings = settings;
        _suffix = settings.EffectiveSuffix;
        // Dispose zeroes these two arrays and disposes the EME instance built from the name key.
        _nameKey = keys.NameKey.ToArray();
        _nameTweak = keys.NameTweak.ToArray();
        _eme = new Eme(_nameKey);
        _encoding = NameEncodings.For(settings.NameEncoding);
    }

    public RcloneCryptSettings Settings => _settings;
    public bool EncryptsNames => _settings.NameMode != RcloneNameMode.Off;
    public bool ChangesDirectoryNames => EncryptsNames && _settings.EncryptDirectoryNames;

    /// <summary>
    /// Encrypts a file name, keeping any version suffix outside the encryption. With name encryption off the
    /// suffix is appended instead.
    /// </summary>
    public string EncryptFileName(string name)
    {
        if (_settings.NameMode == RcloneNameMode.Off) return name + _suffix;
        // Match checks the pattern only, and TryRemove also requires a valid date. For example
        // "report-v2012-06-01-161218-414.txt" encrypts "report.txt", then puts the version back
        // before the encrypted name's extension.
        if (RcloneVersionSuffix.Match(name) &&
            RcloneVersionSuffix.TryRemove(name, out var version, out var withoutVersion))
            return RcloneVersionSuffix.Add(EncryptSegment(withoutVersion), version);
        return EncryptSegment(name);
    }

    /// <summary>Encrypts a directory name when the remote encrypts directory names.</summary>
    public string EncryptDirectoryName(string name) => ChangesDirectoryNames ? EncryptSegment(name) : name;

    /// <summary>
    /// Decrypts a file name. With name encryption off, a name that is only a version suffix is rejected when it
    /// is at the base path, but accepted beneath another directory.
    /// </summary>
    /// <exception cref="RcloneCryptException">The name does not decrypt as rclone's crypt remote decrypts one.</exception>
    public string DecryptFileName(string name, bool hasParent = false)
    {
        if (_settings.NameMode == RcloneNameMode.Off)
        {
            // With an empty suffix only the empty name is rejected; otherwise a name that is just
            // the suffix, or shorter, is rejected.
            var withoutSuffix = name.Length - _suffix.Length;
            if (withoutSuffix <= 0 || !name.EndsWith(_suffix, StringComparison.Ordinal)) throw NotEncrypted();
            var plain = name[..withoutSuffix];
            // For example "-v2012-06-01-161218-414.bin" fails at the base path but decrypts
            // beneath a directory.
            if (!hasParent && RcloneVersionSuffix.Match(plain) &&
                RcloneVersionSuffix.TryRemove(plain, out _, out var left) && left.Length == 0) throw NotEncrypted();
            return plain;
        }

        if (RcloneVersionSuffix.Match(name) &&
            RcloneVersionSuffix.TryRemove(name, out var version, out var encrypted))
            return RcloneVersionSuffix.Add(DecryptSegment(encrypted), version);
        return DecryptSegment(name);
    }

    /// <summary>Decrypts a directory name when the remote encrypts directory names.</summary>
    /// <exception cref="RcloneCryptException">The name does not decrypt as rclone's crypt remote decrypts one.</exception>
    public string DecryptDirectoryName(string name)
    {
        if (!ChangesDirectoryNames) return name;
        try
        {
            return DecryptSegment(name);
        }
        catch (RcloneCryptException) when (RcloneVersionSuffix.Match(name))
        {
            // A name with a version suffix that fails to decrypt directly is decrypted again without it.
            if (RcloneVersionSuffix.TryRemove(name, out var version, out var encrypted))
            {
                try
                {
                    return RcloneVersionSuffix.Add(DecryptSegment(encrypted), version);
                }
                catch (RcloneCryptException)
                {
                }
            }

            // Rethrows the exception from the first attempt, and a failed retry without the
            // version is dropped.
            throw;
        }
    }

    /// <summary>
    /// Decrypts a file name, reporting a name that is not an encrypted file without throwing.
    /// </summary>
    public bool TryDecryptFileName(string name, bool hasParent, out string plaintext)
    {
        try
        {
            plaintext = DecryptFileName(name, hasParent);
            // A name that decrypts to empty, such as the empty name, counts as a failure even
            // though nothing throws.
            return plaintext.Length > 0;
        }
        catch (RcloneCryptException)
        {
            plaintext = "";
            return false;
        }
    }

    /// <summary>Decrypts a directory name, reporting a name that fails to decrypt without throwing.</summary>
    public bool TryDecryptDirectoryName(string name, out string plaintext)
    {
        try
        {
            plaintext = DecryptDirectoryName(name);
            return plaintext.Length > 0;
        }
        catch (RcloneCryptException)
        {
            plaintext = "";
            return false;
        }
    }

    /// <summary>
    /// Encrypts a path relative to the crypt base. The last path segment is a file name and every earlier one is
    /// a directory. With name encryption off the suffix is appended to the whole path.
    /// </summary>
    public string EncryptFilePath(string path)
    {
        var parts = path.Split('/');
        for (var index = 0; index < parts.Length; index++)
            parts[index] = index == parts.Length - 1
                ? EncryptFileName(parts[index])
                : EncryptDirectoryName(parts[index]);
        // Directory names stay unchanged in this mode, so "a/b.txt" becomes "a/b.txt.bin".
        return _settings.NameMode == RcloneNameMode.Off ? path + _suffix : String.Join('/', parts);
    }

    /// <summary>Encrypts a directory path relative to the crypt base, segment by segment.</summary>
    public string EncryptDirectoryPath(string path) =>
        string.Join('/', path.Split('/').Select(EncryptDirectoryName));

    /// <summary>Decrypts a path relative to the crypt base, segment by segment.</summary>
    public string DecryptFilePath(string path)
    {
        var parts = path.Split('/');
        // Only the first segment has no parent, so only a top-level name that is just a version
        // suffix is rejected.
        for (var index = 0; index < parts.Length; index++)
            parts[index] = index == parts.Length - 1
                ? DecryptFileName(parts[index], index > 0)
                : DecryptDirectoryName(parts[index]);
        // Empty segments from leading, trailing or doubled slashes stay empty, but an empty last
        // segment throws when name encryption is off.
        return string.Join('/', parts);
    }

    /// <summary>Decrypts a directory path relative to the crypt base, segment by segment.</summary>
    public string DecryptDirectoryPath(string path) =>
        string.Join('/', path.Split('/').Select(DecryptDirectoryName));

    public void Dispose()
    {
        _eme.Dispose();
        CryptographicOperations.ZeroMemory(_nameKey);
        CryptographicOperations.ZeroMemory(_nameTweak);
    }

    private string EncryptSegment(string plaintext)
    {
        // Empty stays empty in every mode, so empty path segments round-trip.
        if (plaintext.Length == 0) return "";
        if (_settings.NameMode == RcloneNameMode.Obfuscate) return RcloneObfuscation.Obfuscate(plaintext, _nameKey);

        var data = Encoding.UTF8.GetBytes(plaintext);
        // The limit counts UTF-8 bytes, not characters: 1024 two-byte characters make 2048 bytes
        // and are rejected.
        if (data.Length > MaximumNameBytes)
            throw new RcloneCryptException(RcloneCryptError.NameTooLong,
                $"the name is longer than {MaximumNameBytes} bytes");
        // PKCS#7 always adds 1 to 16 bytes, so a 16-byte name becomes 32 bytes and a 2047-byte
        // name becomes 2048.
        var padded = Pkcs7.Pad(16, data);
        return _encoding.Encode(_eme.Encrypt(_nameTweak, padded));
    }

    private string DecryptSegment(string ciphertext)
    {
        if (ciphertext.Length == 0) return "";
        if (_settings.NameMode == RcloneNameMode.Obfuscate) return RcloneObfuscation.Deobfuscate(ciphertext, _nameKey);

        var raw = _encoding.Decode(ciphertext);
        // An empty decode passes this check and fails the next one. The upper limit of 2048 bytes
        // is one padded name of maximum length.
        if (raw.Length % 16 != 0)
            throw new RcloneCryptException(RcloneCryptError.NotAMultipleOfBlockSize, "not a multiple of blocksize");
        if (raw.Length == 0)
            throw new RcloneCryptException(RcloneCryptError.TooShortAfterDecode, "too short after base32 decode");
        if (raw.Length > MaximumNameBytes + 1)
            throw new RcloneCryptException(RcloneCryptError.TooLongAfterDecode, "too long after base32 decode");
        var unpadded = Pkcs7.Unpad(16, _eme.Decrypt(_nameTweak, raw));
        try
        {
            // Invalid UTF-8 after decryption is reported as BadEncoding.
            return StrictUtf8.GetString(unpadded);
        }
        catch (DecoderFallbackException)
        {
            throw new RcloneCryptException(RcloneCryptError.BadEncoding, "bad decryption - utf-8 invalid");
        }
    }

    private static RcloneCryptException NotEncrypted() =>
        new(RcloneCryptError.NotAnEncryptedFile, "not an encrypted file - does not match suffix");

    // Throws on invalid UTF-8 instead of substituting replacement characters.
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);
}

/// <summary>rclone's name obfuscation, the <c>obfuscate</c> <c>--crypt-filename-encryption</c> mode.</summary>
internal static class RcloneObfuscation
{
    private const char QuoteRune = '!';

    /// <summary>Obfuscates a name through a fingerprint of the name.</summary>
    public static string Obfuscate(string plaintext, ReadOnlySpan<byte> nameKey)
    {
        if (plaintext.Length == 0) return "";
        if (!IsValidUtf16(plaintext)) return QuoteRune + "." + plaintext;

        // The fingerprint is the sum of the code points modulo 256, written in decimal before the
        // dot: "ab" gives 97 + 98 = 195, so "195.".
        long fingerprint = 0;
        foreach (var rune in plaintext.EnumerateRunes()) fingerprint += rune.Value;
        fingerprint %= 256;
        var builder = new StringBuilder();
        builder.Append(fingerprint.ToString(CultureInfo.InvariantCulture)).Append('.');
        foreach (var keyByte in nameKey) fingerprint += keyByte;

        foreach (var rune in plaintext.EnumerateRunes())
        {
            var letter = rune.Value;
            // A literal '!' is doubled so that it is not read as a quote marker.
            if (letter == QuoteRune)
            {
                builder.Append(QuoteRune).Append(QuoteRune);
            }
            else if (letter >= '0' && letter <= '9')
            {
                // Digits shift by 1 to 9: a fingerprint of 14 gives shift 6, and '7' becomes '3'.
                var shift = fingerprint % 9 + 1;
                Append(builder, '0' + ((letter - '0' + shift) % 10));
            }
            else if ((letter >= 'A' && letter <= 'Z') || (letter >= 'a' && letter <= 'z'))
            {
                var shift = fingerprint % 25 + 1;
                // Upper case maps to 0..25 and lower case, 32 code points further on, to 26..51;
                // with shift 1, 'z' wraps to 'A'.
                long position = letter - 'A';
                if (position >= 26) position -= 6; // lower case follows upper case
                position = (position + shift) % 52;
                if (position >= 26) position += 6;
                Append(builder, 'A' + position);
            }
            else if (letter >= 0xA0 && letter <= 0xFF)
            {
                // The 96 code points from U+00A0 to U+00FF shift by 1 to 95 and wrap within that
                // range.
                var shift = fingerprint % 95 + 1;
                Append(builder, 0xA0 + ((letter - 0xA0 + shift) % 96));
            }
            else if (letter > 0xFF)
            {
                var shift = fingerprint % 127 + 1;
                // The shift wraps within the aligned 256-code-point block: with shift 1, U+01FF
                // becomes U+0100.
                var startOfBlock = letter & ~0xFFL;
                var obfuscated = startOfBlock + ((letter - startOfBlock + shift) % 256);
                if (obfuscated is >= 0 and <= 0x10FFFF && Rune.IsValid((int)obfuscated))
                {
                    Append(builder, obfuscated);
                }
                else
                {
                    builder.Append(QuoteRune);
                    Append(builder, letter);
                }
            }
            else
            {
                // Other code points below U+00A0, including '.', are copied unchanged.
                Append(builder, letter);
            }
        }

        return builder.ToString();
    }

    /// <summary>Recovers the plaintext of an obfuscated name.</summary>
    /// <exception cref="RcloneCryptException"><paramref name="ciphertext"/> is not an obfuscated name.</exception>
    public static string Deobfuscate(string ciphertext, ReadOnlySpan<byte> nameKey)
    {
        if (ciphertext.Length == 0) return "";

        var separator = ciphertext.IndexOf('.');
        if (separator < 0) throw ObfuscationMismatch();
        var fingerprintText = ciphertext[..separator];
        var body = ciphertext.Substring(separator + 1);
        // A "!" fingerprint marks a name that was copied unchanged.
        if (fingerprintText == QuoteRune.ToString()) return body;
        // The number is never checked against the decoded name, so a wrong key gives a different
        // name, not an error.
        if (!long.TryParse(fingerprintText, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture,
                out var fingerprint))
            throw ObfuscationMismatch();
        foreach (var keyByte in nameKey) fingerprint += keyByte;

        var builder = new StringBuilder();
        var unquote = false;
        foreach (var rune in body.EnumerateRunes())
        {
            var letter = rune.Value;
            // The rune after a '!' is copied literally; a lone '!' at the very end produces
            // nothing.
            if (unquote)
            {
                Append(builder, letter);
                unquote = false;
                continue;
            }

            if (letter >= '0' && letter <= '9')
            {
                var shift = fingerprint % 9 + 1;
                // This inverts the digit shift: '3' minus 6 falls below '0', and adding 10 gives
                // '7'.
                var clearDigit = letter - shift;
                Append(builder, clearDigit < '0' ? clearDigit + 10 : clearDigit);
            }
            else if ((letter >= 'A' && letter <= 'Z') || (letter >= 'a' && letter <= 'z'))
            {
                var shift = fingerprint % 25 + 1;
                long position = letter - 'A';
                if (position >= 26) position -= 6;
                position -= shift;
                if (position < 0) position += 52;
                if (position >= 26) position += 6;
                Append(builder, 'A' + position);
            }
            else if (letter >= 0xA0 && letter <= 0xFF)
            {
                var shift = fingerprint % 95 + 1;
                var unobfuscated = letter - shift;
                // Adding 0x60, which is 96, wraps the value back into U+00A0..U+00FF.
                Append(builder, unobfuscated < 0xA0 ? unobfuscated + 0x60 : unobfuscated);
            }
            else if (letter == QuoteRune)
            {
                unquote = true;
            }
            else if (letter > 0xFF)
            {
                var shift = fingerprint % 127 + 1;
                var startOfBlock = letter & ~0xFFL;
                var unobfuscated = letter - shift;
                // Adding 0x100 wraps the value back into its own 256-code-point block.
                Append(builder, unobfuscated < startOfBlock ? unobfuscated + 0x100 : unobfuscated);
            }
            else
            {
                Append(builder, letter);
            }
        }

        return builder.ToString();
    }

    private static void Append(StringBuilder builder, long value)
    {
        // A value that is not a Unicode scalar is written as U+FFFD.
        if (value is >= 0 and <= 0x10FFFF && Rune.IsValid((int)value))
            builder.Append(new Rune((int)value).ToString());
        else
            builder.Append('�'); // the replacement character
    }

    /// <summary>
    /// Rejects any high surrogate without a following low surrogate, and any low surrogate on its
    /// own.
    /// </summary>
    private static bool IsValidUtf16(string text)
    {
        for (var index = 0; index < text.Length; index++)
        {
            var unit = text[index];
            if (char.IsHighSurrogate(unit))
            {
                if (index + 1 >= text.Length || !char.IsLowSurrogate(text[index + 1])) return false;
                index++;
            }
            else if (char.IsLowSurrogate(unit))
            {
                return false;
            }
        }

        return true;
    }

    private static RcloneCryptException ObfuscationMismatch() =>
        new(RcloneCryptError.NotAnEncryptedFile, "not an encrypted file - does not match suffix");
}

/// <summary>
/// The <c>reveal</c> and <c>obscure</c> commands' obscuring of rclone crypt passwords.
/// </summary>
public static class RcloneObscure
{
    // The fixed AES-256 key of rclone's config format; every rclone obscures and reveals with it.
    private static readonly byte[] Key =
    [
        0x9c, 0x93, 0x5b, 0x48, 0x73, 0x0a, 0x55, 0x4d, 0x6b, 0xfd, 0x7c, 0x63, 0xc8, 0x86, 0xa9, 0x2b,
        0xd3, 0x90, 0x19, 0x8e, 0xb8, 0x12, 0x8a, 0xfb, 0xf4, 0xde, 0x16, 0x2b, 0x8b, 0x95, 0xf6, 0x38
    ];
    private const int BlockSize = 16;

    /// <summary>Obscures a password with the fixed key and a random initialization vector.</summary>
    public static string Obscure(string value)
    {
        // A fresh IV on each call gives a different result every time for the same password;
        // Reveal reads the IV from the front.
        return Obscure(value, RandomNumberGenerator.GetBytes(BlockSize));
    }

    /// <summary>
    /// Obscures a password with the fixed key and an explicit 16 byte initialization vector.
    /// </summary>
    public static string Obscure(string value, ReadOnlySpan<byte> iv)
    {
        if (iv.Length != BlockSize)
            throw new ArgumentException($"The IV must be {BlockSize} bytes long.", nameof(iv));

        var plaintext = Encoding.UTF8.GetBytes(value);
        // The IV goes unmodified in front of the encrypted bytes.
        var buffer = new byte[BlockSize + plaintext.Length];
        iv.CopyTo(buffer);

        try
        {
            Ctr(iv, plaintext, buffer.AsSpan(BlockSize));
            return Base64UrlNameEncoding.Instance.Encode(buffer);
        }
        finally
        {
            // The returned string is already built, so both buffers can be zeroed.
            CryptographicOperations.ZeroMemory(plaintext);
            CryptographicOperations.ZeroMemory(buffer);
        }
    }

    /// <summary>Reveals a password that <c>rclone obscure</c> produced.</summary>
    /// <exception cref="RcloneCryptException">The value is not a base64 password or is too short.</exception>
    public static string Reveal(string obscured)
    {
        byte[] raw;
        try
        {
            // Surrounding whitespace is allowed, and a decode failure becomes BadObscuredValue.
            raw = Base64UrlNameEncoding.Instance.Decode(obscured.Trim());
        }
        catch (RcloneCryptException)
        {
            throw new RcloneCryptException(RcloneCryptError.BadObscuredValue,
                "base64 decode failed when revealing password - is it obscured?");
        }

        // Exactly 16 bytes is accepted and reveals an empty password.
        if (raw.Length < BlockSize)
            throw new RcloneCryptException(RcloneCryptError.BadObscuredValue,
                "input too short when revealing password - is it obscured?");

        var plaintext = new byte[raw.Length - BlockSize];
        try
        {
            Ctr(raw.AsSpan(0, BlockSize), raw.AsSpan(BlockSize), plaintext);
            // Invalid UTF-8 here becomes U+FFFD without an error, unlike with name decryption.
            return Encoding.UTF8.GetString(plaintext);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintext);
            CryptographicOperations.ZeroMemory(raw);
        }
    }

    /// <summary>
    /// AES in counter mode with a 128-bit big-endian counter, computed one block at a time through ECB.
    /// </summary>
    private static void Ctr(ReadOnlySpan<byte> iv, ReadOnlySpan<byte> input, Span<byte> output)
    {
        using var aes = Aes.Create();
        aes.Key = Key;

        Span<byte> counter = stackalloc byte[BlockSize];
        Span<byte> keystream = stackalloc byte[BlockSize];
        // The counter starts at the IV, and the first keystream block encrypts the IV itself.
        iv.CopyTo(counter);

        for (var offset = 0; offset < input.Length; offset += BlockSize)
        {
            // Only the first bytes of the last keystream block are used when the input is not a
            // multiple of 16 bytes.
            aes.EncryptEcb(counter, keystream, PaddingMode.None);
            var remaining = Math.Min(BlockSize, input.Length - offset);
            for (var index = 0; index < remaining; index++)
                output[offset + index] = (byte)(input[offset + index] ^ keystream[index]);
            // The counter is incremented as a big-endian number with carry: ...00FF becomes
            // ...0100, and all bytes 0xFF wrap to zero.
            for (var index = BlockSize - 1; index >= 0; index--)
                if (++counter[index] != 0) break;
        }

        CryptographicOperations.ZeroMemory(keystream);
    }
}

/// <summary>rclone's version suffixes, which the crypt remote leaves out of the encryption.</summary>
internal static partial class RcloneVersionSuffix
{
    private const int VersionLength = 23;

    /// <summary>
    /// The pattern only checks the digit layout; TryRemove also checks that the date exists.
    /// </summary>
    public static bool Match(string fileName) => VersionPattern().IsMatch(SplitExtension(fileName).Stem);

    /// <summary>Splits the version suffix from a file name, reporting whether one was there.</summary>
    public static bool TryRemove(string fileName, out string version, out string withoutVersion)
    {
        version = "";
        withoutVersion = fileName;
        var (stem, extension) = SplitExtension(fileName);
        // The stem must end in 23 characters, such as "-v2012-06-01-161218-414", whose fourth-last
        // is the dash before the milliseconds.
        if (stem.Length < VersionLength || stem[^4] != '-') return false;

        var index = stem.Length - VersionLength;
        var candidate = stem[index..];
        // The year 0000 cannot be parsed as a date, so it is checked as the year 2000.
        var timestamp = candidate[..^4] + "." + candidate[^3..];
        // The last dash becomes a dot to fit the format, so "-v2012-06-01-161218-414" is parsed as
        // "-v2012-06-01-161218.414".
        if (timestamp.StartsWith("-v0000", StringComparison.Ordinal)) timestamp = "-v2000" + timestamp[6..];
        // An impossible date such as month 13 or February 30 leaves the name treated as
        // unversioned.
        if (!DateTime.TryParseExact(timestamp, "'-v'yyyy'-'MM'-'dd'-'HHmmss'.'fff", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out _))
            return false;
        version = candidate;
        // "report-v2012-06-01-161218-414.txt" gives "report.txt", with the extension kept.
        withoutVersion = stem[..index] + extension;
        return true;
    }

    /// <summary>Adds a version suffix before a file name's extension.</summary>
    public static string Add(string fileName, string version)
    {
        var (stem, extension) = SplitExtension(fileName);
        // The version goes before the last extension, so "report.txt" becomes
        // "report-v2012-06-01-161218-414.txt".
        return stem + version + extension;
    }

    /// <summary>Splits a file name's extension off; a name that is only an extension is kept as the stem.</summary>
    private static (string Stem, string Extension) SplitExtension(string fileName)
    {
        var dot = fileName.LastIndexOf('.');
        var slash = fileName.LastIndexOf('/');
        // Only a dot after the last slash starts an extension.
        var extension = dot > slash ? fileName[dot..] : "";
        var stem = fileName[..^extension.Length];
        // ".bashrc" is kept whole as the stem with no extension, so a version is appended after
        // it.
        return extension.Length > 0 && stem.Length == 0 ? (extension, "") : (stem, extension);
    }

    [GeneratedRegex(@"-v\d{4}-\d{2}-\d{2}-\d{6}-\d{3}$", RegexOptions.CultureInvariant)]
    private static partial Regex VersionPattern();
}
