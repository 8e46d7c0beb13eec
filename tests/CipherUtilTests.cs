/*
 * Checks CipherUtil's key loading, RSA signing, AES encryption and query-string building, plus
 * ApiClient's request envelope. Keys come from stubs/keys through ApiServer's helpers, which
 * search upward from the test binary's folder.
 */
using System;
using System.Linq;
using Trip.Sdk.Stubs;
using Xunit;

namespace Trip.Sdk.Tests
{
    public class CipherUtilTests
    {
        private const string Secret = "0123456789abcdef";

        [Fact]
        public void LoadsBothKeyFormsAndRefusesAWrongPassword()
        {
            // Equal moduli show each certificate holds the public half of its key file. client.key
            // opens with its password, and server.key opens with none.
            Assert.Equal(ApiServer.PublicKey("client.crt").Modulus,
                ApiServer.PrivateKey("client.key", "trip-demo").Modulus);
            Assert.Equal(ApiServer.PublicKey("server.crt").Modulus, ApiServer.PrivateKey("server.key", null).Modulus);
            // ThrowsAny accepts any exception type, since only the failure itself is pinned.
            Assert.ThrowsAny<Exception>(() => ApiServer.PrivateKey("client.key", "wrong"));
        }

        [Fact]
        public void SignatureVerifiesOnlyOverTheSignedText()
        {
            string signature = CipherUtil.Sign("authId=a,body={}", ApiServer.PrivateKey("client.key", "trip-demo"));

            Assert.Matches("^[0-9a-f]+$", signature);
            Assert.True(CipherUtil.Verify("authId=a,body={}", signature, ApiServer.PublicKey("client.crt")));
            // Changing one character of the signed text must break verification.
            Assert.False(CipherUtil.Verify("authId=b,body={}", signature, ApiServer.PublicKey("client.crt")));
        }

        [Fact]
        public void EncryptsWithAFreshNonceAndDecryptsOnlyWithTheSameSecret()
        {
            string cipherText = CipherUtil.Encrypt("{\"id\":42}", Secret);

            Assert.Equal(24, cipherText.IndexOf(':'));
            // Two encryptions of the same text must differ, so each call draws its own nonce.
            Assert.NotEqual(cipherText, CipherUtil.Encrypt("{\"id\":42}", Secret));
            Assert.Equal("{\"id\":42}", CipherUtil.Decrypt(cipherText, Secret));
            // A different key of the same length must fail rather than return garbage.
            Assert.ThrowsAny<Exception>(() => CipherUtil.Decrypt(cipherText, "fedcba9876543210"));
        }

        [Fact]
        public void ResponseDecryptionOpensTheEnvelopeAndPassesAnythingElseThrough()
        {
            // Only the AES key is given, so the envelope methods must not need the URL, authId or
            // RSA keys.
            ApiClient client = new ApiClient(null, null, Secret, null, null);
            string envelope = client.EncryptRequest("{\"id\":42}");

            Assert.StartsWith("{\"encrypt\":\"", envelope);
            Assert.Equal("{\"id\":42}", client.DecryptResponse(envelope));
            // Text that is not an envelope comes back unchanged, as the stub's plain-text 401
            // replies do.
            Assert.Equal("unauthorized", client.DecryptResponse("unauthorized"));
        }

        [Fact]
        public void QueryStringIsSignedForGetAndCarriesTheEncryptedBody()
        {
            string query = CipherUtil.GetQueryString("demo", "/order/query", "{\"id\":42}",
                ApiServer.PrivateKey("client.key", "trip-demo"), Secret);
            // Each field is split at its first '=' only, so '=' inside a value stays part of that
            // value.
            var fields = query.Split('&').Select(field => field.Split(new[] { '=' }, 2)).ToDictionary(kv => kv[0], kv => kv[1]);

            Assert.Equal("auth-v2", fields["type"]);
            Assert.Equal("demo", fields["authId"]);
            Assert.Equal(32, fields["nonce"].Length);
            // The signed text is laid out as in the stub server's check, but with method=GET and
            // the plain body, not the encrypted one.
            string toSign = "authId=demo,timestamp=" + fields["timestamp"] + ",nonce=" + fields["nonce"]
                + ",method=GET,uri=/order/query,body={\"id\":42}";
            Assert.True(CipherUtil.Verify(toSign, fields["signature"], ApiServer.PublicKey("client.crt")));
            Assert.Equal("{\"id\":42}", CipherUtil.Decrypt(fields["encrypt"], Secret));
        }
    }
}
