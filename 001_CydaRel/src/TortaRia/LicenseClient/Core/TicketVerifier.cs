/*
 * Checks that a licence ticket's signature matches its claims, using an RSA public key supplied as
 * PEM text. The constructor parses the PEM once and keeps only the modulus and exponent. It reads
 * them from the SubjectPublicKeyInfo DER structure with a small forward-only reader. Verify
 * serializes the claims again as canonical JSON and checks a SHA-256, PKCS#1 v1.5 signature over
 * those UTF-8 bytes. A signature that is not base64, or claims the serializer rejects, gives false
 * instead of an exception.
 */
using System.Security.Cryptography;
using System.Text;

namespace TortaRia.LicenseClient.Core;

public sealed class TicketVerifier
{
    /// <summary>
    /// Built-in key that Production() verifies against; tickets signed with a different private key
    /// will not verify with it.
    /// </summary>
    private const string ProductionPublicKeyPem = ProductionKey.Pem;

    private readonly RSAParameters _key;

    public TicketVerifier(string publicKeyPem) => _key = ParseSubjectPublicKeyInfo(publicKeyPem);

    public static TicketVerifier Production() => new(ProductionPublicKeyPem);

    public bool Verify(Ticket ticket)
    {
        byte[] signature;
        try { signature = Convert.FromBase64String(ticket.Signature); }
        catch (FormatException) { return false; }
        string canonical;
        // The bytes checked are this serialization, not the text as received, so it must match
        // what was signed byte for byte.
        try { canonical = CanonicalJson.Serialize(ticket.Claims.Raw()); }
        catch (NotSupportedException) { return false; }

        using RSA rsa = RSA.Create();
        // Only the public parts are imported, so this instance can verify but not sign.
        rsa.ImportParameters(_key);
        return rsa.VerifyData(Encoding.UTF8.GetBytes(canonical), signature,
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }

    internal static RSAParameters ParseSubjectPublicKeyInfo(string pem)
    {
        // Drops blank lines and the "-----" header and footer, and joins the rest into one base64
        // string; Trim also removes the '\r' of CRLF line endings.
        string base64 = string.Concat(pem.Split('\n').Select(line => line.Trim())
            .Where(line => line.Length > 0 && !line.StartsWith("-----", StringComparison.Ordinal)));
        DerReader root = new DerReader(Convert.FromBase64String(base64));
        DerReader subject = root.Sequence();
        // The AlgorithmIdentifier sequence is read only to step past it; its contents are not
        // checked.
        subject.Sequence();
        byte[] bitString = subject.Read(0x03);
        // The first BIT STRING byte counts unused bits and is skipped; what follows is the
        // RSAPublicKey sequence, holding the modulus and then the exponent.
        DerReader key = new DerReader(bitString.Skip(1).ToArray()).Sequence();
        return new RSAParameters
        {
            Modulus = TrimLeadingZero(key.Read(0x02)),
            Exponent = TrimLeadingZero(key.Read(0x02)),
        };
    }

    /// <summary>
    /// DER adds a 0x00 in front of an INTEGER whose top bit is set, so it reads as positive;
    /// RSAParameters wants unsigned bytes, so 00 C3 ... becomes C3 ..., while a lone 00 stays.
    /// </summary>
    private static byte[] TrimLeadingZero(byte[] value) =>
        value.Length > 1 && value[0] == 0 ? value.Skip(1).ToArray() : value;

    private sealed class DerReader(byte[] data)
    {
        private int _position;

        /// <summary>
        /// Returns a new reader over the sequence's contents, while this reader moves past the
        /// whole sequence, so the children and the following siblings are read separately.
        /// </summary>
        public DerReader Sequence() => new(Read(0x30));

        public byte[] Read(byte expectedTag)
        {
            if (_position >= data.Length || data[_position] != expectedTag)
            {
                throw new CryptographicException("Unexpected public key encoding.");
            }
            _position++;
            int length = data[_position++];
            // Long form length: 0x82 0x01 0x0A means two length bytes, giving 0x010A = 266 content
            // bytes.
            if ((length & 0x80) != 0)
            {
                int octets = length & 0x7F;
                length = 0;
                for (int i = 0; i < octets; i++)
                {
                    length = (length << 8) | data[_position++];
                }
            }
            byte[] value = new byte[length];
            Array.Copy(data, _position, value, 0, length);
            _position += length;
            return value;
        }
    }
}
