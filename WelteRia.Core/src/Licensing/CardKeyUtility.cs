/*
 * Generates and checks purchase card keys of the form Prefix-XXXX-XXXX-XXXX, where the twelve body
 * characters come from a 32-character alphabet. Generate picks ten random characters and appends
 * two check characters from ComputeCheck, then Format adds the prefix and hyphens. Validate works
 * the other way: it normalizes user input with ToHalfWidth, strips separators and the optional
 * prefix, then recomputes the check from the first ten characters and compares it with the last
 * two. Mask shortens a normalized key for display and logs. The class keeps no state, so its
 * methods can be called in any order.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace WelteRia.Core.Licensing
{
    /// <summary>
    /// 卡密校验位工具。
    ///
    /// 格式：PONY-XXXX-XXXX-XXXX，有效体（去连字符）恒为 A-Z/2-9 共 32 态的 12 位：
    ///   前 10 位（XXXX-XXXX-XX）随机；
    ///   后 2 位（XX）校验位 = f(前 10 位)。
    ///
    /// 字母表刻意不含 0/1/O/I，避免客服转述时混淆；录入端替用户吸收大小写/包头空格/全角/破折号
    /// 变体，展示统一规范为带连字符大写。
    /// </summary>
    public static class CardKeyUtility
    {
        /// <summary>
        /// Exactly 32 symbols, so any five-bit value from 0 to 31 indexes it directly. Both
        /// Generate and ComputeCheck depend on this length.
        /// </summary>
        public const string Alphabet = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";
        public const string Prefix = "PONY";
        public const int RandomLength = 10;
        public const int BodyLength = 12;

        public const string AmbiguousCharsMessage = "卡密不含数字 0/1 或字母 O/I，请核对后重试";

        /// <returns>形如 PONY-XXXX-XXXX-XXXX 的完整规范化卡密。</returns>
        public static string Generate()
        {
            var random = new char[RandomLength];
            var bytes = new byte[RandomLength];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }

            for (var i = 0; i < RandomLength; i++)
            {
                // Masking with 0x1F keeps the low five bits. Because 256 is a multiple of 32,
                // every alphabet character is equally likely. For example, byte 0xE5 (229) gives
                // index 5, which is '7'.
                random[i] = Alphabet[bytes[i] & 0x1F];
            }

            var r10 = new string(random);
            return Format(r10 + ComputeCheck(r10));
        }

        /// <summary>
        /// 校验位 = SHA256(前 10 位的 ASCII)：取摘要的前 10 比特，每 5 比特映成 1 个字母。
        /// 公式冻结——改动会让已发放卡密全部失效。
        /// </summary>
        public static string ComputeCheck(string random10)
        {
            if (random10 == null || random10.Length != RandomLength)
            {
                throw new ArgumentException("校验位输入必须为 10 位。", nameof(random10));
            }

            byte[] hash;
            using (var sha = SHA256.Create())
            {
                hash = sha.ComputeHash(Encoding.ASCII.GetBytes(random10));
            }

            // Takes the top ten bits of the digest: all eight bits of hash[0] shifted left by two,
            // plus the top two bits of hash[1]. For example, hash[0]=0xA3 and hash[1]=0x5C give
            // 652|1=653. Then 653>>5=20 maps to 'N' and 653&31=13 maps to 'F', so the check is
            // "NF".
            var v = ((hash[0] << 2) | (hash[1] >> 6)) & 0x7FF;
            var c1 = Alphabet[(v >> 5) & 31];
            var c2 = Alphabet[v & 31];
            return new string(new[] { c1, c2 });
        }

        public static string Format(string body12)
        {
            if (body12 == null || body12.Length != BodyLength)
            {
                throw new ArgumentException("卡密有效体必须为 12 位。", nameof(body12));
            }

            return Prefix + "-" + body12.Substring(0, 4) + "-" + body12.Substring(4, 4) + "-" + body12.Substring(8, 4);
        }

        /// <summary>把全角 ASCII（字母数字括号等）与全角空格转成半角，各类破折号转成连字符；其余字符原样保留。</summary>
        public static string ToHalfWidth(string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                return input ?? string.Empty;
            }

            var sb = new StringBuilder(input.Length);
            foreach (var ch in input)
            {
                // The ideographic space U+3000 becomes an ordinary space, which Validate later
                // drops as whitespace.
                if (ch == '　')
                {
                    sb.Append(' ');
                }
                else if (ch >= '！' && ch <= '～')
                {
                    // Fullwidth U+FF01..U+FF5E sit exactly 0xFEE0 (65248) above ASCII '!'..'~', so
                    // 'Ａ' (U+FF21) becomes 'A'.
                    sb.Append((char)(ch - 65248));
                }
                else if (ch == '‐' || ch == '‑' || ch == '‒' || ch == '–' || ch == '—' || ch == '―' || ch == '−')
                {
                    sb.Append('-');
                }
                else
                {
                    sb.Append(ch);
                }
            }

            return sb.ToString();
        }

        public static CardKeyValidationResult Validate(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
            {
                return CardKeyValidationResult.Fail("请输入卡密。");
            }

            // 1) 半角化 2) 剥离空白、破折号与下划线 3) 大写 4) 剥离前缀。
            var half = ToHalfWidth(input);
            var sb = new StringBuilder(half.Length);
            foreach (var raw in half)
            {
                if (char.IsWhiteSpace(raw) || raw == '-' || raw == '_')
                {
                    continue;
                }

                sb.Append(char.ToUpperInvariant(raw));
            }

            var body = sb.ToString();
            // The prefix is removed only when the compacted string is exactly 16 characters long
            // and starts with it. A bare 12-character body is therefore accepted too, so "abcd
            // efgh jkmn" becomes "ABCDEFGHJKMN".
            if (body.Length == Prefix.Length + BodyLength && body.StartsWith(Prefix, StringComparison.Ordinal))
            {
                body = body.Substring(Prefix.Length);
            }

            // 5) 易混字符单独提示（0/1/O/I 集中反馈更友好）。
            foreach (var ch in body)
            {
                // This check runs before the length check. An input of any length that contains
                // one of these four characters gets the ambiguous-character message, not the
                // format message.
                if (ch == '0' || ch == '1' || ch == 'O' || ch == 'I')
                {
                    return CardKeyValidationResult.Fail(AmbiguousCharsMessage);
                }
            }

            if (body.Length != BodyLength)
            {
                return CardKeyValidationResult.Fail("卡密格式不正确，应为 PONY-XXXX-XXXX-XXXX（共 12 位字母数字）。");
            }

            foreach (var ch in body)
            {
                if (Alphabet.IndexOf(ch) < 0)
                {
                    return CardKeyValidationResult.Fail("卡密包含无效字符，请核对后重试。");
                }
            }

            var r10 = body.Substring(0, RandomLength);
            var check = body.Substring(RandomLength, 2);
            // The check is recomputed from the first ten characters and compared ordinally with
            // the last two. Everything is already uppercase at this point, so letter case cannot
            // cause a mismatch.
            if (!string.Equals(ComputeCheck(r10), check, StringComparison.Ordinal))
            {
                return CardKeyValidationResult.Fail("卡密校验失败，可能有字符输入错误，请仔细核对。");
            }

            // Success carries the key in display form. Callers therefore receive the hyphenated
            // uppercase version no matter how the key was typed.
            return CardKeyValidationResult.Success(Format(body));
        }

        /// <summary>展示/日志用掩码：PONY-XXXX-****-XXXX。</summary>
        public static string Mask(string normalizedCardKey)
        {
            // 19 is the length of Format's output: four prefix characters, three hyphens and
            // twelve body characters. Any other input is masked completely.
            if (normalizedCardKey == null || normalizedCardKey.Length != 19)
            {
                return "PONY-****-****-****";
            }

            // Keeps indexes 0-9 (the prefix, the first group and its hyphen) and everything from
            // index 14 on (a hyphen and the last group), hiding the second group.
            return normalizedCardKey.Substring(0, RandomLength) + "****" + normalizedCardKey.Substring(14);
        }
    }
}
