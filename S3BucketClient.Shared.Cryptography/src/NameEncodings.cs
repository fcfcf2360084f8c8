/*
 * Converts raw bytes to file-name text and back under three encodings, and adds or checks PKCS#7
 * padding. NameEncodings.For maps a configuration enum value to the shared Instance of one of the
 * three INameEncoding classes. Each Encode packs input bits into characters through a running
 * integer buffer. Each Decode drops CR and LF, maps characters back to bit groups and unpacks
 * whole bytes, reporting bad text as an RcloneCryptException of kind BadEncoding. Base32768 builds
 * its lookup tables once, in the constructor of its singleton, from a fixed code-point list, and
 * Pkcs7 gives each padding failure its own error kind.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Runtime.InteropServices;

namespace S3BucketClient.Shared.Cryptography;

/// <summary>
/// Any enum value outside the three named ones, such as an unnamed integer cast to the enum, throws
/// ArgumentOutOfRangeException.
/// </summary>
public static class NameEncodings {
	/// <summary>Selects the filename encoding from an rclone configuration value.</summary>
	public static INameEncoding For(RcloneNameEncoding encoding) => encoding switch {
		RcloneNameEncoding.Base32 => Base32HexNameEncoding.Instance,
		RcloneNameEncoding.Base64 => Base64UrlNameEncoding.Instance,
		RcloneNameEncoding.Base32768 => Base32768NameEncoding.Instance,
		_ => throw new ArgumentOutOfRangeException(nameof(encoding)),
	};
}

/// <summary>
/// RFC 4648 base32 with the extended-hex alphabet, and no padding.
/// </summary>
public sealed class Base32HexNameEncoding : INameEncoding{
	public static Base32HexNameEncoding Instance { get; } = new();

	/// <summary>
	/// A character's index in this string is its 5-bit value: digits give 0 to 9 and a to v give 10
	/// to 31. Decode mirrors this and also accepts upper case.
	/// </summary>
	private const string Alphabet = "0123456789abcdefghijklmnopqrstuv";

	public string Encode(ReadOnlySpan<byte> data) {

		// Rounds the bit count up to whole 5-bit characters, so 3 bytes (24 bits) give (24 + 4) /
		// 5 = 5 characters.
		var output = new char[(data.Length * 8 + 4) / 5];

		int written = 0, buffer = 0, bits = 0;
        
		foreach (byte datum in data) {
			// At most 12 unread bits are held here (up to 4 left over plus 8 new), so keeping the
			// low 16 bits drops only bits already emitted.
			buffer = ((buffer << 8) | datum) & 0xffff;
			bits += 8;
			// Emits each full 5-bit group from the top of the unread bits. A byte 0xFF gives bits
			// = 8, emits (0xFF >> 3) & 31 = 31, 'v', and leaves 3 bits.
			while (bits >= 5) {
				bits -= 5;
				output[written++] = Alphabet[(buffer >> bits) & 31];
			}
		}

		// The 1 to 4 leftover bits are shifted up and zero-filled into one last character. For the
		// byte 0xFF, the bits 111 become 11100 = 28, 's', so the output is "vs".
		if (bits > 0) {
			output[written++] = Alphabet[(buffer << (5 - bits)) & 31];
		}

		return new string(output, 0, written);
		
	}

	public byte[] Decode(string text) {
		// Encode never emits '=', so any padding means the text did not come from it.
		if (text.EndsWith('=')) {
			throw new RcloneCryptException(RcloneCryptError.BadEncoding, "bad base32 filename encoding");
		}
		
		// CR and LF are dropped before counting, so a wrapped name still decodes. Any other stray
		// character fails in the switch below.
		var characters = text.Where(character => character is not '\n' and not '\r').ToArray();
		// Whole bytes leave 0, 2, 4, 5 or 7 characters in a last group of 8 (for 1 to 5 bytes: 2,
		// 4, 5, 7, 8 characters), so remainders of 1, 3 and 6 cannot occur.
		if (characters.Length % 8 is 1 or 3 or 6) {
			throw new RcloneCryptException(RcloneCryptError.BadEncoding, "illegal base32 data");
		}

		// The bit count divided by 8, rounded down. Trailing bits short of a byte are Encode's
		// zero fill and produce no output.
		var output = new byte[characters.Length * 5 / 8];
		int written = 0, buffer = 0, bits = 0;

		foreach (char character in characters) {
			int value = character switch {
				>= '0' and <= '9' => character - '0',
				>= 'a' and <= 'v' => character - 'a' + 10,
				>= 'A' and <= 'V' => character - 'A' + 10,
				_ => throw new RcloneCryptException(RcloneCryptError.BadEncoding, "illegal base32 data"),
			};

			// After each step fewer than 8 bits stay unread, so at most 12 are held and the 16-bit
			// mask keeps them all. Leftover fill bits at the end are dropped unchecked.
			buffer = ((buffer << 5) | value) & 0xffff;
			bits += 5;
			if (bits >= 8) {
				bits -= 8;
				output[written++] = (byte)(buffer >> bits);
			}
		}

		// Returns the array itself, not a copy, when every slot was written.
		return written == output.Length ? output : output[..written];
	}
}

/// <summary>
/// URL-safe base64 with neither padding nor line breaks.
/// </summary>
public sealed class Base64UrlNameEncoding : INameEncoding {
	public static Base64UrlNameEncoding Instance { get; } = new();

	/// <summary>
	/// Standard base64 with '=' trimmed and '+' and '/' replaced by '-' and '_'. The bytes FB FF
	/// become "+/8=" in the library and "-_8" here.
	/// </summary>
	public string Encode(ReadOnlySpan<byte> data) =>
		Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

	public byte[] Decode(string text) {
		var characters = text.Where(character => character is not '\n' and not '\r').ToArray();
		// A last group of one character holds only 6 bits, less than a byte. Remainders of 2 and 3
		// characters carry 1 and 2 bytes.
		if (characters.Length % 4 == 1) {
			throw new RcloneCryptException(RcloneCryptError.BadEncoding, "illegal base64 data");
		}
		// The bit count divided by 8, rounded down: 3 characters (18 bits) give 2 bytes.
		var output = new byte[characters.Length * 6 / 8];
		int written = 0, buffer = 0, bits = 0;

		foreach (char character in characters) {
			// Only the URL-safe alphabet is accepted, so the standard '+' and '/' throw.
			int value = character switch {
				>= 'A' and <= 'Z' => character - 'A',
				>= 'a' and <= 'z' => character - 'a' + 26,
				>= '0' and <= '9' => character - '0' + 52,
				'-' => 62,
				'_' => 63,
				_ => throw new RcloneCryptException(RcloneCryptError.BadEncoding, "illegal base64 data"),
			};

			// At most 7 + 6 = 13 unread bits are held, so the 16-bit mask never drops unread data.
			buffer = ((buffer << 6) | value) & 0xffff;
			bits += 6;
			if (bits >= 8) {
				bits -= 8;
				output[written++] = (byte)(buffer >> bits);
			}
		}

		return written == output.Length ? output : output[..written];
	}
}

/// <summary>
/// Base32768: 15 bits per character, picked from blocks of 32 code points.
/// </summary>
public sealed class Base32768NameEncoding : INameEncoding {
	/// <summary>
	/// The low 5 bits of each code point carry data directly, and the higher bits pick a block of
	/// 32 code points.
	/// </summary>
	private const int BlockBit = 5;
    /// <summary>
    /// The lowest code point of the first long block. Points below it belong to the four short
    /// blocks, which Decode treats as the end of the data.
    /// </summary>
    private readonly ushort _splitter;
	/// <summary>
	/// Block bases for a full 15-bit value: its top 10 bits index this array.
	/// </summary>
	private readonly ushort[] _encodeA = new ushort[1 << (15 - BlockBit)]; // 1024
	/// <summary>
	/// Block bases for a final 7-bit value: its top 2 bits index this array.
	/// </summary>
	private readonly ushort[] _encodeB = new ushort[1 << (7 - BlockBit)];      // 4
	/// <summary>
	/// Indexed by code point &gt;&gt; 5, which covers every UTF-16 value. Each slot holds the block
	/// index shifted left by 5, or 0xFFFD for a block outside the alphabet.
	/// </summary>
	private readonly ushort[] _decodeMap = new ushort[1 << (15 - BlockBit + 1)]; // 2048

    private Base32768NameEncoding(ushort[] alphabet) {
		// After sorting, the four smallest bases go to _encodeB and the next 1024 to _encodeA, so
		// every short block lies below every long one. The copies need at least 1028 entries.
		var sorted = alphabet.Order().ToArray();
		_splitter = sorted[_encodeB.Length];
		Array.Copy(sorted, _encodeB.Length, _encodeA, 0, _encodeA.Length);
		Array.Copy(sorted, 0, _encodeB, 0, _encodeB.Length);

		// 0xFFFD can never be a real position, because positions stay at or below 1023 << 5 =
		// 32736.
		Array.Fill(_decodeMap, (ushort)0xFFFD);
		for (int i = 0; i < _encodeA.Length; i++)
			_decodeMap[_encodeA[i] >> BlockBit] = (ushort)(i << BlockBit);

		// Short blocks reuse positions 0 to 3 << 5. Decode tells them from long blocks by
		// comparing with _splitter, not by this value.
		for (int i = 0; i < _encodeB.Length; i++)
			_decodeMap[_encodeB[i] >> BlockBit] = (ushort)(i << BlockBit);
	}

	public string Encode(ReadOnlySpan<byte> data) {
        
		// One character per 15 bits, rounded up: 2 bytes (16 bits) give (16 + 14) / 15 = 2
		// characters.
		var output = new char[(8 * data.Length + 14) / 15];
        
		int written = 0, buffer = 0, bits = 0, offset = 0;
        
		while (offset < data.Length) {
			// Carried bits go to the top of a 15-bit n, followed by the next byte. With one
			// carried bit b, n = b << 14 | d0 << 6 | d1 >> 2, and d1's low 2 bits become the new
			// carry.
			int n = buffer << (15 - bits);
			n |= data[offset] << (7 - bits);
			// The two-byte step runs only while fewer than 7 bits are carried and another byte
			// follows. At 7 carried bits, the next byte alone completes 15 bits, the fill below is
			// (1 << 0) - 1 = 0, and the carry resets.
			if (bits < 7 && data.Length - offset > 1) {
				n |= data[offset + 1] >> (1 + bits);
				buffer = data[offset + 1] & ((1 << (1 + bits)) - 1);
				bits++;
				offset += 2;
			}
			else {
				// On a last byte with fewer than 7 carried bits, the free low 7 - bits positions
				// are filled with ones. A lone 0xFF gives n = 0xFF << 7 | 0x7F = 0x7FFF.
				n |= (1 << (7 - bits)) - 1;
				buffer = 0;
				bits = 0;
				offset++;
			}
			
			n &= 0x7fff;
			// The top 10 bits pick the block base, and the low 5 bits are ORed into the code
			// point.
			output[written++] = (char)(_encodeA[n >> BlockBit] | (n & 31));
			
		}
        


		// A carry left when the two-byte step ended at the input's end becomes one 7-bit value
		// padded with ones, written from a short block. So 2 bytes give one long and one short
		// character.
		if (bits > 0) {
			int n = (buffer << (7 - bits)) & 0xff;
			n |= (1 << (7 - bits)) - 1;
			n &= 0x7f;
			output[written++] = (char)(_encodeB[n >> BlockBit] | (n & 31));
		}

		return new string(output, 0, written);
	}

    public byte[] Decode(string text) {

		var characters = text.Where(character => character is not '\n' and not '\r').ToArray();
		// An upper bound of 15 bits per character plus slack. The result is sliced to the bytes
		// actually written.
		var output = new byte[characters.Length * 15 / 8 + 2];
		
		int written = 0, buffer = 0, bits = 0;

		foreach (int point in characters) {
			// Encode writes a short-block character only last, so reaching one ends decoding, and
			// any later characters are ignored.
			bool atSplitter = point < _splitter;
			// A character whose 32-point block is outside the alphabet maps to 0xFFFD and is
			// rejected.
			int position = _decodeMap[point >> BlockBit];
			if (position == 0xfffd) {
				throw new RcloneCryptException(RcloneCryptError.BadEncoding, "illegal base32768 data");
			}
			
			// Rebuilds the value: the block index in the high bits and the code point's low 5 bits
			// below.
			position |= point & 0x1f;
			
			// A short character holds 7 bits, and its top 8 - bits complete the pending byte
			// (position >> (bits - 1)). The rest is fill. With no carry, all 7 bits are fill and
			// nothing is added.
			if (atSplitter) {
				if (bits > 0)
					output[written++] = (byte)((buffer << (8 - bits)) | (position >> (bits - 1)));
				
				return output[..written];
			}
			
			// The first byte joins the carry with the top 8 - bits of the 15 bits, the second
			// takes the next 8, and the low bits - 1 become the new carry. The carry shrinks by
			// one per character.
			if (bits > 0) {
				output[written++] = (byte)((buffer << (8 - bits)) | (position >> (7 + bits)));
				output[written++] = (byte)(position >> (bits - 1));
				buffer = position & ((1 << (bits - 1)) - 1);
				bits--;
			}
			else {
				// With no carry, the top 8 bits make one byte and the low 7 become the carry.
				output[written++] = (byte)(position >> 7);
				buffer = position & 127;
				bits = 7;
			}
		}

		// A carry left here is Encode's fill and is dropped. The single character for 0xFF yields
		// byte 0xFF and a discarded 7-bit carry of ones.
		return output[..written];
	}

    /// <summary>
    /// The constructor sorts this list before use, so its order here does not matter. Entries serve
    /// as block bases.
    /// </summary>
    private static readonly ushort[] SafeAlphabet = [
	384, 576, 608, 640, 1184, 1280, 1664, 1696, 1888, 1920, 1984, 4096, 4256, 4352, 4384, 4416,
		4480, 4576, 4608, 4640, 4704, 4832, 4896, 5024, 5056, 5152, 5184, 5216, 5248, 5280, 5312, 5344,
		5376, 5408, 5440, 5472, 5504, 5536, 5568, 5600, 5632, 5664, 5696, 5792, 5824, 6016, 6176, 6208,
		6336, 6528, 6624, 6688, 7104, 7168, 7424, 8672, 8896, 9024, 9056, 9088, 9120, 9152, 9216, 9472,
		9504, 9536, 9568, 9600, 9632, 9664, 9696, 9728, 9760, 9792, 9824, 9856, 9888, 9920, 9952, 9984,
		10016, 10048, 10112, 10144, 10240, 10272, 10304, 10336, 10368, 10400, 10432, 10464, 10496, 10528, 10560, 10592,
		10656, 10784, 10816, 10880, 10912, 10976, 11008, 11040, 11072, 11264, 11392, 11424, 11456, 11520, 11584, 11936,
		11968, 12736, 13312, 13344, 13376, 13408, 13440, 13472, 13504, 13536, 13568, 13600, 13632, 13664, 13696, 13728,
		13760, 13792, 13824, 13856, 13888, 13920, 13952, 13984, 14016, 14048, 14080, 14112, 14144, 14176, 14208, 14240,
		14272, 14304, 14336, 14368, 14400, 14432, 14464, 14496, 14528, 14560, 14592, 14624, 14656, 14688, 14720, 14752,
		14784, 14816, 14848, 14880, 14912, 14944, 14976, 15008, 15040, 15072, 15104, 15136, 15168, 15200, 15232, 15264,
		15296, 15328, 15360, 15392, 15424, 15456, 15488, 15520, 15552, 15584, 15616, 15648, 15680, 15712, 15744, 15776,
		15808, 15840, 15872, 15904, 15936, 15968, 16000, 16032, 16064, 16096, 16128, 16160, 16192, 16224, 16256, 16288,
		16320, 16352, 16384, 16416, 16448, 16480, 16512, 16544, 16576, 16608, 16640, 16672, 16704, 16736, 16768, 16800,
		16832, 16864, 16896, 16928, 16960, 16992, 17024, 17056, 17088, 17120, 17152, 17184, 17216, 17248, 17280, 17312,
		17344, 17376, 17408, 17440, 17472, 17504, 17536, 17568, 17600, 17632, 17664, 17696, 17728, 17760, 17792, 17824,
		17856, 17888, 17920, 17952, 17984, 18016, 18048, 18080, 18112, 18144, 18176, 18208, 18240, 18272, 18304, 18336,
		18368, 18400, 18432, 18464, 18496, 18528, 18560, 18592, 18624, 18656, 18688, 18720, 18752, 18784, 18816, 18848,
		18880, 18912, 18944, 18976, 19008, 19040, 19072, 19104, 19136, 19168, 19200, 19232, 19264, 19296, 19328, 19360,
		19392, 19424, 19456, 19488, 19520, 19552, 19584, 19616, 19648, 19680, 19712, 19744, 19776, 19808, 19840, 19904,
		19936, 19968, 20000, 20032, 20064, 20096, 20128, 20160, 20192, 20224, 20256, 20288, 20320, 20352, 20384, 20416,
		20448, 20480, 20512, 20544, 20576, 20608, 20640, 20672, 20704, 20736, 20768, 20800, 20832, 20864, 20896, 20928,
		20960, 20992, 21024, 21056, 21088, 21120, 21152, 21184, 21216, 21248, 21280, 21312, 21344, 21376, 21408, 21440,
		21472, 21504, 21536, 21568, 21600, 21632, 21664, 21696, 21728, 21760, 21792, 21824, 21856, 21888, 21920, 21952,
		21984, 22016, 22048, 22080, 22112, 22144, 22176, 22208, 22240, 22272, 22304, 22336, 22368, 22400, 22432, 22464,
		22496, 22528, 22560, 22592, 22624, 22656, 22688, 22720, 22752, 22784, 22816, 22848, 22880, 22912, 22944, 22976,
		23008, 23040, 23072, 23104, 23136, 23168, 23200, 23232, 23264, 23296, 23328, 23360, 23392, 23424, 23456, 23488,
		23520, 23552, 23584, 23616, 23648, 23680, 23712, 23744, 23776, 23808, 23840, 23872, 23904, 23936, 23968, 24000,
		24032, 24064, 24096, 24128, 24160, 24192, 24224, 24256, 24288, 24320, 24352, 24384, 24416, 24448, 24480, 24512,
		24544, 24576, 24608, 24640, 24672, 24704, 24736, 24768, 24800, 24832, 24864, 24896, 24928, 24960, 24992, 25024,
		25056, 25088, 25120, 25152, 25184, 25216, 25248, 25280, 25312, 25344, 25376, 25408, 25440, 25472, 25504, 25536,
		25568, 25600, 25632, 25664, 25696, 25728, 25760, 25792, 25824, 25856, 25888, 25920, 25952, 25984, 26016, 26048,
		26080, 26112, 26144, 26176, 26208, 26240, 26272, 26304, 26336, 26368, 26400, 26432, 26464, 26496, 26528, 26560,
		26592, 26624, 26656, 26688, 26720, 26752, 26784, 26816, 26848, 26880, 26912, 26944, 26976, 27008, 27040, 27072,
		27104, 27136, 27168, 27200, 27232, 27264, 27296, 27328, 27360, 27392, 27424, 27456, 27488, 27520, 27552, 27584,
		27616, 27648, 27680, 27712, 27744, 27776, 27808, 27840, 27872, 27904, 27936, 27968, 28000, 28032, 28064, 28096,
		28128, 28160, 28192, 28224, 28256, 28288, 28320, 28352, 28384, 28416, 28448, 28480, 28512, 28544, 28576, 28608,
		28640, 28672, 28704, 28736, 28768, 28800, 28832, 28864, 28896, 28928, 28960, 28992, 29024, 29056, 29088, 29120,
		29152, 29184, 29216, 29248, 29280, 29312, 29344, 29376, 29408, 29440, 29472, 29504, 29536, 29568, 29600, 29632,
		29664, 29696, 29728, 29760, 29792, 29824, 29856, 29888, 29920, 29952, 29984, 30016, 30048, 30080, 30112, 30144,
		30176, 30208, 30240, 30272, 30304, 30336, 30368, 30400, 30432, 30464, 30496, 30528, 30560, 30592, 30624, 30656,
		30688, 30720, 30752, 30784, 30816, 30848, 30880, 30912, 30944, 30976, 31008, 31040, 31072, 31104, 31136, 31168,
		31200, 31232, 31264, 31296, 31328, 31360, 31392, 31424, 31456, 31488, 31520, 31552, 31584, 31616, 31648, 31680,
		31712, 31744, 31776, 31808, 31840, 31872, 31904, 31936, 31968, 32000, 32032, 32064, 32096, 32128, 32160, 32192,
		32224, 32256, 32288, 32320, 32352, 32384, 32416, 32448, 32480, 32512, 32544, 32576, 32608, 32640, 32672, 32704,
		32736, 32768, 32800, 32832, 32864, 32896, 32928, 32960, 32992, 33024, 33056, 33088, 33120, 33152, 33184, 33216,
		33248, 33280, 33312, 33344, 33376, 33408, 33440, 33472, 33504, 33536, 33568, 33600, 33632, 33664, 33696, 33728,
		33760, 33792, 33824, 33856, 33888, 33920, 33952, 33984, 34016, 34048, 34080, 34112, 34144, 34176, 34208, 34240,
		34272, 34304, 34336, 34368, 34400, 34432, 34464, 34496, 34528, 34560, 34592, 34624, 34656, 34688, 34720, 34752,
		34784, 34816, 34848, 34880, 34912, 34944, 34976, 35008, 35040, 35072, 35104, 35136, 35168, 35200, 35232, 35264,
		35296, 35328, 35360, 35392, 35424, 35456, 35488, 35520, 35552, 35584, 35616, 35648, 35680, 35712, 35744, 35776,
		35808, 35840, 35872, 35904, 35936, 35968, 36000, 36032, 36064, 36096, 36128, 36160, 36192, 36224, 36256, 36288,
		36320, 36352, 36384, 36416, 36448, 36480, 36512, 36544, 36576, 36608, 36640, 36672, 36704, 36736, 36768, 36800,
		36832, 36864, 36896, 36928, 36960, 36992, 37024, 37056, 37088, 37120, 37152, 37184, 37216, 37248, 37280, 37312,
		37344, 37376, 37408, 37440, 37472, 37504, 37536, 37568, 37600, 37632, 37664, 37696, 37728, 37760, 37792, 37824,
		37856, 37888, 37920, 37952, 37984, 38016, 38048, 38080, 38112, 38144, 38176, 38208, 38240, 38272, 38304, 38336,
		38368, 38400, 38432, 38464, 38496, 38528, 38560, 38592, 38624, 38656, 38688, 38720, 38752, 38784, 38816, 38848,
		38880, 38912, 38944, 38976, 39008, 39040, 39072, 39104, 39136, 39168, 39200, 39232, 39264, 39296, 39328, 39360,
		39392, 39424, 39456, 39488, 39520, 39552, 39584, 39616, 39648, 39680, 39712, 39744, 39776, 39808, 39840, 39872,
		39904, 39936, 39968, 40000, 40032, 40064, 40096, 40128, 40160, 40192, 40224, 40256, 40288, 40320, 40352, 40384,
		40416, 40448, 40480, 40512, 40544, 40576, 40608, 40640, 40672, 40704, 40736, 40768, 40800, 40832, 40864, 40960,
		40992, 41024, 41056, 41088, 41120, 41152, 41184, 41216, 41248, 41280, 41312, 41344, 41376, 41408, 41440, 41472,
		41504, 41536, 41568, 41600, 41632, 41664, 41696, 41728, 41760, 41792, 41824, 41856, 41888, 41920, 41952, 41984,
		42016, 42048, 42080, 42144, 42240, 42272, 42304, 42336, 42368, 42400, 42432, 42464, 42560, 42656, 42688, 42752,
		42784, 42816, 42880, 43072,
	];

	/// <summary>
	/// Static initializers run in textual order, so this one sees SafeAlphabet already set only
	/// because it is declared after it.
	/// </summary>
	public static Base32768NameEncoding Instance { get; } = new(SafeAlphabet);
}
/// <summary>
/// PKCS#7 padding.
/// Always adds at least one byte, up to a whole block.
/// </summary>
public static class Pkcs7
{
    /// <summary>Pads <paramref name="data"/> to a whole number of blocks.</summary>
    public static byte[] Pad(int blockSize, ReadOnlySpan<byte> data)
    {
        // Limits the block size to 2 to 255, so the pad count always fits in the one byte it is
        // stored as.
        if (blockSize is <= 1 or >= 256)
        {
            throw new ArgumentOutOfRangeException(nameof(blockSize));
        }

        // Always 1 to blockSize bytes. With block 16, 16 bytes of data get 16 - 0 = 16 bytes (a
        // whole extra block), and 5 bytes get 11.
        int length = blockSize - data.Length % blockSize;
        byte[] output = new byte[data.Length + length];

        data.CopyTo(output.AsSpan(0, data.Length));
        output.AsSpan(data.Length).Fill((byte)length);

        return output;
    }

    /// <summary>Removes padding, throwing if it is not valid.</summary>
    public static ReadOnlySpan<byte> Unpad(int blockSize, ReadOnlySpan<byte> data)
    {
        // The same range as Pad, so a count written by Pad is always accepted here.
        if (blockSize is <= 1 or >= 256)
        {
            throw new ArgumentOutOfRangeException(nameof(blockSize));
        }

        if (data.Length == 0) {
            throw new RcloneCryptException(RcloneCryptError.PaddingNotFound, "bad PKCS#7 padding - not padded");
        }

        if (data.Length % blockSize != 0) {
            throw new RcloneCryptException(RcloneCryptError.PaddingNotAMultiple,
                "bad PKCS#7 padding - not a multiple of blocksize");
        }

        // The last byte is the pad count and must lie between 1 and blockSize.
        byte value = data[^1];
        if (value > blockSize) {
            throw new RcloneCryptException(RcloneCryptError.PaddingTooLong, "bad PKCS#7 padding - too long");
        }

        if (value == 0) {
            throw new RcloneCryptException(RcloneCryptError.PaddingTooShort, "bad PKCS#7 padding - too short");
        }

        // Checks every pad byte back from the end, including the last. Since value ≤ blockSize ≤
        // data.Length, the index stays inside the data.
        for (int index = 0; index < value; index++) {
            if (data[^(1 + index)] != value) {
                throw new RcloneCryptException(RcloneCryptError.PaddingNotAllTheSame,
                    "bad PKCS#7 padding - not all the same");
            }
        }

        // Returns a slice over the caller's data, not a copy.
        return data[..^value];
    }
}
