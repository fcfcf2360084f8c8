using System.Security.Cryptography;

namespace S3BucketClient.Shared.Cryptography;

/// <summary>
/// Implements the EME wide-block scheme.
/// This is the cipher underneath file-name encryption.
/// </summary>
public sealed class Eme : IDisposable {
	/// <summary>
	/// Each block is one AES block.
	/// </summary>
	public const int BlockSize = 16;
	/// <summary>
	/// Inputs therefore run from 16 to 2048 bytes.
	/// </summary>
	public const int MaximumBlocks = 128;

	private readonly Aes _aes;
	private readonly Lock _lock = new();

	/// <param name="key">128, 192, or 256 bits.</param>
	public Eme(ReadOnlySpan<byte> key) {
		_aes = Aes.Create();
		// The key bytes are copied; the Aes key setter rejects lengths other than 16, 24 or 32
		// bytes.
		_aes.Key = key.ToArray();
	}

	/// <summary>Encrypts <paramref name="data"/> with the given 16-byte tweak.</summary>
	public byte[] Encrypt(ReadOnlySpan<byte> tweak, ReadOnlySpan<byte> data) => Transform(tweak, data, encrypt: true);

	/// <summary>Decrypts <paramref name="data"/> with the given 16-byte tweak.</summary>
	public byte[] Decrypt(ReadOnlySpan<byte> tweak, ReadOnlySpan<byte> data) => Transform(tweak, data, encrypt: false);

	public void Dispose() => _aes.Dispose();

	private byte[] Transform(ReadOnlySpan<byte> tweak, ReadOnlySpan<byte> data, bool encrypt) {
		if (tweak.Length != BlockSize) {
			throw new ArgumentException($"The tweak must be {BlockSize} bytes long.", nameof(tweak));
		}

		if (data.Length % BlockSize != 0) {
			throw new ArgumentException($"The data must be a multiple of {BlockSize} bytes long.", nameof(data));
		}

		int blocks = data.Length / BlockSize;
		if (blocks is 0 or > MaximumBlocks) {
			throw new ArgumentException($"EME works on 1 to {MaximumBlocks} blocks.", nameof(data));
		}

		// AES-ECB over more than one block is serialised through a single instance.
		using var scope = _lock.EnterScope();
		return TransformLocked(tweak, data, encrypt, blocks);
	}

	private byte[] TransformLocked(ReadOnlySpan<byte> tweak, ReadOnlySpan<byte> data, bool encrypt, int blocks) {

		var output = new byte[data.Length];
		// Entry j holds the mask for block j; it is derived from the key and wiped in finally.
		var table = new byte[blocks * BlockSize];

		Span<byte> Ltable = stackalloc byte[BlockSize];
		Span<byte> buffer = stackalloc byte[BlockSize];
		Span<byte> mask = stackalloc byte[BlockSize];
		Span<byte> mixed = stackalloc byte[BlockSize];
		Span<byte> final = stackalloc byte[BlockSize];
		Span<byte> step = stackalloc byte[BlockSize];

		try {
			// --- compute the table L', 2L', 4L', ..., 2**(n-1) L' ---
			Span<byte> zero = stackalloc byte[BlockSize];
			zero.Clear();
			// L is always derived with AES encryption, in both directions; only the per-block
			// cipher steps switch to decryption.
			_aes.EncryptEcb(zero, Ltable, PaddingMode.None);
			for (int block = 0; block < blocks; block++) {
				// Doubling before each store makes entry j equal 2^(j+1) times AES(0), so block 0
				// already gets 2·AES(0).
				MultiplyByTwo(Ltable);
				Ltable.CopyTo(table.AsSpan(block * BlockSize, BlockSize));
			}

			// --- PPPj = AES(2**(j-1)L XOR Pj) -- the pre-whitening ---
			for (int block = 0; block < blocks; block++) {
				Xor(buffer, data.Slice(block * BlockSize, BlockSize), table.AsSpan(block * BlockSize, BlockSize));
				Cipher(buffer, output.AsSpan(block * BlockSize, BlockSize), encrypt);
			}

			// --- MP = PPP1 XOR PPP2 XOR ... XOR PPPm XOR T ---
			Xor(mixed, output.AsSpan(0, BlockSize), tweak);
			// Starts at 1 because block 0 was folded in together with the tweak.
			for (int block = 1; block < blocks; block++) {
				Xor(mixed, mixed, output.AsSpan(block * BlockSize, BlockSize));
			}

			Cipher(mixed, final, encrypt);

			// --- M = MP XOR MC, CCCj = PPPj XOR 2**(j-1) M -- the mask ---
			Xor(mask, mixed, final);
			// Doubling before use gives block j the mask 2^j·M; block 0 is skipped because it is
			// overwritten below.
			for (int block = 1; block < blocks; block++) {
				MultiplyByTwo(mask);
				Span<byte> slice = output.AsSpan(block * BlockSize, BlockSize);
				Xor(slice, slice, mask);
			}

			// --- CCC1 = MC XOR T XOR CCC2 XOR ... XOR CCCm ---
			Xor(step, final, tweak);
			for (int block = 1; block < blocks; block++) {
				Xor(step, step, output.AsSpan(block * BlockSize, BlockSize));
			}

			// Block 0 is replaced only after the other blocks carry their masks, since step sums
			// their masked values.
			step.CopyTo(output.AsSpan(0, BlockSize));

			// --- Cj = AES(CCCj) XOR 2**(j-1)L ---
			for (int block = 0; block < blocks; block++) {
				Span<byte> slice = output.AsSpan(block * BlockSize, BlockSize);
				slice.CopyTo(buffer);
				Cipher(buffer, slice, encrypt);
				Xor(slice, slice, table.AsSpan(block * BlockSize, BlockSize));
			}

			return output;
		}
		finally {
			// Wiped even when AES throws; output is returned and left intact.
			CryptographicOperations.ZeroMemory(table);
			CryptographicOperations.ZeroMemory(Ltable);
			CryptographicOperations.ZeroMemory(buffer);
			CryptographicOperations.ZeroMemory(mask);
			CryptographicOperations.ZeroMemory(step);
			CryptographicOperations.ZeroMemory(final);
			CryptographicOperations.ZeroMemory(mixed);
		}
	}

	private void Cipher(ReadOnlySpan<byte> input, Span<byte> output, bool encrypt) {
		if (encrypt) {
			_aes.EncryptEcb(input, output, PaddingMode.None);
		}
		else {
			_aes.DecryptEcb(input, output, PaddingMode.None);
		}
	}

	/// <summary>
	/// Multiplication by 2 on GF(2^128), with the irreducible polynomial
	/// x^128 + x^7 + x^2 + x + 1.
	/// </summary>
	internal static void MultiplyByTwo(Span<byte> block) {
		// Byte 0 is least significant, so the carry-out is the top bit of the last byte.
		byte overflow = (byte)(block[^1] >> 7);
		for (int index = BlockSize - 1; index >= 1; index--) {
			block[index] = (byte)((block[index] << 1) | (block[index - 1] >> 7));
		}

		// -overflow is 0 or all ones, selecting 0x87 without a branch. Example: a block with only
		// byte 15 = 0x80 becomes one with only byte 0 = 0x87.
		block[0] = (byte)((block[0] << 1) ^ (0x87 & -overflow));
	}

	/// <summary>
	/// Always processes exactly BlockSize bytes; output may be the same span as left, as the
	/// in-place calls rely on.
	/// </summary>
	private static void Xor(Span<byte> output, ReadOnlySpan<byte> left, ReadOnlySpan<byte> right) {
		for (int index = 0; index < BlockSize; index++) {
			output[index] = (byte)(left[index] ^ right[index]);
		}
	}
}
