namespace Qualetro.Shared.Security;

/// <summary>
/// RFC 4648 §5 Base64url codec: unpadded, &lsquo;-&rsquo; &amp; &lsquo;_&rsquo; in place of
/// &lsquo;+&rsquo; &amp; &lsquo;/&rsquo;, safe for URLs, filenames, and single-line
/// serialisation.
/// </summary>
public static class Base64Url
{
    public static string Encode(byte[] input) =>
        Convert.ToBase64String(input).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static byte[] Decode(string input)
    {
        string restored = input.Replace('-', '+').Replace('_', '/');
        // A length remainder of 1 can never come from a valid encoding; it gets no padding and
        // FromBase64String throws on it.
        switch (restored.Length % 4)
        {
            case 2: restored += "=="; break;
            case 3: restored += "="; break;
        }
        return Convert.FromBase64String(restored);
    }
}
