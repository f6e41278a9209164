/*
 * Shared argument parsing and gated execution for command-line tools that need a license. TryParse
 * checks the command word, pulls out an optional license-directory option and counts the
 * positional arguments. Its licenseDir result feeds RunGated, which builds a LicenseGate and asks
 * it for an export ticket. RunGated runs the caller's action only if the ticket allows it, then
 * reports completion back to the gate. Output goes to the supplied writers as prefixed lines, and
 * the return value is always one of the exit-code constants.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace WelteRia.Core.Licensing
{
    /// <summary>
    /// toolsuite CLI 授权子命令的共用约定。
    ///
    /// 退出码约定：
    ///   0  成功
    ///   1  终端或业务错误
    ///   2  授权拒绝
    ///   64 用法错误
    ///
    /// 标准输出协议：
    ///   成功时：一行 "OK:<业务结果>"，随后一行 "LICENSE:<状态文案 或 trial remaining=N>"
    ///   拒绝时：stdout 无 OK，stderr 一行 "ERR:LICENSE:<原因>"，退出码 2
    /// </summary>
    public static class LicenseCli
    {
        public const int ExitOk = 0;
        public const int ExitFailed = 1;
        public const int ExitLicenseDenied = 2;
        public const int ExitUsage = 64;

        /// <summary>测试注入选项：命令把它透传给 LicenseGate（隔离目录）。</summary>
        public const string LicenseDirOption = "--license-dir";

        /// <summary>从参数中解析出 positional 个位置参数与 --license-dir 选项。</summary>
        public static bool TryParse(string[] args, string command, int positionalCount, out string[] positional, out string licenseDir, out string error)
        {
            positional = Array.Empty<string>();
            licenseDir = null;
            error = null;

            // The command word must come first and is matched case-insensitively.
            if (args == null || args.Length == 0 || !string.Equals(args[0], command, StringComparison.OrdinalIgnoreCase))
            {
                error = "缺少命令 " + command;
                return false;
            }

            var rest = new List<string>();
            for (var i = 1; i < args.Length; i++)
            {
                // The option may appear anywhere after the command. Its value is consumed along
                // with it and not counted as positional, and if the option repeats, the last value
                // wins. For example, ["run", "a", "--license-dir", "d", "b"] with a count of 2
                // gives positional [a, b] and licenseDir "d".
                if (string.Equals(args[i], LicenseDirOption, StringComparison.OrdinalIgnoreCase))
                {
                    if (i + 1 >= args.Length || string.IsNullOrWhiteSpace(args[i + 1]))
                    {
                        error = LicenseDirOption + " 需要一个目录参数";
                        return false;
                    }

                    licenseDir = args[++i];
                    continue;
                }

                rest.Add(args[i]);
            }

            if (rest.Count != positionalCount)
            {
                error = string.Format("{0} 需要 {1} 个参数，实际 {2} 个", command, positionalCount, rest.Count);
                return false;
            }

            positional = rest.ToArray();
            return true;
        }

        /// <summary>
        /// 受门控的业务写动作。
        ///
        /// fail-closed 顺序：先 BeginExportAsync。
        /// 1) 门控报错或拒绝 -> 退出码 2，不碰业务文件
        /// 2) 业务失败 -> 退出码 1
        /// 3) 业务成功 -> CompleteExport -> 退出码 0 并回显状态行
        /// </summary>
        public static int RunGated(string product, string licenseDir, Func<string> action, TextWriter stdout, TextWriter stderr, LicenseGateOptions options = null)
        {
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }

            // Explicit options take priority over licenseDir. With neither, the default locations
            // are used.
            var gateOptions = options ?? (licenseDir != null
                ? LicenseGateOptions.ForIsolatedDirectory(licenseDir)
                : new LicenseGateOptions());

            LicenseGate gate;
            ExportTicket ticket;
            try
            {
                gate = new LicenseGate(product, gateOptions);
                // The async check runs on the thread pool while the caller blocks on it. GetResult
                // rethrows the original exception, which the catch below turns into a denial.
                ticket = System.Threading.Tasks.Task.Run(() => gate.BeginExportAsync()).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                // Any failure while building the gate or running the check counts as a denial, so
                // the action never runs without an allowed ticket.
                stderr.WriteLine("ERR:LICENSE:" + ex.Message);
                return ExitLicenseDenied;
            }

            if (!ticket.Allowed)
            {
                stderr.WriteLine("ERR:LICENSE:" + ticket.DenyMessage);
                return ExitLicenseDenied;
            }

            using (ticket)
            {
                string result;
                try
                {
                    // If the action throws, CompleteExport is skipped and the ticket is disposed
                    // without being completed.
                    result = action();
                }
                catch (Exception ex)
                {
                    stderr.WriteLine("ERR:" + ex.Message);
                    return ExitFailed;
                }

                // Completion is recorded before anything is written to stdout. The value it
                // returns is shown only for trial tickets; other tickets show the status text.
                var remaining = gate.CompleteExport(ticket);
                stdout.WriteLine("OK:" + result);
                stdout.WriteLine(ticket.ConsumesTrial ? "LICENSE:trial remaining=" + remaining : "LICENSE:" + ticket.Status.DisplayText);
                return ExitOk;
            }
        }
    }
}
