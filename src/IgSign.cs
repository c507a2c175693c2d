using System.Security.Cryptography;

/// <summary>
/// Checks the signature of the game's signed data (the bundle version, signed resources and
/// updates). The public key and the data signatures are not part of this build, so the check stays
/// in force and refuses everything.
/// </summary>
public static class IgSign
{
	/// <summary>
	/// The key the signed data is checked against; empty here.
	/// </summary>
	public static readonly RSAParameters rsaPublicKey = new RSAParameters();

	public static bool VerifyDataSign(byte[] data, string signType)
	{
		return false;
	}
}
