using System;
using System.Security.Cryptography;

/// <summary>
/// RSA helpers for the signatures of store receipts and game data (SHA1 with RSA, PKCS#1 v1.5,
/// Base64 signatures).
/// </summary>
public static class IgCryptography
{
	/// <summary>
	/// The key of a Base64 X.509 SubjectPublicKeyInfo block, as stores hand out public keys.
	/// </summary>
	public static RSAParameters RSAParametersFromPublicKeyInfo(string base64PublicKeyInfo)
	{
		using (RSA rsa = RSA.Create())
		{
			int read;
			rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(base64PublicKeyInfo), out read);
			return rsa.ExportParameters(false);
		}
	}

	/// <summary>
	/// True only when sign (Base64) is a valid signature of data under key; a missing key or
	/// signature fails.
	/// </summary>
	public static bool VerifyDataSign(byte[] data, string sign, RSAParameters key)
	{
		if (data == null || string.IsNullOrEmpty(sign) || key.Modulus == null || key.Exponent == null)
			return false;
		try
		{
			using (RSA rsa = RSA.Create())
			{
				rsa.ImportParameters(key);
				return rsa.VerifyData(data, Convert.FromBase64String(sign), HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);
			}
		}
		catch (CryptographicException)
		{
			return false;
		}
		catch (FormatException)
		{
			return false;
		}
	}
}
