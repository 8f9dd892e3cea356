/*
 * Checks a release artifact against a detached ECDSA signature made with the embedded update key.
 * The signed text binds the artifact's file name to its SHA-256.
 */
using System.Security.Cryptography;
using System.Text;

namespace Lorvitor.Updates;

internal static class ArtifactSignature
{
	internal static byte[] Payload(Stream artifact, string fileName, string? verifiedHash = null)
	{
		var hash = Convert.ToHexString(SHA256.HashData(artifact));
		if (verifiedHash != null && !hash.Equals(verifiedHash, StringComparison.OrdinalIgnoreCase))
		{
			throw new CryptographicException("The release artifact differs from the verified SHA-256.");
		}

		// Convert.ToHexString yields uppercase hex. The fixed label and the NUL separators keep
		// the name and the hash from running together.
		return Encoding.UTF8.GetBytes("LorvitorScope public release archive v1\0" + fileName + "\0" + hash);
	}

	internal static void Verify(Stream artifact, string fileName, Stream signature)
	{
		using var key = ECDsa.Create();
		key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(UpdatePublicKey.Value), out _);
		var bytes = new byte[64];
		// Exactly 64 bytes, the fixed-field layout that VerifyData reads by default.
		if (signature.Length != bytes.Length)
		{
			throw new CryptographicException("Invalid release artifact signature length.");
		}
		signature.ReadExactly(bytes);
		if (!key.VerifyData(Payload(artifact, fileName), bytes, HashAlgorithmName.SHA256))
		{
			throw new CryptographicException("The release artifact signature does not match.");
		}
	}
}
