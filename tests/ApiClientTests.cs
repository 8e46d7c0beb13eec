/*
 * Runs ApiClient end to end against the in-process stub server. A static initializer starts one
 * server on a free loopback port with the shared secret. Each test builds a client with the demo
 * authId and client key, choosing the AES key and the certificate that replies are verified
 * against.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using Trip.Sdk.Stubs;
using Xunit;

namespace Trip.Sdk.Tests
{
    public class ApiClientTests
    {
        private const string Secret = "0123456789abcdef";

        private static readonly string BaseUrl = StartServer();

        private static string StartServer()
        {
            // Binding port 0 makes the operating system choose a free port; the probe is stopped
            // so HttpListener can take that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            ApiServer.Start("http://127.0.0.1:" + port + "/", Secret);
            return "http://127.0.0.1:" + port;
        }

        private static ApiClient Client(string aesKey, string serverCertificate)
        {
            return new ApiClient(BaseUrl, "demo", aesKey, ApiServer.PrivateKey("client.key", "trip-demo"),
                ApiServer.PublicKey(serverCertificate));
        }

        [Fact]
        public async Task PostReturnsTheServersVerifiedReply()
        {
            string reply = await Client(Secret, "server.crt").PostURI("/order/query", "{\"id\":42}");

            // The stub echoes the raw request body inside its reply, so equality shows the client
            // decrypted and returned it unchanged.
            Assert.Equal("{\"uri\":\"/order/query\",\"request\":{\"id\":42}}", reply);
        }

        [Fact]
        public async Task RefusedOrWronglySignedRepliesThrow()
        {
            // Whatever the stub refuses, its 401 reply carries no Authorization header, and the
            // client is expected to fail with this message.
            var refused = await Assert.ThrowsAsync<UnauthorizedAccessException>(
                () => Client("fedcba9876543210", "server.crt").PostURI("/order/query", "{}"));
            Assert.Equal("no authorization header", refused.Message);

            // The reply is signed with server.key, so checking it against client.crt must fail.
            var forged = await Assert.ThrowsAsync<UnauthorizedAccessException>(
                () => Client(Secret, "client.crt").PostURI("/order/query", "{}"));
            Assert.Equal("verify signature fail", forged.Message);

            HttpResponseMessage basic = new HttpResponseMessage(HttpStatusCode.OK);
            // The type here is basic, not the auth-v2 the client writes, and the expected message
            // differs from a failed signature check.
            basic.Headers.TryAddWithoutValidation("Authorization", "type=basic,authId=a,timestamp=1,nonce=n,signature=00");
            var invalid = Assert.Throws<UnauthorizedAccessException>(
                () => Client(Secret, "server.crt").VerifyResponse(basic, "/order/query", "{}"));
            Assert.Equal("invalid authorization header", invalid.Message);
        }
    }
}
