/*
 * Converts bytes to and from the URL-safe Base64 alphabet without padding: '+' and '/' become '-'
 * and '_', and '=' is dropped when encoding and restored when decoding. TryDecode wraps Decode for
 * callers that want a bool instead of a FormatException.
 */
using System;
using System.Text;

namespace WelteRia.Core.Licensing;

public static class Base64Url
{
    public static string Encode(byte[] data)
    {
        if (data is null) throw new ArgumentNullException(nameof(data));

        var base64 = Convert.ToBase64String(data);
        var sb = new StringBuilder(base64.Length);
        foreach (var ch in base64)
        {
            switch (ch)
            {
                case '=':
                    break; // 去掉补位
                case '+':
                    sb.Append('-');
                    break;
                case '/':
                    sb.Append('_');
                    break;
                default:
                    sb.Append(ch);
                    break;
            }
        }

        return sb.ToString();
    }

    public static byte[] Decode(string text)
    {
        if (text is null) throw new ArgumentNullException(nameof(text));

        // Only the URL-safe alphabet is accepted, so standard Base64 text containing '+', '/' or
        // '=' is rejected.
        var sb = new StringBuilder(text.Length + 3);
        foreach (var ch in text)
        {
            if ((ch >= 'A' && ch <= 'Z') ||
                (ch >= 'a' && ch <= 'z') ||
                (ch >= '0' && ch <= '9'))
            {
                sb.Append(ch);
                continue;
            }

            switch (ch)
            {
                case '-':
                    sb.Append('+');
                    break;
                case '_':
                    sb.Append('/');
                    break;
                default:
                    throw new FormatException("Base64Url 文本包含非法字符。");
            }
        }

        // The unpadded length mod 4 sets the padding: 2 adds "==" and 3 adds "=", while 1 cannot
        // come from valid Base64 and throws; an empty string decodes to an empty array.
        var padding = sb.Length % 4;
        switch (padding)
        {
            case 0:
                break;
            case 2:
                sb.Append("==");
                break;
            case 3:
                sb.Append('=');
                break;
            default:
                throw new FormatException("Base64Url 文本长度无效。");
        }

        return Convert.FromBase64String(sb.ToString());
    }

    public static bool TryDecode(string text, out byte[] data)
    {
        // On failure data is an empty array, never null; null input returns false instead of
        // throwing.
        data = Array.Empty<byte>();
        if (text is null) return false;
        try
        {
            data = Decode(text);
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }
}
