/*
 * Keeps license tokens as small text files, one per product code, in one directory shared by both
 * tools. ReadCandidates collects the files that could apply to a tool without verifying them. Save
 * and Delete each change one file, and TryReadToken is the tolerant reader used both here and for
 * importing a chosen file. Every path comes from GetPath, which admits only the three product
 * codes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace WelteRia.Core.Licensing
{
    /// <summary>一份候选授权凭证及其来源文件。</summary>
    public sealed class StoredLicense
    {
        /// <summary>
        /// A plain holder; Token is the trimmed file text and has not been verified.
        /// </summary>
        public StoredLicense(string fileProduct, string path, string token)
        {
            FileProduct = fileProduct;
            Path = path;
            Token = token;
        }

        /// <summary>该凭证存放于哪个产品文件下（FTC / QLG / ALL）。</summary>
        public string FileProduct { get; }

        public string Path { get; }
        public string Token { get; }
    }

    /// <summary>
    /// 授权凭证的落地存储：
    ///   %LOCALAPPDATA%\WelteRia\licenses\{FTC|QLG|ALL}.lic
    ///
    /// 一个目录供两个工具共用（机器绑定由凭证自身完成）。
    /// </summary>
    public sealed class LocalLicenseStore
    {
        public const string FileExtension = ".lic";
        /// <summary>
        /// Size cap for any token file that is read; an empty or larger file is treated as absent
        /// before any bytes are read.
        /// </summary>
        private const long MaxTokenFileBytes = 8192;

        public LocalLicenseStore(string licenseDirectory)
        {
            if (string.IsNullOrWhiteSpace(licenseDirectory))
                throw new ArgumentException("授权目录不能为空。", nameof(licenseDirectory));
            // Resolved to an absolute path once, so later changes to the current directory do not
            // move the store.
            LicenseDirectory = Path.GetFullPath(licenseDirectory);
        }

        public string LicenseDirectory { get; }

        public static string DefaultRootDirectory =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelteRia");

        public static string DefaultLicenseDirectory => Path.Combine(DefaultRootDirectory, "licenses");

        public string GetPath(string licenseProduct)
        {
            // Only FTC, QLG or ALL are accepted, so a file name is never built from arbitrary
            // text.
            if (!ProductCodes.IsValid(licenseProduct)) throw new ArgumentException("无效的产品标识。", nameof(licenseProduct));
            return Path.Combine(LicenseDirectory, licenseProduct + FileExtension);
        }

        /// <summary>
        /// 当前产品适用的全部候选授权凭证：先本产品文件，再 ALL 组合授权文件。
        /// 均不做验签——验签在状态评估时进行。
        /// </summary>
        public IReadOnlyList<StoredLicense> ReadCandidates(string requestedProduct)
        {
            // Capacity 2: at most this product's file and the ALL file.
            var list = new List<StoredLicense>(2);
            foreach (var fileProduct in new[] { requestedProduct, ProductCodes.All })
            {
                var path = GetPath(fileProduct);
                var token = TryReadToken(path);
                // Unreadable, empty or oversized files are skipped without error, so the list may
                // be empty.
                if (token != null) list.Add(new StoredLicense(fileProduct, path, token));
            }
            return list;
        }

        /// <summary>原子写入授权凭证（先写临时文件再替换）；失败抛 IOException，授权文件不会被写坏。</summary>
        public string Save(string licenseProduct, string token)
        {
            // Only the ends of the token are trimmed before writing; whitespace inside it is kept.
            if (string.IsNullOrWhiteSpace(token)) throw new ArgumentException("凭证为空。", nameof(token));
            var path = GetPath(licenseProduct);
            AtomicFileWriter.WriteBytes(path, Encoding.UTF8.GetBytes(token.Trim()), ".lictmp", false);
            return path;
        }

        /// <summary>删除某产品的授权文件（解绑时使用）。</summary>
        public bool Delete(string licenseProduct)
        {
            var path = GetPath(licenseProduct);
            // A missing file returns false instead of throwing; errors from File.Delete still
            // propagate.
            if (!File.Exists(path)) return false;
            File.Delete(path);
            return true;
        }

        /// <summary>读取凭证文件内容；文件不存在、为空或过大时返回 null（不抛异常）。</summary>
        public static string TryReadToken(string path)
        {
            try
            {
                // Only IO and access errors become null; any other exception propagates.
                if (!File.Exists(path)) return null;

                var info = new FileInfo(path);
                // The size check uses the file's length before any content is read.
                if (info.Length == 0 || info.Length > MaxTokenFileBytes) return null;

                // Surrounding whitespace is trimmed first, then any U+FEFF left at either end; a
                // file that holds only blanks gives null.
                var text = File.ReadAllText(path, Encoding.UTF8).Trim().Trim('\uFEFF');
                return text.Length == 0 ? null : text;
            }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }
    }
}
