/*
 * Derives key bytes with scrypt. A one-iteration PBKDF2-HMAC-SHA-256 expands password and salt
 * into parallelism blocks of 128*blockSize bytes. Each block is loaded as little-endian words and
 * run through RoMix. A second one-iteration PBKDF2, keyed by the same password with the mixed
 * blocks as salt, yields the output. RoMix fills a table of cost snapshots and then revisits them
 * in a data-dependent order, calling BlockMix, which chains Salsa20/8 over 64-byte sub-blocks. The
 * arrays x, scratch and table are allocated once per call, reused for every block, and cleared in
 * finally.
 */
using System.Buffers.Binary;
using System.Numerics;
using System.Security.Cryptography;

namespace S3BucketClient.Shared.Cryptography;

/// <summary>
/// RFC 7914 scrypt - memory-hard password hashing: PBKDF2-HMAC-SHA-256 wrapped
/// around ROMix over a table of cost blocks of 128*blockSize bytes.
/// </summary>
public static class Scrypt
{
    /// <summary>
    /// Returns <paramref name="length"/> bytes of scrypt output. <paramref name="cost"/>
    /// must be a power of two (memory = 128 * cost * blockSize bytes).
    /// </summary>
    public static byte[] DeriveKey(ReadOnlySpan<byte> password, ReadOnlySpan<byte> salt,
        int cost, int blockSize, int parallelism, int length)
    {
        // Cost must be a power of two so that cost - 1 works as a bit mask when RoMix picks a
        // table index; 1 is rejected as well, so 16 passes while 1 and 24 fail.
        if (cost < 2 || !BitOperations.IsPow2(cost)) throw new ArgumentOutOfRangeException(nameof(cost));
        ArgumentOutOfRangeException.ThrowIfLessThan(blockSize, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(parallelism, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(length, 1);

        // With blockSize 8, each block is 1024 bytes, i.e. 256 uint words in x and scratch; the
        // table holds cost such blocks, so cost 16384 needs 16 MiB.
        var blockBytes = 128 * blockSize;
        var b = new byte[blockBytes * parallelism];
        var x = new uint[32 * blockSize];
        var scratch = new uint[32 * blockSize];
        var table = new uint[32 * blockSize * cost];
        try
        {
            // One PBKDF2 iteration fills the whole b buffer, parallelism blocks laid end to end.
            Rfc2898DeriveBytes.Pbkdf2(password, salt, b, 1, HashAlgorithmName.SHA256);
            for (var i = 0; i < parallelism; i++)
            {
                var chunk = b.AsSpan(i * blockBytes, blockBytes);
                // Words are read little-endian, the byte order scrypt defines; the same x, scratch
                // and table arrays are reused for each chunk.
                for (var j = 0; j < x.Length; j++) x[j] = BinaryPrimitives.ReadUInt32LittleEndian(chunk[(j * 4)..]);
                RoMix(x, scratch, table, cost, blockSize);
                // Writes the mixed words back over the chunk, so b ends up holding every mixed
                // block.
                for (var j = 0; j < x.Length; j++) BinaryPrimitives.WriteUInt32LittleEndian(chunk[(j * 4)..], x[j]);
            }

            var result = new byte[length];
            // The mixed blocks serve as the salt of the final PBKDF2, whose output buffer sets the
            // result length.
            Rfc2898DeriveBytes.Pbkdf2(password, b, result, 1, HashAlgorithmName.SHA256);
            return result;
        }
        finally
        {
            // Runs on success and on exception, so intermediate values are cleared before the call
            // ends.
            CryptographicOperations.ZeroMemory(b);
            Array.Clear(x);
            Array.Clear(scratch);
            Array.Clear(table);
        }
    }

    /// <summary>
    /// The first pass stores each state of x before mixing it, giving cost snapshots in all; the
    /// second pass XORs in a snapshot chosen by x and mixes again, leaving the result in x.
    /// </summary>
    private static void RoMix(uint[] x, uint[] scratch, uint[] table, int cost, int blockSize)
    {
        var blockWords = 32 * blockSize;
        for (var i = 0; i < cost; i++)
        {
            Array.Copy(x, 0, table, i * blockWords, blockWords);
            BlockMix(x, scratch, blockSize);
        }
        for (var i = 0; i < cost; i++)
        {
            // The index comes from the first word of the last 64-byte sub-block, masked to
            // 0..cost-1; with cost 16 and word 0x35 the mask gives 5, so the snapshot at word
            // offset 5 * blockWords is used.
            var j = (int)(x[(((2 * blockSize) - 1) * 16)] & (cost - 1)) * blockWords;
            for (var k = 0; k < blockWords; k++) x[k] ^= table[j + k];
            BlockMix(x, scratch, blockSize);
        }
    }

    private static void BlockMix(uint[] b, uint[] y, int blockSize)
    {
        Span<uint> w = stackalloc uint[16];
        // w starts as the last 64-byte sub-block, so the chain links the end of the block to its
        // start.
        b.AsSpan(((2 * blockSize) - 1) * 16, 16).CopyTo(w);
        for (var i = 0; i < 2 * blockSize; i++)
        {
            var block = b.AsSpan(i * 16, 16);
            for (var j = 0; j < 16; j++) w[j] ^= block[j];
            Salsa208(w);
            // Even-indexed outputs go to the first half and odd ones to the second; with blockSize
            // 2, i = 0,1,2,3 lands at sub-blocks 0,2,1,3.
            var dst = ((i % 2 == 0 ? i / 2 : blockSize + (i / 2)) * 16);
            w.CopyTo(y.AsSpan(dst, 16));
        }
        // Copies the shuffled result back into b, because callers read the output from that same
        // array; y only holds intermediate results.
        Array.Copy(y, b, 32 * blockSize);
        w.Clear();
    }

    // Salsa20/8 core, operating in place (RFC 7914 section 3).
    private static void Salsa208(Span<uint> b)
    {
        var x0 = b[0]; var x1 = b[1]; var x2 = b[2]; var x3 = b[3];
        var x4 = b[4]; var x5 = b[5]; var x6 = b[6]; var x7 = b[7];
        var x8 = b[8]; var x9 = b[9]; var xa = b[10]; var xb = b[11];
        var xc = b[12]; var xd = b[13]; var xe = b[14]; var xf = b[15];

        // Each pass does a column round then a row round, so four passes give the eight rounds.
        for (var i = 0; i < 8; i += 2)
        {
            x4 ^= BitOperations.RotateLeft(x0 + xc, 7); x8 ^= BitOperations.RotateLeft(x4 + x0, 9);
            xc ^= BitOperations.RotateLeft(x8 + x4, 13); x0 ^= BitOperations.RotateLeft(xc + x8, 18);
            x9 ^= BitOperations.RotateLeft(x5 + x1, 7); xd ^= BitOperations.RotateLeft(x9 + x5, 9);
            x1 ^= BitOperations.RotateLeft(xd + x9, 13); x5 ^= BitOperations.RotateLeft(x1 + xd, 18);
            xe ^= BitOperations.RotateLeft(xa + x6, 7); x2 ^= BitOperations.RotateLeft(xe + xa, 9);
            x6 ^= BitOperations.RotateLeft(x2 + xe, 13); xa ^= BitOperations.RotateLeft(x6 + x2, 18);
            x3 ^= BitOperations.RotateLeft(xf + xb, 7); x7 ^= BitOperations.RotateLeft(x3 + xf, 9);
            xb ^= BitOperations.RotateLeft(x7 + x3, 13); xf ^= BitOperations.RotateLeft(xb + x7, 18);
            x1 ^= BitOperations.RotateLeft(x0 + x3, 7); x2 ^= BitOperations.RotateLeft(x1 + x0, 9);
            x3 ^= BitOperations.RotateLeft(x2 + x1, 13); x0 ^= BitOperations.RotateLeft(x3 + x2, 18);
            x6 ^= BitOperations.RotateLeft(x5 + x4, 7); x7 ^= BitOperations.RotateLeft(x6 + x5, 9);
            x4 ^= BitOperations.RotateLeft(x7 + x6, 13); x5 ^= BitOperations.RotateLeft(x4 + x7, 18);
            xb ^= BitOperations.RotateLeft(xa + x9, 7); x8 ^= BitOperations.RotateLeft(xb + xa, 9);
            x9 ^= BitOperations.RotateLeft(x8 + xb, 13); xa ^= BitOperations.RotateLeft(x9 + x8, 18);
            xc ^= BitOperations.RotateLeft(xf + xe, 7); xd ^= BitOperations.RotateLeft(xc + xf, 9);
            xe ^= BitOperations.RotateLeft(xd + xc, 13); xf ^= BitOperations.RotateLeft(xe + xd, 18);
        }

        // Adding the input words back after the rounds is part of the core; the uint additions
        // wrap modulo 2^32.
        b[0] += x0; b[1] += x1; b[2] += x2; b[3] += x3; b[4] += x4; b[5] += x5; b[6] += x6; b[7] += x7;
        b[8] += x8; b[9] += x9; b[10] += xa; b[11] += xb; b[12] += xc; b[13] += xd; b[14] += xe; b[15] += xf;
    }
}
