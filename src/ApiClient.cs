/*
 * Sends signed, AES-GCM-encrypted JSON POST requests and checks that each reply carries a valid
 * signature. PostURI drives the flow. It signs the plaintext body with the RSA private key into an
 * Authorization header and wraps the encrypted body as {"encrypt":"..."}. It sends the request
 * through one HttpClient shared by all instances, then unwraps and decrypts the reply. Finally it
 * verifies the reply's Authorization header against the decrypted text with the RSA public key.
 * Authorization builds, formats and parses the header fields that both signing and verification
 * put into the signed string.
 */
using System.Collections.Generic;
using System.IO;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Org.BouncyCastle.Crypto.Parameters;

namespace Trip.Sdk
{
    public class ApiClient
    {
        /// <summary>
        /// Shared by every ApiClient and set up once in the static constructor, so instances differ
        /// only in base URL, auth id and keys.
        /// </summary>
        private static readonly HttpClient httpClient;
        private static readonly HttpClientHandler handler;

        private String BaseUrl { get; set; }

        private String AuthId { get; set; }

        private String AesKey { get; set; }

        private RsaPrivateCrtKeyParameters PrivateKeyRsaParams { get; set; }

        private RsaKeyParameters PublicKeyRsaParams { get; set; }

        /// <summary>
        /// Every request from any instance gets the 60-second timeout and the JSON Accept header
        /// set here, so changing them affects all clients.
        /// </summary>
        static ApiClient()
        {
            handler = new HttpClientHandler();

            httpClient = new HttpClient(handler);
            httpClient.Timeout = TimeSpan.FromSeconds(60);
            httpClient.DefaultRequestHeaders.Clear();
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        }

        public ApiClient(String baseUrl, String authId, String aesKey, RsaPrivateCrtKeyParameters privateKeyRsaParams,
            RsaKeyParameters publicKeyRsaParams)
        {
            BaseUrl = baseUrl;
            AuthId = authId;
            AesKey = aesKey;
            PrivateKeyRsaParams = privateKeyRsaParams;
            PublicKeyRsaParams = publicKeyRsaParams;
        }

        public async Task<String> PostURI(String uri, String body)
        {
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, new Uri(BaseUrl + uri));
            request.Headers.TryAddWithoutValidation("Authorization", GetAuthorization(uri, body));

            // encrypt request body
            string encryptBody = EncryptRequest(body);
            HttpContent httpContent = new StringContent(encryptBody, Encoding.UTF8, "application/json");
            request.Content = httpContent;

            var result = await httpClient.SendAsync(request);

            String responseBody;
            using (var ms = await result.Content.ReadAsStreamAsync())
            using (var reader = new StreamReader(ms))
                responseBody = reader.ReadToEnd();
            responseBody = DecryptResponse(responseBody);

            VerifyResponse(result, uri, responseBody);
            return responseBody;
        }

        /// <summary>
        /// Bodies that do not start exactly with {"encrypt" pass through unchanged. Otherwise the
        /// cipher text is taken between the quote opening the value and the last quote in the body.
        /// For {"encrypt":"ab:cd"} the key starts at 1 and the search for the next quote starts at
        /// 1+9+1=11, finding 11. The last quote is at 17, so Substring(12, 5) yields ab:cd.
        /// </summary>
        public String DecryptResponse(string responseBody)
        {
            if (!string.IsNullOrEmpty(responseBody) && responseBody.StartsWith("{\"encrypt\""))
            {
                int index = responseBody.IndexOf("\"encrypt\"");
                index = responseBody.IndexOf("\"", index + "\"encrypt\"".Length + 1);
                string cipherText = responseBody.Substring(index + 1, responseBody.LastIndexOf('"') - index - 1);
                responseBody = CipherUtil.Decrypt(cipherText, AesKey);
            }

            return responseBody;
        }

        /// <summary>
        /// The result is built by plain concatenation; the cipher text needs no JSON escaping
        /// because it holds only hex digits and one colon.
        /// </summary>
        public String EncryptRequest(string requestBody)
        {
            string cipherText = CipherUtil.Encrypt(requestBody, AesKey);
            return "{\"encrypt\":\"" + cipherText + "\"}";
        }

        /// <summary>
        /// Builds a fresh header with a new timestamp and nonce on every call. It then signs
        /// authId=...,timestamp=...,nonce=...,method=POST,uri=...,body=..., where uri is the
        /// relative path, not the full URL, and body is the unencrypted text.
        /// </summary>
        public String GetAuthorization(String uri, String body)
        {
            Authorization authorizationInfo = Authorization.Create(AuthId);
            string toSign = authorizationInfo.GetToSign() + ",method=POST,uri=" + uri + ",body=" + body;
            authorizationInfo.Signature = CipherUtil.Sign(toSign, PrivateKeyRsaParams);
            return authorizationInfo.GetAuthorization();
        }

        /// <summary>
        /// Throws UnauthorizedAccessException when the header is missing, lacks a field, or its
        /// signature does not match the same authId, timestamp, nonce, POST method, uri and body.
        /// Only the first Authorization value is checked, and Parse can throw other exceptions on
        /// malformed fields.
        /// </summary>
        public void VerifyResponse(HttpResponseMessage result, String uri, String body)
        {
            // check response authorization header
            IEnumerable<String> values;
            if (!result.Headers.TryGetValues("Authorization", out values))
            {
                throw new UnauthorizedAccessException("no authorization header");
            }

            String authorization = values.First();
            Authorization authorizationInfo = Authorization.Parse(authorization);
            if (!authorizationInfo.IsValidFormat())
            {
                throw new UnauthorizedAccessException("invalid authorization header");
            }

            string toSign = authorizationInfo.GetToSign() + ",method=POST,uri=" + uri + ",body=" + body;
            if (!CipherUtil.Verify(toSign, authorizationInfo.Signature, PublicKeyRsaParams))
            {
                throw new UnauthorizedAccessException("verify signature fail");
            }
        }
    }

    /// <summary>
    /// Holds the five fields of one auth header, either read by Parse or filled in by Create.
    /// GetToSign fixes the field order that signer and verifier must both reproduce.
    /// </summary>
    class Authorization
    {
        public string Type { get; set; }

        public string AuthId { get; set; }

        public string Timestamp { get; set; }

        public string Nonce { get; set; }

        public string Signature { get; set; }

        /// <summary>
        /// Splits on both '&amp;' and ',' so it reads the comma-separated header as well as the
        /// '&amp;'-joined form that GetQueryString produces. A field without '=' throws
        /// IndexOutOfRangeException, and a repeated key throws ArgumentException. A missing one of
        /// the five keys throws KeyNotFoundException. Null or empty input returns an object with
        /// all fields null, which IsValidFormat rejects.
        /// </summary>
        public static Authorization Parse(string authorization)
        {
            Authorization authorizationInfo = new Authorization();
            if (!string.IsNullOrEmpty(authorization))
            {
                Dictionary<string, string> dictionary = new Dictionary<string, string>();
                string[] authorizationFields = authorization.Split(new char[] { '&', ',' });
                foreach (string authorizationField in authorizationFields)
                {
                    string [] keyValue = authorizationField.Split(new char[] { '=' });
                    dictionary.Add(keyValue[0], keyValue[1]);
                }

                authorizationInfo.Type = dictionary["type"];
                authorizationInfo.AuthId = dictionary["authId"];
                authorizationInfo.Timestamp = dictionary["timestamp"];
                authorizationInfo.Nonce = dictionary["nonce"];
                authorizationInfo.Signature = dictionary["signature"];
            }

            return authorizationInfo;
        }

        public static Authorization Create(String authId)
        {
            Authorization authorizationInfo = new Authorization();
            authorizationInfo.Type = "auth-v2";
            authorizationInfo.AuthId = authId;
            // Unix time in whole seconds; for example, 90 seconds after the epoch gives "90".
            authorizationInfo.Timestamp = ((int)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds).ToString();

            // Sixteen random bytes become a 32-character lowercase hex nonce.
            Random rand = new Org.BouncyCastle.Security.SecureRandom();
            byte[] nonceBytes = new byte[16];
            rand.NextBytes(nonceBytes);
            authorizationInfo.Nonce = CipherUtil.ToHexStrFromByte(nonceBytes);
            return authorizationInfo;
        }

        public bool IsValidFormat()
        {
            // Accepts any type beginning with auth-v, not only the auth-v2 that Create writes.
            return this.Type != null && this.Type.StartsWith("auth-v")
                && this.AuthId != null && this.Timestamp != null && this.Nonce != null && this.Signature != null;
        }

        public string GetToSign()
        {
            return "authId=" + this.AuthId + ",timestamp=" + this.Timestamp + ",nonce=" + this.Nonce;
        }

        public string GetAuthorization()
        {
            return "type=" + this.Type + "," + this.GetToSign() + ",signature=" + this.Signature;
        }
    }
}
