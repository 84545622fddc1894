/*
 * Turns addresses into URIs the client may contact, and checks that a signed feed envelope
 * verifies against a PEM public key before its JSON payload is parsed. TransportUri is applied to
 * feed addresses and to release URLs resolved against them. FileSha256Async supplies the lowercase
 * hex hashes that DistributionClient and GameLibrary compare, ignoring case, with signed values.
 */
using System.Security.Cryptography;
using System.Text;

namespace QuanoMex.Core;

public static class FeedSecurity
{
    /// <summary>
    /// Resolves address, against baseUri when given. Only https, or http to this PC, is accepted.
    /// </summary>
    public static Uri TransportUri(string address, Uri? baseUri = null)
    {
        Uri? uri = null;
        // An absolute address ignores baseUri, and a relative one such as "images/a.png" replaces
        // the last segment of the base. The scheme check below runs on the resolved result.
        if (string.IsNullOrWhiteSpace(address) || !(baseUri == null ? Uri.TryCreate(address.Trim(), UriKind.Absolute, out uri) : Uri.TryCreate(baseUri, address.Trim(), out uri)))
            throw new InvalidDataException("Enter a full address that starts with https://.");
        if (uri.Scheme == Uri.UriSchemeHttps || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback)) return uri;
        throw new InvalidDataException("Use an https:// address. Plain http:// is allowed only for a publisher on this PC (localhost).");
    }

    /// <summary>
    /// Checks the signature with the PEM key before the payload is read.
    /// </summary>
    public static Feed Verify(SignedFeed? envelope, string publicKeyPem)
    {
        if (envelope?.Payload is not { } payload || envelope.Signature is not { } signature) throw new InvalidDataException("The update feed is incomplete.");
        byte[] bytes;
        // A malformed signature becomes an InvalidDataException, while a well-formed signature
        // that fails the check becomes a CryptographicException.
        try { bytes = Convert.FromBase64String(signature); }
        catch (FormatException) { throw new InvalidDataException("The update feed signature is malformed."); }
        using var key = ECDsa.Create();
        key.ImportFromPem(publicKeyPem);
        // The check covers the exact UTF-8 bytes of the payload text, so any edit to it, even in
        // whitespace, fails.
        if (!key.VerifyData(Encoding.UTF8.GetBytes(payload), bytes, HashAlgorithmName.SHA256)) throw new CryptographicException("The update feed is not signed by Garnenia Studio.");
        // Even a payload with a valid signature can still throw here if it is not a complete feed.
        return Json.Read<Feed>(payload);
    }

    internal static async Task<string> FileSha256Async(string path, CancellationToken token)
    {
        await using var stream = File.OpenRead(path);
        return Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, token).ConfigureAwait(false));
    }
}
