using System;
using System.Linq;
using S3BucketClient.Modules.FileSystem.Contracts;
using S3BucketClient.Modules.FileSystem.Resources;
using S3BucketClient.Shared.Cryptography;

namespace S3BucketClient.Modules.FileSystem.Application.Encryption;

/// <summary>
/// Verifies that the password of an encrypted remote fits its content: through the hidden control
/// file when there is one, otherwise by opening the first block of a few encrypted files.
/// </summary>
public static class EncryptionVerifier
{
    /// <summary>Content of the hidden control file written to an empty encrypted remote.</summary>
    public static readonly byte[] ControlContent = System.Text.Encoding.UTF8.GetBytes(
        "S3 Bucket Client encrypted folder (rclone crypt format)\nv1\n");

    /// <summary>Most content files probed.</summary>
    private const int FilesToProbe = 3;

    /// <summary>
    /// Order matters: the control file decides alone, the empty check comes before any probing, and
    /// name checks run only when no file could be probed. createControlFile matters only for an
    /// empty folder.
    /// </summary>
    public static async System.Threading.Tasks.Task<EncryptionCheck> CheckAsync(
        EncryptionSession session,
        ICryptProbeTarget target,
        bool createControlFile,
        System.Threading.CancellationToken cancellationToken)
    {
        var controlName = session.Names.EncryptFileName(".s3bc-encrypted");

        // A control file decrypts under the folder's key, or the password is wrong (unambiguous).
        var control = await target.ReadAllAsync(controlName, cancellationToken);
        if (control is not null)
        {
            try
            {
                var content = session.Content.DecryptAll(control);
                // Decrypting at all proves the key, so a different content is Inconclusive rather
                // than WrongPassword.
                return System.MemoryExtensions.SequenceEqual(content, ControlContent)
                    ? EncryptionCheck.Verified
                    : EncryptionCheck.Inconclusive;
            }
            catch (RcloneCryptException)
            {
                return EncryptionCheck.WrongPassword;
            }
        }

        var entries = (await target.ListRootAsync(cancellationToken))
            .Where(entry => entry.RawName.Length > 0)
            .ToList();

        // Nothing at all: only a connection configured to take the folder over writes the marker.
        if (entries.Count is 0)
        {
            if (!createControlFile)
                return EncryptionCheck.Empty;

            // A fresh nonce for each write of the marker.
            await target.WriteAsync(controlName, session.Content.EncryptAll(ControlContent, RcloneContentCipher.NewNonce()), cancellationToken);
            return EncryptionCheck.Created;
        }

        var names = session.Names;
        var decryptedFiles = entries.Where(entry => !entry.IsDirectory
            && names.TryDecryptFileName(entry.RawName, false, out _)).ToList();
        var decryptedDirectories = entries.Count(entry => entry.IsDirectory
            && names.ChangesDirectoryNames && names.TryDecryptDirectoryName(entry.RawName, out _));

        var probed = 0;
        foreach (var file in decryptedFiles.Where(file => file.Size > 32L).Take(FilesToProbe))
        {
            probed++;
            // The 32-byte header and the first sealed block.
            var take = (int)System.Math.Min(file.Size, 65584L);
            var start = await target.ReadStartAsync(file.RawName, take, cancellationToken);
            if (OpensFirstBlock(session, start))
                return EncryptionCheck.Verified;
        }

        // Any probed file that opens returns Verified above, so reaching here means every probe
        // failed.
        if (probed > 0)
            return EncryptionCheck.WrongPassword;

        // Encrypted names of which none decrypts mean a wrong password.
        if (names.EncryptsNames && decryptedFiles.Count + decryptedDirectories is 0 && entries.Any(entry => !entry.IsDirectory || names.ChangesDirectoryNames))
            return EncryptionCheck.WrongPassword;

        // Without name encryption, files of which none decrypts mean a wrong password as well.
        if (!names.EncryptsNames && decryptedFiles.Count is 0 && entries.Any(entry => !entry.IsDirectory))
            return EncryptionCheck.WrongPassword;

        return EncryptionCheck.Inconclusive;
    }

    public static FileSystemException WrongPassword() =>
        new(FileSystemError.EncryptionPasswordWrong, Strings.EncryptionWrongPassword);

    /// <summary>True when the first block of an encrypted file opens with this key.</summary>
    private static bool OpensFirstBlock(EncryptionSession session, byte[] start)
    {
        // 48 is the header plus a 16-byte tag; a start of that length or less holds no block byte
        // to open.
        if (start.Length <= 48)
            return false;

        try
        {
            System.Span<byte> nonce = stackalloc byte[24];
            RcloneContentFormat.ReadHeader(start, nonce);
            var block = session.Content.OpenBlock(nonce, 0, start.AsSpan(32));
            // The plaintext is only a test and is wiped before being dropped.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(block);
            return true;
        }
        catch (RcloneCryptException)
        {
            return false;
        }
    }
}
