/*
 * Saves a byte array to a path by first writing it to a uniquely named temp file in the same
 * directory and then swapping it into place, so a failed write leaves any existing target
 * untouched. The two-argument overload fixes the temp extension to .docx and picks the
 * Word-specific error text. The full overload normalises the extension, resolves the directory,
 * writes, then replaces or moves the file. It always tries to delete the temp file afterwards, and
 * rethrows IO and access errors with user-facing messages that keep the original as the inner
 * exception.
 */
using System;
using System.IO;

namespace WelteRia.Core;

/// <summary>
/// 原子写入文件：先写入同目录临时文件，再替换目标路径。
/// <para>写入失败时删除临时文件，避免在用户「文档」目录留下 .tmp_*.docx 残留。</para>
/// </summary>
public static class AtomicFileWriter
{
    public static void WriteBytes(string destinationPath, byte[] bytes) =>
        WriteBytes(destinationPath, bytes, ".docx", isWordDocument: true);

    public static void WriteBytes(
        string destinationPath,
        byte[] bytes,
        string tempExtension,
        bool isWordDocument = false)
    {
        if (string.IsNullOrWhiteSpace(destinationPath))
        {
            throw new ArgumentException("保存路径不能为空。", nameof(destinationPath));
        }

        if (bytes == null)
        {
            throw new ArgumentNullException(nameof(bytes));
        }

        // A blank extension falls back to ".tmp" and a missing dot is added, so "docx" becomes
        // ".docx".
        var ext = string.IsNullOrWhiteSpace(tempExtension) ? ".tmp" : tempExtension.Trim();
        if (!ext.StartsWith(".", StringComparison.Ordinal))
        {
            ext = "." + ext;
        }

        var fullDestination = Path.GetFullPath(destinationPath);
        var directory = Path.GetDirectoryName(fullDestination);
        if (string.IsNullOrEmpty(directory))
        {
            throw new ArgumentException("无效的保存目录。", nameof(destinationPath));
        }

        // The temp file sits in the target's own directory so the later Replace or Move stays
        // within one folder; the "N" format gives 32 hex digits without dashes, so concurrent
        // saves get distinct names.
        var tempPath = Path.Combine(directory, $".tmp_{Guid.NewGuid():N}{ext}");

        try
        {
            // 写入前再建一次目录；用户可能在选择文件后手动删掉了文件夹。
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            File.WriteAllBytes(tempPath, bytes);

            if (File.Exists(fullDestination))
            {
                try
                {
                    // File.Replace needs an existing destination, hence the Exists check; passing
                    // null for the backup path means no backup copy is kept.
                    File.Replace(tempPath, fullDestination, null);
                }
                catch (PlatformNotSupportedException)
                {
                    // Move throws if the destination already exists, so the target is deleted
                    // first; between these two calls no file exists at the target path.
                    File.Delete(fullDestination);
                    File.Move(tempPath, fullDestination);
                }
            }
            else
            {
                File.Move(tempPath, fullDestination);
            }
        }
        catch (IOException ex)
        {
            throw new IOException(
                isWordDocument
                    ? $"无法保存文件「{Path.GetFileName(fullDestination)}」：目标文件可能正在被 Word 或其他程序占用，请先关闭该文件后重试。"
                    : $"无法保存文件「{Path.GetFileName(fullDestination)}」：文件可能正在被其他程序占用或磁盘空间不足，请稍后重试。",
                ex);
        }
        catch (UnauthorizedAccessException ex)
        {
            throw new UnauthorizedAccessException(
                $"没有写入权限，无法保存到「{directory}」。请选择其他目录（如桌面或文档目录）或检查系统文件夹保护设置。",
                ex);
        }
        finally
        {
            try
            {
                // After a successful Replace or Move the temp path no longer exists, so this only
                // removes what a failed write left behind.
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
            catch
            {
                // 临时文件已被目标替换或清理；忽略临时文件删除异常。
            }
        }
    }
}
