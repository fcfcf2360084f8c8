/*
 * Names the failure kinds of the crypt code, grouped by stage: PKCS7 unpadding, base32-style name
 * decoding, and whole-file decoding with obscured-value checks.
 */
namespace S3BucketClient.Shared.Cryptography;

public enum RcloneCryptError
{
    // PKCS7 unpadding
    PaddingNotFound,
    PaddingNotAMultiple,
    PaddingTooLong,
    PaddingTooShort,
    PaddingNotAllTheSame,

    // Base32(ish) decoding
    BadEncoding,
    NotAMultipleOfBlockSize,
    TooShortAfterDecode,
    TooLongAfterDecode,
    NameTooLong,

    // Whole-file crypt decoding
    NotAnEncryptedFile,
    EncryptedFileTooShort,
    EncryptedFileBadHeader,
    BadMagic,
    BadBlock,
    BadObscuredValue
}
