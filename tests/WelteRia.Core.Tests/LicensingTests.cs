/*
 * The licence gate's jobs and the rules they rest on: the trial through the --convert command
 * line, installing, importing and backing up a signed token, and the checks on products,
 * machines, expiry, the clock, tickets, arguments, card keys and signatures.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using WelteRia.Core.ExcelToWord;
using WelteRia.Core.Licensing;
using Xunit;

namespace WelteRia.Core.Tests
{
    public class LicensingTests
    {
        /// <summary>Runs the command as App.xaml.cs's --convert does, and returns exit code, stdout and stderr.</summary>
        private static (int Exit, string Out, string Err) RunConvert(string[] args, Func<string, string, int> convert)
        {
            // The usage text returned by TryParse becomes the assertion message if parsing fails.
            Assert.True(LicenseCli.TryParse(args, "--convert", positionalCount: 2, out var positional, out var licDir, out var usage), usage);
            var stdout = new StringWriter();
            var stderr = new StringWriter();
            // RunGated decides whether the action runs at all. It writes its OK:, LICENSE: and
            // ERR: lines to the two writers, which are read back as text.
            var exit = LicenseCli.RunGated(product: "FTC", licenseDir: licDir,
                action: () => convert(positional[0], positional[1]).ToString(System.Globalization.CultureInfo.InvariantCulture),
                stdout: stdout, stderr: stderr);
            return (exit, stdout.ToString(), stderr.ToString());
        }

        [Fact]
        public void ConvertCommand_GrantsThreeTrialExports_ThenRefuses()
        {
            using var kit = new LicenseTestKit();
            var xlsx = Path.Combine(kit.Directory, "in.xlsx");
            Directory.CreateDirectory(kit.Directory);
            TestWorkbook.Create(xlsx, w => w.AddSheet("表1", null, new[] { new object[] { "序号", "名称" }, new object[] { 1, "甲" } }));
            string[] Args(int i) => new[] { "--convert", xlsx, Path.Combine(kit.Directory, $"out{i}.docx"), "--license-dir", kit.Directory };

            // This run fails inside the action. Because three trial exports still succeed after
            // it, a failed export must not use up a trial.
            var failed = RunConvert(Args(0), (_, _) => throw new IOException("磁盘已满"));
            Assert.Equal(LicenseCli.ExitFailed, failed.Exit);
            Assert.Contains("ERR:磁盘已满", failed.Err);

            for (var i = 1; i <= 3; i++)
            {
                var run = RunConvert(Args(i), (source, target) => ExcelToWordConverter.Convert(source, target, firstRowHeader: true, fontMeasurer: new DefaultFontWidthMeasurer()));
                Assert.Equal(LicenseCli.ExitOk, run.Exit);
                // "OK:1" is the table count returned by the converter. The remaining count falls
                // 2, 1, 0 as each success takes one trial.
                Assert.Equal($"OK:1{Environment.NewLine}LICENSE:trial remaining={3 - i}{Environment.NewLine}", run.Out);
                Assert.True(File.Exists(Path.Combine(kit.Directory, $"out{i}.docx")));
            }

            // This action throws if it is ever called, so an empty stdout and no out4.docx show
            // that the gate stopped the fourth export before it started.
            var refused = RunConvert(Args(4), (_, _) => throw new InvalidOperationException("must not run"));
            Assert.Equal(LicenseCli.ExitLicenseDenied, refused.Exit);
            Assert.StartsWith("ERR:LICENSE:", refused.Err);
            Assert.Equal(string.Empty, refused.Out);
            Assert.False(File.Exists(Path.Combine(kit.Directory, "out4.docx")));
        }

        [Fact]
        public async Task SignedToken_InstallsAndImports_LicensedExportsUseNoTrial_BackupWritesItBack()
        {
            using var kit = new LicenseTestKit();
            var token = kit.Token();
            var gate = kit.Gate();

            // The token is split by a CRLF and padded with spaces, so installation has to strip
            // that whitespace before it verifies the token.
            var installed = await gate.InstallTokenAsync("  " + token.Substring(0, 20) + "\r\n" + token.Substring(20) + " ");
            Assert.True(installed.Success, installed.Message);
            Assert.Equal(LicenseStatusKind.Licensed, installed.Status.Kind);

            var ticket = await gate.BeginExportAsync();
            Assert.True(ticket.Allowed);
            Assert.False(ticket.ConsumesTrial);
            // A licensed ticket takes no trial, so CompleteExport returns -1 instead of a
            // remaining count, and all 3 trials are left.
            Assert.Equal(-1, gate.CompleteExport(ticket));
            Assert.Equal(3, gate.Guard.GetRemaining());

            var backup = Path.Combine(kit.Directory, "backup.lic");
            // The backup must hold the installed token exactly, character for character.
            gate.ExportBackup(await gate.EvaluateAsync(), backup);
            Assert.Equal(token, File.ReadAllText(backup));

            // Once the stored licence is deleted the product falls back to Trial, and importing
            // the backup file brings Licensed back.
            Assert.True(gate.Store.Delete(ProductCodes.FeasibilityTableConverter));
            Assert.Equal(LicenseStatusKind.Trial, (await gate.EvaluateAsync()).Kind);
            var imported = await gate.ImportLicenseFileAsync(backup);
            Assert.True(imported.Success, imported.Message);
            Assert.Equal(LicenseStatusKind.Licensed, (await gate.EvaluateAsync()).Kind);
            // A status that is not Licensed has no token to back up, so ExportBackup throws.
            Assert.Throws<InvalidOperationException>(() => kit.Gate(ProductCodes.QuoteLetterGenerator).ExportBackup(new LicenseStatus { Kind = LicenseStatusKind.Trial }, backup));
        }

        /// <summary>
        /// The first case is the right machine with the wrong product, the second the right product
        /// with the wrong machine.
        /// </summary>
        [Theory]
        [InlineData(ProductCodes.QuoteLetterGenerator, LicenseTestKit.MachineId)]
        [InlineData(ProductCodes.FeasibilityTableConverter, "FEDCBA9876543210")]
        public async Task TokenForAnotherProductOrMachine_IsRefusedAndNotSaved(string product, string machineId)
        {
            using var kit = new LicenseTestKit();
            var gate = kit.Gate();
            var result = await gate.InstallTokenAsync(kit.Token(product, machineId));
            Assert.False(result.Success);
            Assert.Equal(ActivationCodes.InvalidLicense, result.Code);
            // A refused token must leave no candidate in the store, so the next evaluation still
            // reports Trial.
            Assert.Empty(gate.Store.ReadCandidates(ProductCodes.FeasibilityTableConverter));
            Assert.Equal(LicenseStatusKind.Trial, (await gate.EvaluateAsync()).Kind);
        }

        [Fact]
        public async Task AllToken_CoversBothTools()
        {
            using var kit = new LicenseTestKit();
            // An ALL token is saved as ALL.lic, and a gate for the other product accepts that same
            // file.
            Assert.True((await kit.Gate().InstallTokenAsync(kit.Token(ProductCodes.All))).Success);
            Assert.True(File.Exists(Path.Combine(kit.Directory, "licenses", "ALL.lic")));
            Assert.Equal(LicenseStatusKind.Licensed, (await kit.Gate(ProductCodes.QuoteLetterGenerator).EvaluateAsync()).Kind);
        }

        [Fact]
        public async Task ExpiredSubscription_IsReportedAndBlocksExport()
        {
            using var kit = new LicenseTestKit();
            var gate = kit.Gate();
            // Store.Save writes the token without the install checks, so an expired subscription
            // can be put in place directly.
            gate.Store.Save(ProductCodes.FeasibilityTableConverter, kit.Token(expiresAt: kit.Now.AddDays(-1)));

            Assert.Equal(LicenseStatusKind.Expired, (await gate.EvaluateAsync()).Kind);
            var ticket = await gate.BeginExportAsync();
            Assert.False(ticket.Allowed);
            Assert.Contains("请续费后在线激活", ticket.DenyMessage);
            // The refusal leaves the 3 trials untouched. An expired subscription does not quietly
            // fall back to the trial.
            Assert.Equal(3, gate.Guard.GetRemaining());
        }

        [Fact]
        public async Task ClockSetBackBeforeTheAnchorOrTheIssueTime_IsClockTampered()
        {
            using var kit = new LicenseTestKit();
            var gate = kit.Gate();
            // The second argument sets the time anchor to Now. The token was issued 30 days
            // earlier, so the checks below can fail only on the anchor.
            var installed = await gate.InstallTokenAsync(kit.Token(expiresAt: kit.Now.AddDays(300)), kit.Now.ToUnixTimeSeconds());
            Assert.True(installed.Success, installed.Message);

            // 20 hours back is inside the 24-hour tolerance. Two more days puts the clock 68 hours
            // before the anchor, beyond it.
            kit.Now = kit.Now.AddHours(-20);
            Assert.Equal(LicenseStatusKind.Licensed, (await gate.EvaluateAsync()).Kind);
            kit.Now = kit.Now.AddDays(-2);
            var status = await gate.EvaluateAsync();
            Assert.Equal(LicenseStatusKind.ClockTampered, status.Kind);
            Assert.False((await gate.BeginExportAsync()).Allowed);

            using var fresh = new LicenseTestKit();
            var freshGate = fresh.Gate();
            // Saving straight to the store sets no anchor, so only the issue time (Now minus 30
            // days) can fail. Going back 32 days puts the clock two days before it.
            freshGate.Store.Save(ProductCodes.FeasibilityTableConverter, fresh.Token(expiresAt: fresh.Now.AddDays(300)));
            fresh.Now = fresh.Now.AddDays(-32);
            Assert.Equal(LicenseStatusKind.ClockTampered, (await freshGate.EvaluateAsync()).Kind);
        }

        [Fact]
        public async Task SecondCompleteExport_OnOneTicket_ChargesNothing()
        {
            using var kit = new LicenseTestKit();
            var gate = kit.Gate();
            // With no licence the ticket takes a trial. The first CompleteExport leaves 2, and
            // repeating it on the same ticket must not charge again.
            var ticket = await gate.BeginExportAsync();
            Assert.True(ticket.ConsumesTrial);
            Assert.Equal(2, gate.CompleteExport(ticket));
            Assert.Equal(2, gate.CompleteExport(ticket));
            Assert.Equal(2, gate.Guard.GetRemaining());
        }

        [Theory]
        [InlineData(new[] { "--other", "a", "b" }, "缺少命令 --convert")]
        [InlineData(new[] { "--convert", "a", "b", "--license-dir" }, "--license-dir 需要一个目录参数")]
        [InlineData(new[] { "--convert", "a" }, "--convert 需要 2 个参数，实际 1 个")]
        public void TryParse_RejectsBadArguments(string[] args, string error)
        {
            Assert.False(LicenseCli.TryParse(args, "--convert", 2, out _, out _, out var message));
            Assert.Equal(error, message);
        }

        [Fact]
        public void CardKeyValidate_NormalisesInput_AndNamesEachError()
        {
            // The body is the key without its five-character prefix and hyphens. Each typed form
            // below changes case, dashes, spaces, prefix width or an inner space, and must still
            // normalise to the generated key.
            var key = CardKeyUtility.Generate();
            var body = key.Substring(5).Replace("-", string.Empty);
            foreach (var typed in new[] { key.ToLowerInvariant(), " " + CardKeyUtility.Format(body).Replace('-', '—') + " ", "ＰＯＮＹ" + body, body.Insert(4, "　") })
            {
                var result = CardKeyUtility.Validate(typed);
                Assert.True(result.IsValid, typed);
                Assert.Equal(key, result.Normalized);
            }

            Assert.Equal("请输入卡密。", CardKeyUtility.Validate("  ").Error);
            Assert.Equal(CardKeyUtility.AmbiguousCharsMessage, CardKeyUtility.Validate("PONY-0000").Error);
            Assert.StartsWith("卡密格式不正确", CardKeyUtility.Validate(body.Substring(1)).Error);
            Assert.StartsWith("卡密包含无效字符", CardKeyUtility.Validate("#" + body.Substring(1)).Error);
            // Changing the character at index 11 to a letter it is not keeps the shape of the key
            // but has to fail the check.
            var wrongCheck = body.Substring(0, 11) + (body[11] == 'Z' ? 'Y' : 'Z');
            Assert.StartsWith("卡密校验失败", CardKeyUtility.Validate(wrongCheck).Error);
        }

        [Fact]
        public void TokenAlteredAfterSigning_FailsVerification()
        {
            using var kit = new LicenseTestKit();
            var verifier = kit.Options().Verifier;
            var token = kit.Token();
            Assert.True(verifier.VerifySignature(token).IsValid);

            var parts = token.Split('.');
            // Changing the case of one letter in the decoded payload, then reusing the original
            // header and signature, must give BadSignature. A fourth segment makes the token
            // Malformed.
            var json = System.Text.Encoding.UTF8.GetString(Base64Url.Decode(parts[1])).Replace("\"perpetual\"", "\"perpetuaL\"");
            var altered = parts[0] + "." + Base64Url.Encode(System.Text.Encoding.UTF8.GetBytes(json)) + "." + parts[2];
            Assert.Equal(LicenseFailureReason.BadSignature, verifier.VerifySignature(altered).Reason);
            Assert.Equal(LicenseFailureReason.Malformed, verifier.VerifySignature(token + ".x").Reason);
        }
    }
}
