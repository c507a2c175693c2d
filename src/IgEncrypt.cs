/*
 * Wraps byte arrays in two layers: SimpleCrypt pads the data with random bytes and XORs it with a
 * keystream built from a 16-bit seed it stores in its own output, then EncryptBytes runs that
 * through Rijndael with a SHA-256 key from MakeKeyArray. Decryption runs the layers in reverse
 * order. String forms are Base64 behind a prefix: "EN1:" for plain payloads and "ZipStreamEn1:"
 * for level data. Level data is deflate-compressed behind a length header before it is encrypted.
 * The default key is derived from SystemInfo.deviceUniqueIdentifier.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using UnityEngine;

public class IgEncrypt {
	/// <summary>
	/// Input shorter than the minimum legal size is zero-padded up to it, and longer input is cut
	/// to the maximum. Lengths in between are kept as they are. For example, a 5-byte key with
	/// MinSize 128 bits becomes 16 bytes: the 5 given bytes followed by 11 zeros.
	/// </summary>
	private static byte[] NormalizeKey(byte[] key, KeySizes ks) {
		byte[] kbytes = key;
		if (key == null || key.Length < ks.MinSize / 8) {
			kbytes = new byte[ks.MinSize / 8];
			IgUtils.ArrayFill(ref kbytes, (byte)0);
			if (key != null) {
				Array.Copy(key, kbytes, key.Length);
			}
		} else if (key.Length > ks.MaxSize / 8) {
			kbytes = new byte[ks.MaxSize / 8];
			Array.Copy(key, kbytes, kbytes.Length);
		}
		return kbytes;
	}

	private static RijndaelManaged CreateRijndaelManaged(byte[] key, byte[] iv) {
		RijndaelManaged rm = new RijndaelManaged();
		rm.Key = NormalizeKey(key, rm.LegalKeySizes[0]);
		// The IV length must equal the block size, so it is sized from LegalBlockSizes rather than
		// LegalKeySizes. Every call in this class passes a null iv, which becomes zero-filled.
		rm.IV = NormalizeKey(iv, rm.LegalBlockSizes[0]);
		return rm;
	}

	/// <summary>
	/// Returns null for empty data, an empty key or a CryptographicException. The output is padded
	/// up to a whole number of blocks.
	/// </summary>
	public static byte[] EncryptBytes(byte[] data, byte[] key, byte[] iv) {
		if (data == null || data.Length <= 0) {
			return null;
		}
		if (key == null || key.Length <= 0) {
			return null;
		}
		try {
			byte[] resultBytes;
			using (RijndaelManaged rm = CreateRijndaelManaged(key, iv)) {
				ICryptoTransform encryptor = rm.CreateEncryptor(rm.Key, rm.IV);
				using (MemoryStream ms = new MemoryStream()) {
					using (CryptoStream cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write)) {
						cs.Write(data, 0, data.Length);
						// FlushFinalBlock writes the last padded block, so ms.ToArray must come
						// after it or the tail would be missing.
						cs.FlushFinalBlock();
						resultBytes = ms.ToArray();
					}
				}
			}
			return resultBytes;
		}
		catch (CryptographicException) {
			return null;
		}
	}

	public static byte[] DecryptBytes(byte[] data, byte[] key, byte[] iv) {
		if (data == null || data.Length <= 0) {
			return null;
		}
		if (key == null || key.Length <= 0) {
			return null;
		}
		try {
			byte[] clearBytes;
			using (RijndaelManaged rm = CreateRijndaelManaged(key, iv)) {
				ICryptoTransform decryptor = rm.CreateDecryptor(rm.Key, rm.IV);
				using (MemoryStream ms = new MemoryStream(data)) {
					using (CryptoStream cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read)) {
						// Plaintext is never longer than its ciphertext, so data.Length is enough
						// room. Passing false lets the read stop at end of stream, and the resize
						// then trims the space the removed padding left over.
						clearBytes = new byte[data.Length];
						int bytesRead = cs.ReadAtLeast(clearBytes, data.Length, false);
						Array.Resize(ref clearBytes, bytesRead);
					}
				}
			}
			return clearBytes;
		}
		catch (CryptographicException) {
			return null;
		}
	}

	public static byte[] SimpleCrypt(byte[] data) {
		if (data == null || data.Length == 0) {
			return null;
		}
		// Range's upper bound is exclusive, so there are 50 to 99 pad bytes. The output layout is
		// [length][pad][seed low][seed high][payload][pad]. For example, 10 data bytes with
		// buffLength 60 give 133 bytes, with the payload at indexes 63 to 72.
		byte buffLength = (byte)UnityEngine.Random.Range(50, 100);
		uint seed = (uint)(UnityEngine.Random.Range(0, 0x10000) & 0xffff);
		byte[] result = new byte[data.Length + buffLength * 2 + 3];
		result[0] = buffLength;
		for (int i = 0; i < buffLength; i++) {
			result[i + 1] = (byte)UnityEngine.Random.Range(0, 256);
			result[result.Length - i - 1] = (byte)UnityEngine.Random.Range(0, 256);
		}
		result[buffLength + 1] = (byte)seed;
		result[buffLength + 2] = (byte)(seed >> 8);
		for (int i = 0; i < data.Length; i++) {
			// The seed advances before each byte and wraps modulo 2^32. Bits 16 to 23 form the XOR
			// byte, so SimpleDecrypt regenerates the same sequence from the stored seed.
			seed = seed * 214009 + 2531011;
			result[buffLength + 3 + i] = (byte)(data[i] ^ (byte)(seed >> 16));
		}
		return result;
	}

	public static byte[] SimpleDecrypt(byte[] data) {
		if (data == null || data.Length == 0) {
			return null;
		}
		byte buffLength = data[0];
		// A buffer too short for both pads and the header gives null. A buffer of exactly that
		// length gives an empty array.
		if (data.Length < buffLength * 2 + 3) {
			return null;
		}
		byte[] result = new byte[data.Length - (buffLength * 2 + 3)];
		// Rebuilds the 16-bit seed from its low and high bytes as SimpleCrypt stored them.
		uint seed = (uint)((data[buffLength + 1] & 0xff) | ((data[buffLength + 2] << 8) & 0xff00));
		for (int i = 0; i < result.Length; i++) {
			seed = seed * 214009 + 2531011;
			result[i] = (byte)(data[buffLength + 3 + i] ^ (byte)(seed >> 16));
		}
		return result;
	}

	public static byte[] MakeKeyArray(string key) {
		// Returns null whenever IsBlank is true. Otherwise the ASCII bytes of the key are hashed
		// into 32 bytes, which NormalizeKey keeps unchanged.
		if (key.IsBlank()) {
			return null;
		}
		var sha256 = SHA256.Create();
		sha256.ComputeHash(Encoding.ASCII.GetBytes(key));
		return sha256.Hash;
	}

	/// <summary>
	/// The key is recomputed on each access. Because Encrypt and DecryptIfNeed both pass it through
	/// MakeKeyArray again, EncryptWithPrefix and DecryptIfNeed(str, out) derive the same key bytes.
	/// </summary>
	public static string encryptionKey { get { return Convert.ToBase64String(MakeKeyArray(SystemInfo.deviceUniqueIdentifier)); } }
	public const string encryptedPrefix = "EN1:";
	private const string compressedEncryptedPrefix = "ZipStreamEn1:";

	public static string EncryptWithPrefix(byte[] data) {
		var encrypted = Encrypt(data, encryptionKey);
		return encrypted == null ? null : encryptedPrefix + Convert.ToBase64String(encrypted);
	}

	public static byte[] Encrypt(byte[] data, string key) {
		return EncryptBytes(SimpleCrypt(data), MakeKeyArray(key), null);
	}

	public static bool IsEncrypted(string data) {
		return data != null && data.StartsWith(encryptedPrefix);
	}

	public static bool IsEncryptedFile(string path) {
		if (!File.Exists(path)) {
			return false;
		}
		try {
			// Reads only the first bytes and compares them with the prefix. Only an IOException is
			// absorbed, and it counts as not encrypted.
			var fs = File.OpenRead(path);
			if (fs != null) {
				byte[] buff = new byte[encryptedPrefix.Length];
				var len = fs.Read(buff, 0, encryptedPrefix.Length);
				fs.Close();
				if (len == encryptedPrefix.Length && buff.FromBytesArray() == encryptedPrefix) {
					return true;
				}
			}
		}
		catch (IOException) {
		}
		return false;
	}

	public static string RemovePrefix(string data) {
		if (data == null) {
			return null;
		}
		if (data.StartsWith(encryptedPrefix)) {
			return data.Substring(encryptedPrefix.Length);
		}
		return data;
	}

	public static byte[] ReEncrypt(string data, string srcKey, string dstKey) {
		if (!data.IsValuable()) {
			return null;
		}
		byte[] allBytes;
		// Prefixed input is decoded; if both keys are equal, the stored ciphertext is returned
		// without being decrypted. Unprefixed input is taken as Base64 plaintext and encrypted
		// with dstKey.
		if (IsEncrypted(data)) {
			byte[] bytes = Convert.FromBase64String(RemovePrefix(data));
			if (srcKey == dstKey) {
				return bytes;
			}
			allBytes = Decrypt(bytes, MakeKeyArray(srcKey));
		}
		else {
			allBytes = Convert.FromBase64String(data);
		}
		return Encrypt(allBytes, dstKey);
	}

	public static string ReEncryptWithPrefix(byte[] data, string srcKey) {
		return EncryptWithPrefix(Decrypt(Convert.ToBase64String(data), MakeKeyArray(srcKey)));
	}

	public static byte[] DecryptIfNeed(string str, out bool encrypted) {
		return DecryptIfNeed(str, MakeKeyArray(encryptionKey), out encrypted);
	}

	public static byte[] DecryptIfNeed(string str, byte[] key, out bool encrypted) {
		// A null result with encrypted false means the input had no prefix. A null result with
		// encrypted true means decryption failed.
		encrypted = str.StartsWith(encryptedPrefix);
		if (!encrypted) {
			return null;
		}
		return Decrypt(str.Substring(encryptedPrefix.Length), key);
	}

	public static byte[] Decrypt(string str, byte[] key) {
		return Decrypt(Convert.FromBase64String(str), key);
	}

	private static byte[] Decrypt(byte[] data, byte[] key) {
		// This reverses Encrypt: Rijndael comes off first, then the XOR layer. A null from
		// DecryptBytes passes through SimpleDecrypt as null.
		return SimpleDecrypt(DecryptBytes(data, key, null));
	}

	// レベルを文字列化
	public static string EncryptedLevelStore(byte[] data) {
		if (data == null) {
			return null;
		}
		using (MemoryStream ms = new MemoryStream()) {
			BinaryWriter bw = new BinaryWriter(ms);
			DeflaterOutputStream zout = new DeflaterOutputStream(ms);
			// The stream layout is a 4-byte length written by BinaryWriter, followed by the
			// deflated bytes, both in the same MemoryStream. EncryptedLevelRestore reads them back
			// in that order.
			bw.Write(data.Length);
			zout.Write(data, 0, data.Length);
			zout.Flush();
			zout.Close();

			return EncryptLevel(ms.GetBuffer(), MakeKeyArray(encryptionKey));
		}
	}

	// Dataを暗号化する
	private static string EncryptLevel(byte[] data, byte[] key) {
		if (data == null) {
			return null;
		}

		byte[] encrypted = EncryptBytes(SimpleCrypt(data), key, null);

		return compressedEncryptedPrefix + Convert.ToBase64String(encrypted);
	}

	public static string ReEncryptLevel(string data, string srcKey, string dstKey) {
		if (string.IsNullOrEmpty(data)) {
			return null;
		}
		// Equal keys return the input string itself, skipping decryption and re-encryption.
		if (srcKey == dstKey) {
			return data;
		}
		return EncryptLevel(DecryptLevel(data, MakeKeyArray(srcKey)), MakeKeyArray(dstKey));
	}

	private static byte[] DecryptLevel(string data, byte[] key) {
		if (data == null) {
			return null;
		}

		// Data with "ZipStream:" is returned undecrypted only when key is null. Callers that pass
		// a key get null for it, as they do for any other prefix.
		const string uncompressedPrefix = "ZipStream:";

		string levelData;
		bool encrypted = false;
		if (data.StartsWith(uncompressedPrefix)) {
			levelData = data.Substring(uncompressedPrefix.Length);
		}
		else if (data.StartsWith(compressedEncryptedPrefix)) {
			encrypted = true;
			levelData = data.Substring(compressedEncryptedPrefix.Length);
		}
		else {
			return null;
		}

		byte[] rawData = Convert.FromBase64String(levelData);

		if (encrypted) {
			rawData = Decrypt(rawData, key);
		}
		else if (key != null) {
			return null;
		}

		return rawData;
	}

	// 文字列化したレベルを復元する
	public static byte[] EncryptedLevelRestore(string data) {
		byte[] buff = DecryptLevel(data, MakeKeyArray(encryptionKey));
		if (buff == null) {
			return null;
		}

		byte[] rawData = null;

		MemoryStream ms = new MemoryStream(buff);

		InflaterInputStream zin = new InflaterInputStream(ms);

		BinaryReader br = new BinaryReader(ms);
		// The length is read before anything reads from zin, so inflation starts right after the
		// 4-byte header.
		int length = br.ReadInt32();
		rawData = new byte[length];
		zin.ReadAtLeast(rawData, length, false);

		zin.Close();
		ms.Close();

		return rawData;
	}

	/// <summary>
	/// This pair uses the Rijndael layer alone, with no SimpleCrypt padding and no prefix.
	/// DecryptString turns any exception, such as bad Base64, into null.
	/// </summary>
	public static string EcryptString(string data, string key) {
		return Convert.ToBase64String(EncryptBytes(Encoding.UTF8.GetBytes(data), MakeKeyArray(key), null));
	}

	public static string DecryptString(string data, string key) {
		try {
			byte[] buff = DecryptBytes(Convert.FromBase64String(data), MakeKeyArray(key), null);
			if (buff == null) {
				return null;
			}
			return Encoding.UTF8.GetString(buff);
		}
		catch (Exception) {
			return null;
		}
	}

	/// <summary>
	/// Round-trips 1000 random bytes through both layers and compares the result with the original.
	/// </summary>
	public static void Test() {
		byte[] orgData = new byte[1000];
		for (int i = 0; i < orgData.Length; i++) {
			orgData[i] = (byte)UnityEngine.Random.Range(0, 256);
		}

		byte[] key = MakeKeyArray("testkey");

		byte[] encrypted = EncryptBytes(SimpleCrypt(orgData), key, null);
		File.WriteAllBytes("C:\\encrypted.d2", encrypted);

		byte[] decrypted = Decrypt(encrypted, key);

		IgUtils.ArrayCompare(orgData, decrypted);
	}
}
