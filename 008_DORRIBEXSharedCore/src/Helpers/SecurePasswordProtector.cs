/*
 * Encrypts a password with AES-GCM under one 32-byte key and turns prefixed values back into text.
 * The key is created on first use and reused after that. Both directions get the key through
 * GetOrCreateKeyAsync, which tries MAUI SecureStorage first. It falls back to a DPAPI-wrapped key
 * file only for the exceptions that IsSecureStorageUnavailable recognises. If the stored key is
 * lost or replaced, every value protected earlier can no longer be decrypted.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Maui.Storage;
using MvvmCross;
using DORRIBEX.Shared.Core.Services;

namespace DORRIBEX.Shared.Core.Helpers;

/// <summary>
/// Protects secrets such as the WebXi instrument password using a per-platform secure storage.
/// Android uses the Android Keystore via MAUI SecureStorage.
/// Windows uses SecureStorage when available, otherwise DPAPI (current-user scope).
/// Stored format: "AESGCM1:" prefix followed by base64 of nonce (12 bytes) || tag (16 bytes) || ciphertext.
/// </summary>
public static class SecurePasswordProtector
{
	private const string KeyName = "InstrumentPasswordEncryptionKey";
	private const string Prefix = "AESGCM1:";
	private const int KeySizeBytes = 32;
	private const int NonceSizeBytes = 12;
	private const int TagSizeBytes = 16;

	/// <summary>
	/// Returns true if the given stored value uses the encrypted format produced by <see cref="ProtectAsync"/>.
	/// Values that are not prefixed are considered plaintext legacy entries.
	/// </summary>
	public static bool IsProtected(string storedValue)
	{
		return !string.IsNullOrEmpty(storedValue) && storedValue.StartsWith(Prefix, StringComparison.Ordinal);
	}

	public static async Task<string> ProtectAsync(string password)
	{
		// Null or empty input gives null rather than an encrypted empty string.
		if (string.IsNullOrEmpty(password))
		{
			return null;
		}
		byte[] key = await GetOrCreateKeyAsync().ConfigureAwait(false);
		byte[] plainBytes = Encoding.UTF8.GetBytes(password);
		// A fresh nonce on each call means the same password gives a different output every time.
		// The nonce is stored with the result so decryption can reuse it.
		byte[] nonce = RandomNumberGenerator.GetBytes(NonceSizeBytes);
		byte[] cipher = new byte[plainBytes.Length];
		byte[] tag = new byte[TagSizeBytes];
		using (var aes = new AesGcm(key, TagSizeBytes))
		{
			aes.Encrypt(nonce, plainBytes, cipher, tag);
		}
		// The layout is nonce, then tag, then ciphertext. For a 5-byte password that is 12 + 16 +
		// 5 = 33 bytes, which is 44 base64 characters, or 52 with the prefix.
		byte[] combined = new byte[NonceSizeBytes + TagSizeBytes + cipher.Length];
		Buffer.BlockCopy(nonce, 0, combined, 0, NonceSizeBytes);
		Buffer.BlockCopy(tag, 0, combined, NonceSizeBytes, TagSizeBytes);
		Buffer.BlockCopy(cipher, 0, combined, NonceSizeBytes + TagSizeBytes, cipher.Length);
		return Prefix + Convert.ToBase64String(combined);
	}

	public static async Task<string> UnprotectAsync(string storedValue)
	{
		// Unprefixed values, including legacy plaintext, give null here rather than passing
		// through unchanged.
		if (!IsProtected(storedValue))
		{
			return null;
		}
		byte[] key = await GetOrCreateKeyAsync().ConfigureAwait(false);
		string b64 = storedValue[Prefix.Length..];
		byte[] combined = Convert.FromBase64String(b64);
		byte[] nonce = new byte[NonceSizeBytes];
		byte[] tag = new byte[TagSizeBytes];
		// The ciphertext is whatever follows the 28-byte header. Its length equals the plaintext
		// length because GCM adds no padding.
		byte[] cipher = new byte[combined.Length - NonceSizeBytes - TagSizeBytes];
		Buffer.BlockCopy(combined, 0, nonce, 0, NonceSizeBytes);
		Buffer.BlockCopy(combined, NonceSizeBytes, tag, 0, TagSizeBytes);
		Buffer.BlockCopy(combined, NonceSizeBytes + TagSizeBytes, cipher, 0, cipher.Length);
		byte[] plainBytes = new byte[cipher.Length];
		using (var aes = new AesGcm(key, TagSizeBytes))
		{
			// Decrypt checks the tag and throws if the key, nonce, tag or ciphertext does not
			// match.
			aes.Decrypt(nonce, cipher, tag, plainBytes);
		}
		return Encoding.UTF8.GetString(plainBytes);
	}

	private static async Task<byte[]> GetOrCreateKeyAsync()
	{
		try
		{
			string existing = await SecureStorage.Default.GetAsync(KeyName).ConfigureAwait(false);
			// An empty stored entry counts as absent, so a new key is generated and written over
			// it.
			if (!string.IsNullOrEmpty(existing))
			{
				return Convert.FromBase64String(existing);
			}
			byte[] key = RandomNumberGenerator.GetBytes(KeySizeBytes);
			await SecureStorage.Default.SetAsync(KeyName, Convert.ToBase64String(key)).ConfigureAwait(false);
			return key;
		}
		catch (Exception ex) when (IsSecureStorageUnavailable(ex))
		{
			// Any other SecureStorage failure goes on to the caller unchanged.
			return GetOrCreateKeyWithDpapi();
		}
	}

	private static bool IsSecureStorageUnavailable(Exception ex)
	{
		// The last case is matched by the exception's type name string, not by its type.
		return ex is PlatformNotSupportedException || ex is NotImplementedException ||
			string.Equals(ex.GetType().Name, "NotImplementedInReferenceAssemblyException", StringComparison.Ordinal);
	}

	private static byte[] GetOrCreateKeyWithDpapi()
	{
		// Outside Windows there is no second store, so key access fails whenever SecureStorage is
		// unavailable.
		if (!OperatingSystem.IsWindows())
		{
			throw new PlatformNotSupportedException("No secure key store is available on this platform.");
		}
		string path = GetDpapiKeyFilePath();
		if (File.Exists(path))
		{
			byte[] stored = File.ReadAllBytes(path);
			// The file holds the key wrapped by DPAPI in current-user scope, so only the same
			// Windows user can unwrap it.
			return ProtectedData.Unprotect(stored, null, DataProtectionScope.CurrentUser);
		}
		byte[] key = RandomNumberGenerator.GetBytes(KeySizeBytes);
		byte[] protectedKey = ProtectedData.Protect(key, null, DataProtectionScope.CurrentUser);
		File.WriteAllBytes(path, protectedKey);
		return key;
	}

	private static string GetDpapiKeyFilePath()
	{
		string dataDir = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
		var ioc = Mvx.IoCProvider;
		var appDetails = ioc.Resolve<IAppDetails>();
		// The folder name comes from IAppDetails resolved through the IoC container, so the
		// container must be ready before the first fallback key access.
		string appFolder = appDetails.BkApplication == BkApplication.Noise ? "Noise Partner" : "Enviro Noise Partner";
		string full = Path.Combine(dataDir, appFolder);
		Directory.CreateDirectory(full);
		return Path.Combine(full, "instrument-password.key");
	}
}
