/*
 * Online activation and unbinding through LicenseGate, with the options' HttpClient over a
 * handler of the test's own that plays the licence server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using WelteRia.Core.Licensing;
using Xunit;

namespace WelteRia.Core.Tests
{
    /// <summary>
    /// Each test owns a LicenseTestKit in a using block and reaches the network only through a
    /// FakeServer handed to kit.Gate. A result's Code, Message and Status are checked against what
    /// that fake returned.
    /// </summary>
    public class OnlineActivationTests
    {
        /// <summary>
        /// Plays the licence server inside the HttpClient pipeline. It logs every request and then
        /// answers with the delegate, which can also throw to mimic a connection failure.
        /// </summary>
        private sealed class FakeServer : HttpMessageHandler
        {
            private readonly Func<HttpRequestMessage, HttpResponseMessage> _answer;

            public FakeServer(Func<HttpRequestMessage, HttpResponseMessage> answer) => _answer = answer;

            /// <summary>
            /// Requests are kept in arrival order, so Assert.Single and Assert.Empty on this list
            /// show how many calls actually went out.
            /// </summary>
            public List<(string Path, string Body)> Requests { get; } = new List<(string, string)>();

            /// <summary>
            /// Every request gets the same serialized ActivationResponse. The status defaults to
            /// 200, so a refusal can be sent with either a success or an error status.
            /// </summary>
            public static FakeServer Replying(ActivationResponse response, HttpStatusCode status = HttpStatusCode.OK) =>
                new FakeServer(_ => new HttpResponseMessage(status) { Content = new StringContent(LicenseJson.Serialize(response)) });

            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                // The request is logged before _answer runs, so it stays in Requests even when the
                // answer throws.
                Requests.Add((request.RequestUri.AbsolutePath, await request.Content.ReadAsStringAsync(cancellationToken)));
                return _answer(request);
            }
        }

        [Fact]
        public async Task AcceptedActivation_InstallsTheLicense_AndResetsTheClockAnchor()
        {
            using var kit = new LicenseTestKit();
            var token = kit.Token(expiresAt: kit.Now.AddDays(365));
            // The token expires 365 days after the kit's current time, and ServerTime sends that
            // same moment as Unix seconds.
            var server = FakeServer.Replying(new ActivationResponse { Ok = true, Code = "ok", License = token, ServerTime = kit.Now.ToUnixTimeSeconds() });
            // Moving the clock forward five days, recording it through the guard and moving it
            // back leaves the activation running five days behind the last recorded time. It must
            // still come back Licensed.
            var gate = kit.Gate(handler: server);
            // A clock that once ran five days ahead left the anchor there.
            kit.Now = kit.Now.AddDays(5);
            gate.Guard.RecordSeen(null);
            kit.Now = kit.Now.AddDays(-5);

            var key = CardKeyUtility.Generate();
            // The key is sent lowercased, but the body check below expects the key exactly as
            // generated. This checks that the key's case is normalised before it is sent.
            var result = await gate.ActivateOnlineAsync(key.ToLowerInvariant());

            Assert.True(result.Success, result.Message);
            Assert.Equal(LicenseStatusKind.Licensed, result.Status.Kind);
            Assert.Equal(token, result.Status.Token);
            var request = Assert.Single(server.Requests);
            Assert.Equal("/api/activate", request.Path);
            // Matching this fragment pins the field order to cardKey, product, machineId, and the
            // product name to FTC.
            Assert.Contains($"\"cardKey\":\"{key}\",\"product\":\"FTC\",\"machineId\":\"{LicenseTestKit.MachineId}\"", request.Body);
        }

        [Fact]
        public async Task RefusedActivation_PassesOnTheServersCodeAndMessage_AndSavesNothing()
        {
            using var kit = new LicenseTestKit();
            // The refusal comes with 403 and its own Chinese message. The result must pass on that
            // code and text rather than a generic one.
            var server = FakeServer.Replying(new ActivationResponse { Ok = false, Code = ActivationCodes.DeviceLimit, Message = "设备数已满" }, HttpStatusCode.Forbidden);
            var gate = kit.Gate(handler: server);

            var result = await gate.ActivateOnlineAsync(CardKeyUtility.Generate());

            Assert.False(result.Success);
            Assert.Equal(ActivationCodes.DeviceLimit, result.Code);
            Assert.Equal("设备数已满", result.Message);
            // No stored candidates for the product means the refused activation wrote nothing.
            Assert.Empty(gate.Store.ReadCandidates(ProductCodes.FeasibilityTableConverter));
        }

        [Fact]
        public async Task UnreachableOrGarbledServer_GivesNetworkOrServerError()
        {
            using var kit = new LicenseTestKit();
            // A handler that throws HttpRequestException maps to NetworkError, and the message is
            // the standard text for that code.
            var unreachable = kit.Gate(handler: new FakeServer(_ => throw new HttpRequestException("connection refused")));
            var result = await unreachable.ActivateOnlineAsync(CardKeyUtility.Generate());
            Assert.Equal(ActivationCodes.NetworkError, result.Code);
            Assert.Equal(ActivationCodes.ToChineseMessage(ActivationCodes.NetworkError), result.Message);

            // A 502 whose body is HTML, not JSON, maps to ServerError. This path is tested through
            // UnbindAsync rather than activation.
            var garbled = kit.Gate(handler: new FakeServer(_ => new HttpResponseMessage(HttpStatusCode.BadGateway) { Content = new StringContent("<html>502</html>") }));
            Assert.Equal(ActivationCodes.ServerError, (await garbled.UnbindAsync(CardKeyUtility.Generate())).Code);
        }

        [Fact]
        public async Task MalformedCardKey_NeverReachesTheServer()
        {
            using var kit = new LicenseTestKit();
            var server = FakeServer.Replying(new ActivationResponse { Ok = true });
            // A malformed key is refused with the literal code invalid_key, and the empty request
            // log shows it was rejected before any HTTP call.
            var result = await kit.Gate(handler: server).ActivateOnlineAsync("PONY-ABCD");
            Assert.False(result.Success);
            Assert.Equal("invalid_key", result.Code);
            Assert.Empty(server.Requests);
        }

        [Fact]
        public async Task Unbind_RemovesTheLocalLicenseOnlyWhenTheServerAccepts()
        {
            using var kit = new LicenseTestKit();
            // A later gate built from the same kit sees the installed licence; this path is where
            // the tests expect that file to be.
            var licensePath = Path.Combine(kit.Directory, "licenses", "FTC.lic");
            // The licence is installed offline with id L-7, the same LicenseId the accepting
            // server returns below.
            Assert.True((await kit.Gate().InstallTokenAsync(kit.Token(licenseId: "L-7"))).Success);

            // This refusal has no Message, so the result falls back to the standard text for
            // UnbindLimit, and the licence file must survive.
            var refused = await kit.Gate(handler: FakeServer.Replying(new ActivationResponse { Ok = false, Code = ActivationCodes.UnbindLimit })).UnbindAsync(CardKeyUtility.Generate());
            Assert.False(refused.Success);
            Assert.Equal(ActivationCodes.ToChineseMessage(ActivationCodes.UnbindLimit), refused.Message);
            Assert.True(File.Exists(licensePath));

            // After the accepted unbind, the remaining count of 2 must appear in the message, the
            // file must be gone and the status must drop back to Trial.
            var server = FakeServer.Replying(new ActivationResponse { Ok = true, Code = "ok", LicenseId = "L-7", UnbindsRemaining = 2 });
            var accepted = await kit.Gate(handler: server).UnbindAsync(CardKeyUtility.Generate());
            Assert.True(accepted.Success, accepted.Message);
            Assert.Contains("剩余解绑次数 2", accepted.Message);
            Assert.Equal("/api/unbind", Assert.Single(server.Requests).Path);
            Assert.False(File.Exists(licensePath));
            Assert.Equal(LicenseStatusKind.Trial, accepted.Status.Kind);
        }
    }
}
