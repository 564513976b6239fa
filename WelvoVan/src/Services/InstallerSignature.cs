using System;
using System.IO;
using System.Security.Cryptography;
using WelvoVan;

namespace WelvoVan.Services;

/// <summary>
/// Confirms that an installer or a downloaded update really came from the publisher.
///
/// Each installer has a detached signature at <c>SignaturePathFor(installer)</c>. <see cref="Verify"/>
/// checks that signature against the publisher's public key. Any failure, such as a missing signature, a
/// corrupt file or a signature that does not match, yields false.
/// </summary>
public static class InstallerSignature
{
    /// <summary>
    /// The detached signature of an installer sits beside it, with the installer's extension replaced
    /// by <c>.idx12</c>.
    /// </summary>
    public static string SignaturePathFor(string installerPath) => Path.ChangeExtension(installerPath, "idx12");

    /// <summary>
    /// True only when <paramref name="path"/> has a valid detached signature. Any failure (missing file,
    /// corrupt base64, tampered binary, forged signature) returns false.
    /// </summary>
    public static bool Verify(string path, string base64SubjectPublicKeyInfo)
    {
        // The outer catch turns any unexpected exception, such as an unreadable installer or a key
        // RSA cannot import, into false. The method never throws.
        try
        {
            byte[] keyBytes;
            try
            {
                // Trim removes surrounding whitespace or newlines from the key text, which would
                // otherwise fail base64 decoding.
                keyBytes = Convert.FromBase64String(base64SubjectPublicKeyInfo.Trim());
            }
            catch (FormatException)
            {
                AppLogger.LogError(
                    "Developer public key is not valid base64. The constant may have been corrupted by the comment syntax — replace the Base64 text between the backticks with a clean key (no apostrophes).",
                    nameof(InstallerSignature),
                    null);
                return false;
            }

            // An empty key string decodes to zero bytes without a FormatException, so it is
            // rejected here instead.
            if (keyBytes.Length == 0)
            {
                AppLogger.LogError(
                    "Developer public key decoded to empty bytes.",
                    nameof(InstallerSignature),
                    null);
                return false;
            }

            // The signature path comes from the installer path. For "setup.exe" it is
            // "setup.idx12" in the same folder.
            var sigPath = SignaturePathFor(path);
            if (!File.Exists(sigPath))
            {
                AppLogger.LogError(
                    $"Detached signature not found at: {sigPath}.",
                    nameof(InstallerSignature),
                    null);
                return false;
            }

            byte[] signature;
            try
            {
                // The signature file holds base64 text, not raw bytes. Trim lets a trailing
                // newline in the file pass.
                signature = Convert.FromBase64String(File.ReadAllText(sigPath).Trim());
            }
            catch (Exception ex)
            {
                AppLogger.LogError(
                    $"Detached .idx12 is not valid base64: {ex.Message}",
                    nameof(InstallerSignature),
                    null);
                return false;
            }

            // An empty or whitespace-only file decodes to zero bytes and is rejected before RSA
            // sees it.
            if (signature.Length == 0)
            {
                AppLogger.LogError(
                    "Detached .idx12 signature was empty.",
                    nameof(InstallerSignature),
                    null);
                return false;
            }

            byte[] hash;
            // The installer is streamed through SHA-256, so large files are never loaded into
            // memory whole.
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(path))
            {
                hash = sha.ComputeHash(stream);
            }

            using var rsa = RSA.Create();
            rsa.ImportSubjectPublicKeyInfo(keyBytes, out _);

            // VerifyData hashes its input with SHA-256 again. The signature must therefore be an
            // RSA-PSS signature over the 32-byte file digest, not over the file bytes. Signing
            // must use the same scheme.
            var ok = rsa.VerifyData(
                hash,
                signature,
                HashAlgorithmName.SHA256,
                RSASignaturePadding.Pss);

            // A mismatch is logged but still returns the result. Nothing is thrown.
            if (!ok)
            {
                AppLogger.LogError(
                    "Signature check failed: the file does not match the .idx12 signed by the publisher.",
                    nameof(InstallerSignature),
                    null);
            }

            // True here means every check above passed: key decoded, signature present and
            // non-empty, and RSA-PSS verification succeeded.
            return ok;
        }
        catch (Exception ex)
        {
            AppLogger.LogError($"Installer signature verification error: {ex.Message}", nameof(InstallerSignature), ex);
            return false;
        }
    }
}
