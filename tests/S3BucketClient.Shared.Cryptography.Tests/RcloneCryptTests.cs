using S3BucketClient.Shared.Cryptography;

namespace S3BucketClient.Shared.Cryptography.Tests;

/// <summary>rclone crypt names and config-password obscuring, each compared with what Debian's rclone does.</summary>
public sealed class RcloneCryptTests
{
    private const string Password = "pässword one";

    [Theory]
    [InlineData("base32", RcloneNameEncoding.Base32, "salty")]
    [InlineData("base64", RcloneNameEncoding.Base64, null)]
    [InlineData("base32768", RcloneNameEncoding.Base32768, "sält")]
    public void StandardNames_MatchRclone(string encodingName, RcloneNameEncoding encoding, string? salt)
    {
        using var remote = new CryptRemote(Password, salt, "standard", encodingName);
        remote.Touch("Photos 2024/Ünïcode €.txt");
        using var cipher = remote.Cipher(new RcloneCryptSettings(RcloneNameMode.Standard, encoding));

        var raw = remote.ListRaw();

        Assert.Equal(
            [cipher.EncryptDirectoryPath("Photos 2024") + "/", cipher.EncryptFilePath("Photos 2024/Ünïcode €.txt")],
            raw);
        Assert.Equal("Photos 2024/Ünïcode €.txt", cipher.DecryptFilePath(raw[1]));
    }

    [Fact]
    public void DirectoryNames_StayPlain_WhenDirectoryEncryptionIsOff()
    {
        using var remote = new CryptRemote(Password, null, "standard", encryptDirectoryNames: false);
        remote.Touch("Plain folder/secret.txt");
        using var cipher = remote.Cipher(new RcloneCryptSettings(EncryptDirectoryNames: false));

        var raw = remote.ListRaw();

        Assert.Equal(["Plain folder/", "Plain folder/" + cipher.EncryptFileName("secret.txt")], raw);
        Assert.Equal("Plain folder/secret.txt", cipher.DecryptFilePath(raw[1]));
    }

    [Fact]
    public void ObfuscatedNames_MatchRclone()
    {
        // Digits, both letter cases, Latin-1, a quoted '!' and characters above U+00FF.
        const string path = "Dïr 1/Report 7! 日本.txt";
        using var remote = new CryptRemote(Password, "salty", "obfuscate");
        remote.Touch(path);
        using var cipher = remote.Cipher(new RcloneCryptSettings(RcloneNameMode.Obfuscate));

        var raw = remote.ListRaw();

        Assert.Equal([cipher.EncryptDirectoryPath("Dïr 1") + "/", cipher.EncryptFilePath(path)], raw);
        Assert.Equal(path, cipher.DecryptFilePath(raw[1]));
    }

    [Fact]
    public void OffMode_AppendsTheSuffixOnly()
    {
        // Debian's rclone (1.60) has no suffix option, so only the default ".bin" is compared.
        using var remote = new CryptRemote(Password, null, "off");
        remote.Touch("docs/a.txt");
        using var cipher = remote.Cipher(new RcloneCryptSettings(RcloneNameMode.Off));

        Assert.Equal(["docs/", "docs/a.txt.bin"], remote.ListRaw());
        Assert.Equal("docs/a.txt.bin", cipher.EncryptFilePath("docs/a.txt"));
        Assert.Equal("docs/a.txt", cipher.DecryptFilePath("docs/a.txt.bin"));
    }

    [Fact]
    public void VersionSuffix_StaysOutsideTheEncryptedName()
    {
        const string name = "report-v2012-06-01-161218-414.txt";
        using var remote = new CryptRemote(Password, null, "standard");
        remote.Touch(name);
        using var cipher = remote.Cipher(new RcloneCryptSettings());

        var raw = Assert.Single(remote.ListRaw());

        Assert.Equal(cipher.EncryptFileName(name), raw);
        Assert.Contains("-v2012-06-01-161218-414", raw);
        Assert.Equal(name, cipher.DecryptFileName(raw));
    }

    [Fact]
    public void NamesThatDoNotDecrypt_AreSkipped()
    {
        using var remote = new CryptRemote(Password, null, "standard");
        remote.Touch("kept.txt");
        File.WriteAllText(Path.Combine(remote.Base, "notes.txt"), "plain");
        using var cipher = remote.Cipher(new RcloneCryptSettings());

        Assert.Equal(["kept.txt"], remote.ListDecrypted());
        Assert.False(cipher.TryDecryptFileName("notes.txt", hasParent: false, out _));
        Assert.Throws<RcloneCryptException>(() => cipher.DecryptFileName("notes.txt"));
    }

    [Theory]
    [InlineData("correct horse battery staple")]
    [InlineData("pässwörd ✓ 日本")]
    public void ObscuredPasswords_RoundTripWithRclone(string password)
    {
        Assert.Equal(password, RcloneObscure.Reveal(Rclone.Obscure(password)));
        // An obscured value may begin with "-"; "--" keeps rclone from reading it as a flag.
        Assert.Equal(password, Rclone.Run("reveal", "--", RcloneObscure.Obscure(password)).TrimEnd('\n'));
    }

    [Theory]
    [InlineData("not obscured!")]
    [InlineData("AAAA")]
    public void Reveal_RejectsValuesThatAreNotObscured(string value)
    {
        var error = Assert.Throws<RcloneCryptException>(() => RcloneObscure.Reveal(value));

        Assert.Equal(RcloneCryptError.BadObscuredValue, error.Error);
        Assert.NotEqual(0, Rclone.TryRun("reveal", value).ExitCode);
    }
}
