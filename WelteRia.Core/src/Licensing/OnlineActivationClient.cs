/*
 * Talks to the license server for online activation and unbinding. Each call posts one request as
 * JSON through LicenseJson to a path under BaseUri and reads the reply as an ActivationResponse,
 * whatever its HTTP status, since the server explains a refusal in the body. A server that cannot
 * be reached or does not answer in time becomes a network_error reply, and a body that is no
 * ActivationResponse a server_error reply, so callers always get a response to show. Only a
 * cancellation by the caller's own token is thrown.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace WelteRia.Core.Licensing
{
    /// <summary>授权服务器客户端（在线激活 / 解绑）。</summary>
    public sealed class OnlineActivationClient
    {
        private const string ActivatePath = "api/activate";
        private const string UnbindPath = "api/unbind";
        private const string OfflinePath = "offline";

        private readonly HttpClient _httpClient;

        /// <summary>httpClient 为 null 时自建一个 15 秒超时的客户端。</summary>
        public OnlineActivationClient(string serverUrl, HttpClient httpClient)
        {
            if (string.IsNullOrWhiteSpace(serverUrl)) throw new ArgumentException("授权服务器地址不能为空。", nameof(serverUrl));
            // A trailing slash keeps a path in the server address when the relative paths below
            // are resolved against it.
            var url = serverUrl.Trim();
            BaseUri = new Uri(url.EndsWith("/", StringComparison.Ordinal) ? url : url + "/", UriKind.Absolute);
            _httpClient = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        }

        /// <summary>授权服务器地址。</summary>
        public Uri BaseUri { get; }

        /// <summary>离线激活页面地址。</summary>
        public Uri OfflinePageUri => new Uri(BaseUri, OfflinePath);

        public Task<ActivationResponse> ActivateAsync(string cardKey, string product, string machineId, string appVersion, CancellationToken cancellationToken = default)
        {
            var request = new ActivationRequest { CardKey = cardKey, Product = product, MachineId = machineId, AppVersion = appVersion };
            return PostAsync(ActivatePath, LicenseJson.SerializeToUtf8(request), cancellationToken);
        }

        public Task<ActivationResponse> UnbindAsync(string cardKey, string machineId, CancellationToken cancellationToken = default)
        {
            var request = new UnbindRequest { CardKey = cardKey, MachineId = machineId };
            return PostAsync(UnbindPath, LicenseJson.SerializeToUtf8(request), cancellationToken);
        }

        private async Task<ActivationResponse> PostAsync(string path, byte[] json, CancellationToken cancellationToken)
        {
            byte[] body;
            try
            {
                var content = new ByteArrayContent(json);
                content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
                using (var response = await _httpClient.PostAsync(new Uri(BaseUri, path), content, cancellationToken).ConfigureAwait(false))
                {
                    body = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
                }
            }
            catch (Exception ex) when (ex is HttpRequestException || (ex is TaskCanceledException && !cancellationToken.IsCancellationRequested))
            {
                // A timeout surfaces as TaskCanceledException while the caller's token is still
                // untouched.
                return Failure(ActivationCodes.NetworkError);
            }

            try
            {
                return LicenseJson.Deserialize<ActivationResponse>(body);
            }
            catch (Exception)
            {
                return Failure(ActivationCodes.ServerError);
            }
        }

        private static ActivationResponse Failure(string code) =>
            new ActivationResponse { Ok = false, Code = code };
    }
}
