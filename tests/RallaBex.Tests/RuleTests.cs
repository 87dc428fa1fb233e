/*
 * Calls the hashing helper directly, with no device or backend. A value encrypted under the shared
 * secret comes back only with that same secret, and an empty string decrypts to empty. A PIN hash
 * validates only its own PIN when the same secret, iteration count and size are passed to both
 * calls.
 */
using System;
using RallaBex.Helpers;
using Xunit;

namespace RallaBex.Tests
{
	public class RuleTests {
		readonly BouncyCastleHashing hasher = new BouncyCastleHashing();

		[Fact]
		public void StoredSecretsComeBackOnlyWithTheirSecret() {
			string sealed_token = hasher.Encrypt("token-123", BouncyCastleHashing.salt_and_pepper);
			Assert.NotEqual("token-123", sealed_token);
			Assert.Equal("token-123", hasher.Decrypt(sealed_token, BouncyCastleHashing.salt_and_pepper));
			Assert.Equal("", hasher.Decrypt("", BouncyCastleHashing.salt_and_pepper));
			string other;
			// Decrypting under another secret may throw or may return other text; either way the
			// assert below passes.
			try { other = hasher.Decrypt(sealed_token, "another secret"); } catch (Exception) { other = null; }
			Assert.NotEqual("token-123", other);
		}

		[Fact]
		public void PinHashAcceptsOnlyItsPin() {
			string hash = hasher.CreatePasswordHash_Single("1234", BouncyCastleHashing.salt_and_pepper, 1000, 128);
			Assert.True(hasher.ValidatePassword_Single("1234", hash, BouncyCastleHashing.salt_and_pepper, 1000, 128));
			Assert.False(hasher.ValidatePassword_Single("1235", hash, BouncyCastleHashing.salt_and_pepper, 1000, 128));
		}
	}
}
