/*
 * Holds the fixed PEM public key that licence signatures are checked against.
 */
namespace TortaRia.LicenseClient.Core;

/// <summary>产品固定公钥。和签发端的配对——换签发端的密钥，这个也得换。</summary>
internal static class ProductionKey
{
    /// <summary>
    /// The raw string's closing quotes set the stripped indentation, and the blank line before them
    /// leaves a trailing newline after the END line.
    /// </summary>
    public const string Pem = """
        -----BEGIN PUBLIC KEY-----
        MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEA09f+qC84hYO9PQxlWSIZ
        h3z3KRdMcPrH0n9pltNW+hbGi2FlDrM+kliULl4j5OmuaFfWSIgHk0qxQwb65dLZ
        hkhqIow/8UEDanz4aR7E+lr/qIA5h+f00re6C0sCwJUNBaFpZW5ONizOVi9cfRHH
        +WpMl6TSrWnxK+scDO45xYPuFvK4Yy29PuqK5iSQc7KZ9QbtNOFRfgpz9co6yvdU
        yqfmVFtcpNlP6qXYWeOlmetYL1jVUubqQ8REhzIL5rvftNkqEkFmKlC/tmRYwoCR
        hK2tKC0YKI5eRMqANf5+uL0RZyKI9u9FyhBwm6D2epjD70hy2jruW5JqfZwdlP5u
        9wIDAQAB
        -----END PUBLIC KEY-----

        """;
}
