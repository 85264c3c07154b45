/*
 * Converts bytes or UTF-8 text to and from URL-safe Base64 without padding, which is the form
 * license payloads and signatures take inside JSON.
 */
using System.Text;

namespace SuperWatchDog.Licensing;

public static class Base64Url
{
    public static string Encode(byte[] bytes)
    {
        return Convert.ToBase64String(bytes)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    public static string EncodeString(string value)
    {
        return Encode(Encoding.UTF8.GetBytes(value));
    }

    public static byte[] Decode(string value)
    {
        var padded = value.Replace('-', '+').Replace('_', '/');
        // Restores padding to a multiple of four: a 6-character input gets (4 - 2) % 4 = 2 '='
        // signs, and an 8-character input gets none.
        padded = padded.PadRight(padded.Length + ((4 - padded.Length % 4) % 4), '=');
        return Convert.FromBase64String(padded);
    }

    public static string DecodeString(string value)
    {
        return Encoding.UTF8.GetString(Decode(value));
    }
}
