/*
 * Builds the exact byte messages that release signatures cover and verifies those signatures
 * against an embedded RSA public key. Digest yields lowercase hex SHA-256, which serves both as
 * file hashes inside messages and as the trusted key ID. ReleaseMessage and InventoryMessage
 * produce newline-separated texts with a versioned header line, so a caller must rebuild the
 * message exactly as the signer did before passing it to Verify.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

static class ReleaseTrust
{
    internal static string Digest(byte[] data)
    {
        // The result is 64 lowercase hex characters with dashes removed, which is the length
        // InventoryMessage requires of each file hash.
        using (var s = SHA256.Create()) return BitConverter.ToString(s.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
    }
    internal static byte[] ReleaseMessage(string product, string version, string hash, long size)
    {
        return Encoding.UTF8.GetBytes("StandaloneGlass release v1\n" + product + "\n" + version + "\n" + hash + "\n" + size.ToString(CultureInfo.InvariantCulture) + "\n");
    }
    internal static byte[] InventoryMessage(string product, string version, IDictionary<string, string> files)
    {
        if (files == null || files.Count == 0 || files.Count > 1000) throw new InvalidDataException("Invalid signed inventory.");
        var b = new StringBuilder("StandaloneGlass inventory v1\n" + product + "\n" + version + "\n");
        // Ordinal key sorting makes the signed text independent of dictionary enumeration order
        // and of culture.
        foreach (var p in files.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            // NUL separates name from hash and newline ends an entry, so banning them in names
            // keeps each entry unambiguous; hashes are checked only for length 64.
            if (p.Key.IndexOfAny(new[] { '\0', '\r', '\n' }) >= 0 || p.Value == null || p.Value.Length != 64) throw new InvalidDataException("Invalid signed file entry.");
            b.Append(p.Key).Append('\0').Append(p.Value).Append('\n');
        }
        return Encoding.UTF8.GetBytes(b.ToString());
    }
    internal static void Verify(byte[] message, string signature, string keyId)
    {
        // The caller's keyId must equal the digest of the embedded key XML, so a signature made
        // with any other key is rejected before RSA runs.
        if (keyId != Digest(Encoding.UTF8.GetBytes(ReleasePublicKey.Xml)) || string.IsNullOrEmpty(signature) || signature.Length > 2048)
            throw new InvalidDataException("Release signature is missing or uses an untrusted key. Current app kept.");
        using (var rsa = new RSACryptoServiceProvider())
        {
            rsa.PersistKeyInCsp = false;
            rsa.FromXmlString(ReleasePublicKey.Xml);
            if (!rsa.VerifyData(message, CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(signature)))
                throw new InvalidDataException("Release signature verification failed. Current app kept.");
        }
    }
}
static class ProductVersion
{
    internal const string Value = "0.1.10";
}
