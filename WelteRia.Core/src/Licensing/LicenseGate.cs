/*
 * Decides, for one single tool, whether an export may run, and manages the license files behind
 * that decision. EvaluateAsync is the hub: it reads stored tokens through Store, gets the machine
 * ID from the options' provider, verifies each token, asks Guard about the clock, and falls back
 * to the trial counter when no token passes. BeginExportAsync turns that status into a ticket, and
 * CompleteExport charges the ticket after a successful export, so callers must pair the two.
 * Activation, file import and unbinding each change the files on disk and then call EvaluateAsync
 * again to report the status that results.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace WelteRia.Core.Licensing
{
    /// <summary>
    /// 单品授权门（FTC / QLG）：
    /// 试用计数、授权凭证、机器绑定的统一入口。
    /// </summary>
    public sealed class LicenseGate
    {
        /// <summary>
        /// Read-only after construction; it supplies the clock, verifier, machine ID provider,
        /// directories and server settings used by every method.
        /// </summary>
        private readonly LicenseGateOptions _options;
        /// <summary>
        /// Stays null until Client is first read, then is reused for every later online call.
        /// </summary>
        private OnlineActivationClient _client;

        public LicenseGate(string product, LicenseGateOptions options = null)
        {
            // Only FTC or QLG are accepted; ALL is a license product rather than a tool, so a gate
            // for it throws ArgumentException.
            if (!ProductCodes.IsSingleProduct(product))
                throw new ArgumentException("LicenseGate 只能用于单品（FTC / QLG）。", nameof(product));

            Product = product;
            // With no options given, a default LicenseGateOptions instance supplies every setting.
            _options = options ?? new LicenseGateOptions();
            Store = new LocalLicenseStore(_options.LicenseDirectory);
            // Guard is created once per gate for this product and gets the same clock function
            // that EvaluateAsync passes to the verifier.
            Guard = TrialAndClockGuard.Create(product, _options.StateDirectory, _options.RegistrySubKey, _options.Clock);
        }

        public string Product { get; }
        public LocalLicenseStore Store { get; }
        public TrialAndClockGuard Guard { get; }
        public LicenseGateOptions Options => _options;

        /// <summary>授权服务器客户端（按需创建）。</summary>
        public OnlineActivationClient Client =>
            _client ?? (_client = new OnlineActivationClient(_options.ServerUrl, _options.HttpClient));

        public Task<string> GetMachineIdAsync(CancellationToken cancellationToken = default) =>
            _options.MachineIdProvider.GetMachineIdAsync(cancellationToken);

        // ----------------------------- 状态评估 -----------------------------

        /// <summary>评估当前授权状态：据此区分正式版与试用版。</summary>
        public async Task<LicenseStatus> EvaluateAsync(CancellationToken cancellationToken = default)
        {
            // Candidates come in a fixed order, this product's file first and then ALL, so when
            // both are valid the product file wins.
            var candidates = Store.ReadCandidates(Product);

            string machineId = null;
            string midError = null;
            try
            {
                // A machine ID failure is only remembered here; whether it blocks anything depends
                // on whether any license file exists.
                machineId = await GetMachineIdAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (MachineFingerprintException ex)
            {
                midError = ex.Message;
            }

            // 有授权文件却读不到机器码：无法完成绑定校验，必须明确提示，而不是悄悄退回试用。
            if (machineId == null && candidates.Count > 0)
            {
                return new LicenseStatus
                {
                    Kind = LicenseStatusKind.MachineIdUnavailable,
                    Message = midError,
                    TrialRemaining = Guard.GetRemaining()
                };
            }

            LicenseStatus expired = null;
            if (machineId != null)
            {
                // One clock reading serves every candidate, so all of them are judged at the same
                // instant.
                var nowUtc = _options.Clock();
                foreach (var candidate in candidates)
                {
                    // The verifier gets the requested product and this machine's ID as well as the
                    // time; any failure reason other than Expired drops the token without a trace
                    // in the status.
                    var result = _options.Verifier.Verify(candidate.Token, Product, machineId, nowUtc);
                    if (result.IsValid)
                    {
                        // A token that verifies can still be rejected by Guard; the first such
                        // token is kept as ClockTampered, but the scan goes on in case the ALL
                        // file passes.
                        var clockCheck = Guard.CheckClock(result.Payload);
                        if (clockCheck.IsOk)
                            return new LicenseStatus { Kind = LicenseStatusKind.Licensed, Payload = result.Payload, Token = candidate.Token, MachineId = machineId };
                        // Only the first problem status is kept, so an expired FTC.lic followed by
                        // a clock-rejected ALL.lic reports Expired.
                        if (expired == null)
                            expired = new LicenseStatus { Kind = LicenseStatusKind.ClockTampered, Payload = result.Payload, Token = candidate.Token, MachineId = machineId, Message = clockCheck.Message };
                        continue;
                    }

                    // 签名/产品/机器不匹配的旧凭证不能遮蔽组合授权或试用；只保留续费提示。
                    if (result.Reason == LicenseFailureReason.Expired && expired == null)
                    {
                        // Keep scanning: a valid combined ALL license in the same directory must win.
                        expired = new LicenseStatus
                        {
                            Kind = LicenseStatusKind.Expired,
                            Payload = result.Payload,
                            Token = candidate.Token,
                            MachineId = machineId,
                            Message = result.Message
                        };
                    }
                }
            }

            // Reached only when no candidate passed both checks; a stored expired or
            // clock-rejected token is reported instead of the trial count, so it blocks trial
            // exports rather than being ignored.
            if (expired != null)
                return expired;

            // With no usable license, including when no machine ID could be read and no files
            // exist, the status comes from the trial counter alone, and midError carries through
            // as the message.
            var remaining = Guard.GetRemaining();
            return new LicenseStatus
            {
                Kind = remaining > 0 ? LicenseStatusKind.Trial : LicenseStatusKind.TrialExhausted,
                TrialRemaining = remaining,
                MachineId = machineId,
                Message = midError
            };
        }

        // ----------------------------- 导出门 -----------------------------

        /// <summary>
        /// 导出前调用。返回的 ticket 表示"本次导出开始"；导出成功后必须调用 CompleteExport，
        /// 否则不扣次数（失败不计数）。
        /// </summary>
        public async Task<ExportTicket> BeginExportAsync(CancellationToken cancellationToken = default)
        {
            // This first evaluation runs without the lock; only the Trial branch takes the
            // cross-process lock, so licensed exports never wait.
            var status = await EvaluateAsync(cancellationToken).ConfigureAwait(false);

            if (status.Kind == LicenseStatusKind.Trial)
            {
                // 并行导出不能共同读到"最后 1 次"：试用扣减是跨进程的读-改-写。
                FileStream lease = null;
                try
                {
                    // The lock file sits in the state directory and is named per product, so FTC
                    // and QLG trial exports do not block each other.
                    Directory.CreateDirectory(_options.StateDirectory);
                    string lockPath = Path.Combine(_options.StateDirectory, "export_" + Product + ".lock");
                    // The deadline allows about 10 seconds of 50 ms retries.
                    var waitUntil = DateTime.UtcNow.AddSeconds(10);
                    while (lease == null)
                    {
                        // Cancellation while waiting throws OperationCanceledException, which no
                        // catch here handles, so it reaches the caller.
                        cancellationToken.ThrowIfCancellationRequested();
                        // FileShare.None makes any other opener, in any process, fail with
                        // IOException while this stream is open. Once the deadline passes, the
                        // exception filter no longer matches, the IOException reaches the outer
                        // catch, and the export is blocked with a retry message.
                        try { lease = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
                        catch (IOException) when (DateTime.UtcNow < waitUntil) { await Task.Delay(50, cancellationToken).ConfigureAwait(false); }
                    }
                    // Re-evaluated under the lock because another process may have used the last
                    // free export between the first check and taking the lock; with 1 export left,
                    // the second waiter now sees TrialExhausted and falls through to the switch
                    // below.
                    status = await EvaluateAsync(cancellationToken).ConfigureAwait(false);
                    if (status.Kind == LicenseStatusKind.Trial && status.TrialRemaining > 0)
                    {
                        // The ticket takes the open lock stream; clearing the local variable keeps
                        // the finally block from closing it, and CompleteExport later disposes the
                        // ticket.
                        var trialTicket = new ExportTicket(allowed: true, consumesTrial: true, status: status);
                        trialTicket.SetLease(lease);
                        lease = null;
                        return trialTicket;
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    // A lock file that cannot be opened in time or cannot be accessed produces a
                    // blocked ticket instead of an exception.
                    return new ExportTicket(allowed: false, consumesTrial: false, status: status, blockMessage: "无法独占试用导出，请稍后重试：" + ex.Message);
                }
                finally { lease?.Dispose(); }
            }

            // Every outcome here except Licensed yields a ticket that is not allowed and never
            // consumes a trial.
            switch (status.Kind)
            {
                case LicenseStatusKind.Licensed:
                    // Licensed exports take no lock and never touch the trial count.
                    return new ExportTicket(allowed: true, consumesTrial: false, status: status);

                case LicenseStatusKind.TrialExhausted:
                    return new ExportTicket(
                        allowed: false, consumesTrial: false, status: status,
                        blockMessage: $"{TrialAndClockGuard.TrialExports} 次免费导出已用完，请点击「激活 / 授权管理」输入卡密激活后继续使用。");

                case LicenseStatusKind.Expired:
                    return new ExportTicket(
                        allowed: false, consumesTrial: false, status: status,
                        blockMessage: (status.Message ?? "授权已到期。") + "请续费后在线激活。");

                case LicenseStatusKind.ClockTampered:
                    return new ExportTicket(
                        allowed: false, consumesTrial: false, status: status,
                        blockMessage: status.Message ?? "系统时间异常，请校准时间。");

                case LicenseStatusKind.MachineIdUnavailable:
                    return new ExportTicket(
                        allowed: false, consumesTrial: false, status: status,
                        blockMessage: "无法读取本机机器码，暂时无法校验授权：" + status.Message);

                default:
                    return new ExportTicket(
                        allowed: false, consumesTrial: false, status: status,
                        blockMessage: "当前授权状态不允许导出。");
            }
        }

        /// <summary>导出成功后记账。返回剩余免费次数（非试用版返回 -1）。</summary>
        public int CompleteExport(ExportTicket ticket)
        {
            if (ticket == null) throw new ArgumentNullException(nameof(ticket));
            // A blocked ticket charges nothing; every blocked ticket built in BeginExportAsync has
            // consumesTrial false, so this path returns -1 for them.
            if (!ticket.Allowed)
            {
                return ticket.ConsumesTrial ? Guard.GetRemaining() : -1;
            }
            // A second call on the same ticket returns the current count without charging again,
            // so completing twice cannot use up two trials.
            if (ticket.Completed) return ticket.ConsumesTrial ? Guard.GetRemaining() : -1;
            try
            {
                // The ticket is marked completed before charging, so a retry after a throwing
                // charge does not charge again; the finally disposes the ticket on every path.
                ticket.Completed = true;
                if (ticket.ConsumesTrial)
                {
                    // The success flag from TryConsumeTrial is not checked; the out value is
                    // returned as the new remaining count.
                    Guard.TryConsumeTrial(out int remaining);
                    return remaining;
                }

                // Licensed exports still hand their payload to Guard.RecordSeen, and every
                // non-trial ticket returns -1.
                if (ticket.Status.Payload != null) Guard.RecordSeen(ticket.Status.Payload);
                return -1;
            }
            finally { ticket.Dispose(); }
        }

        // ----------------------------- 激活 / 离线 -----------------------------

        /// <summary>在线激活：输入卡密 → 服务器校验并绑定 → 保存返回的授权凭证。</summary>
        public async Task<LicenseOperationResult> ActivateOnlineAsync(string cardKeyInput, CancellationToken cancellationToken = default)
        {
            // The card key format is checked locally before any network call; a malformed key
            // returns invalid_key without contacting the server.
            var card = CardKeyUtility.Validate(cardKeyInput);
            if (!card.IsValid) return new LicenseOperationResult(false, card.Error, "invalid_key");

            string machineId;
            try { machineId = await GetMachineIdAsync(cancellationToken).ConfigureAwait(false); }
            catch (MachineFingerprintException ex) { return new LicenseOperationResult(false, ex.Message, "machine_id"); }

            // The request carries the normalized key, this tool's product code, the machine ID and
            // the app version from options.
            var response = await Client.ActivateAsync(card.Normalized, Product, machineId, _options.AppVersion, cancellationToken).ConfigureAwait(false);
            // Two failure shapes share this branch: an explicit rejection, whose code is passed
            // through, and an ok reply with an empty license. The server's message wins over the
            // local text.
            if (!response.Ok || string.IsNullOrEmpty(response.License))
            {
                // 成功时即使 code 缺失，也不能显示成 unknown；必须按协议约定视为无效凭证。
                var code = response.Ok ? ActivationCodes.InvalidLicense : response.Code;
                return new LicenseOperationResult(
                    false,
                    response.Message ?? ActivationCodes.ToChineseMessage(code),
                    code);
            }

            // The server time is passed along so that installing a subscription can reset Guard's
            // time anchor.
            return await InstallTokenAsync(response.License, response.ServerTime, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// 安装一份授权凭证（在线激活返回 / 离线 .lic 导入共用）。
        /// 校验失败时不会落盘，避免把坏凭证写进目录。
        /// </summary>
        public async Task<LicenseOperationResult> InstallTokenAsync(string token, long serverTimeUnix = 0, CancellationToken cancellationToken = default)
        {
            // 超过 2048 字节的凭证视为非法。
            if (Encoding.UTF8.GetByteCount(token ?? string.Empty) > 2048)
                return new LicenseOperationResult(false, "激活码长度超出限制。", ActivationCodes.InvalidLicense);

            string machineId;
            try { machineId = await GetMachineIdAsync(cancellationToken).ConfigureAwait(false); }
            catch (MachineFingerprintException ex) { return new LicenseOperationResult(false, ex.Message, "machine_id"); }

            // Compaction runs after the 2048-byte limit, so that limit also counts pasted
            // whitespace; a null token becomes an empty string here and is left for the verifier
            // to reject.
            var trimmedToken = CompactToken(token);
            // The token is checked against this tool's product, this machine and the current clock
            // before anything is written.
            var verification = _options.Verifier.Verify(trimmedToken, Product, machineId, _options.Clock());
            if (!verification.IsValid) return new LicenseOperationResult(false, verification.Message ?? "激活码无效。", ActivationCodes.InvalidLicense);
            // Saved under the payload's product, not this tool's, so an ALL token lands in
            // ALL.lic, where both tools' ReadCandidates find it.
            try { Store.Save(verification.Payload.Product, trimmedToken); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            { return new LicenseOperationResult(false, "授权文件保存失败：" + ex.Message, "io_error"); }

            // 订阅授权：以服务端时间重置本机时间锚。
            if (serverTimeUnix > 0 && verification.Payload.ExpiresAt > 0)
                Guard.ResetLastSeen(serverTimeUnix);

            // Re-evaluated from disk because the new file must still pass Guard's clock check and
            // may sit behind another candidate; a saved token that the clock check rejects returns
            // failure with the code "ClockTampered".
            var status = await EvaluateAsync(cancellationToken).ConfigureAwait(false);
            if (!status.IsLicensed)
                return new LicenseOperationResult(false, status.Message ?? $"授权已保存，但当前状态无效：{(status.DisplayText)}", status.Kind.ToString(), status);
            return new LicenseOperationResult(true, $"激活成功：{status.DisplayText}", ActivationCodes.Ok, status);
        }

        /// <summary>导入离线授权文件（.lic）：读取后走与在线激活相同的校验路径。</summary>
        public Task<LicenseOperationResult> ImportLicenseFileAsync(string path, CancellationToken cancellationToken = default)
        {
            // TryReadToken already returns null for a missing, empty, unreadable or over-8192-byte
            // file; the tighter 2048-byte limit is applied later by InstallTokenAsync.
            var token = LocalLicenseStore.TryReadToken(path);
            if (token == null)
                return Task.FromResult(new LicenseOperationResult(false, "无法读取授权文件，请确认文件存在且未损坏。", ActivationCodes.InvalidLicense));
            // A server time of 0 means an imported file never resets Guard's time anchor.
            return InstallTokenAsync(token, 0, cancellationToken);
        }

        /// <summary>解绑本机：服务端释放绑定（联网）后删除本机对应的授权文件。</summary>
        public async Task<LicenseOperationResult> UnbindAsync(string cardKeyInput, CancellationToken cancellationToken = default)
        {
            var card = CardKeyUtility.Validate(cardKeyInput);
            if (!card.IsValid) return new LicenseOperationResult(false, card.Error, "invalid_key");

            string machineId;
            try { machineId = await GetMachineIdAsync(cancellationToken).ConfigureAwait(false); }
            catch (MachineFingerprintException ex) { return new LicenseOperationResult(false, ex.Message, "machine_id"); }

            // The server releases the binding first; local files are deleted only after it answers
            // ok, so a failed call leaves the license in place.
            var response = await Client.UnbindAsync(card.Normalized, machineId, cancellationToken).ConfigureAwait(false);
            if (!response.Ok) return new LicenseOperationResult(false, response.Message ?? ActivationCodes.ToChineseMessage(response.Code), response.Code);

            // The license ID from the reply narrows which local files are removed.
            RemoveLocalLicenses(response.LicenseId);

            // Re-evaluated so the caller gets the status after unbinding, which falls back to
            // trial unless another stored token still verifies.
            var status = await EvaluateAsync(cancellationToken).ConfigureAwait(false);
            // The suffix appears only when the server reported a remaining unbind count.
            var suffix = response.UnbindsRemaining.HasValue ? $"（剩余解绑次数 {response.UnbindsRemaining.Value}）" : string.Empty;
            return new LicenseOperationResult(true, $"已解绑本机，可在新电脑上使用该卡密激活{suffix}。", ActivationCodes.Ok, status);
        }

        /// <summary>将当前有效授权原样导出（备份 / 迁移用）。</summary>
        public void ExportBackup(LicenseStatus status, string destinationPath)
        {
            // Expired and ClockTampered statuses also carry a Token, so those can be backed up
            // too; only statuses without one, such as Trial, throw.
            if (status?.Token == null) throw new InvalidOperationException("当前没有可导出的授权。");
            // Writes the exact token as UTF-8 bytes through AtomicFileWriter with ".lictmp" as the
            // temporary suffix, the same way Store.Save writes.
            AtomicFileWriter.WriteBytes(destinationPath, Encoding.UTF8.GetBytes(status.Token), ".lictmp", false);
        }

        /// <summary>
        /// 压实授权凭证（Token）：去掉全部空白字符与 BOM（用户粘贴时常带折行或缩进）。
        /// </summary>
        public static string CompactToken(string token)
        {
            // Null and empty input both give an empty string, never null.
            if (string.IsNullOrEmpty(token)) return string.Empty;
            // Whitespace is removed anywhere in the token, not only at the ends; U+FEFF needs its
            // own check because char.IsWhiteSpace does not count it. For example, "AB CD\r\nEF"
            // becomes "ABCDEF".
            var sb = new StringBuilder(token.Length);
            foreach (var ch in token)
                if (!char.IsWhiteSpace(ch) && ch != '\uFEFF') sb.Append(ch);
            return sb.ToString();
        }

        /// <summary>
        /// Deletes the local files that belong to the released license; each token's signature is
        /// checked, but not its machine, product or expiry.
        /// </summary>
        private void RemoveLocalLicenses(string licenseId)
        {
            foreach (var candidate in Store.ReadCandidates(Product))
            {
                var result = _options.Verifier.VerifySignature(candidate.Token);
                // With no license ID, every file with a valid signature is removed; with one, a
                // file is removed when its payload's license ID matches ordinally.
                var matches = string.IsNullOrEmpty(licenseId)
                    ? result.IsValid
                    : result.Payload != null && string.Equals(result.Payload.LicenseId, licenseId, StringComparison.Ordinal);

                if (!matches) continue;

                // Files are deleted by product name; IO and access errors are swallowed so the
                // other candidate is still tried.
                try { Store.Delete(candidate.FileProduct); }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }
            }
        }
    }
}
