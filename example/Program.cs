/*
 * Command-line example that loads the client's password-protected private key and the server's
 * certificate from stubs/keys, posts body to uri through ApiClient and prints the decrypted reply.
 * It then prints a signed GET query string for the same uri and body.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Org.BouncyCastle.Crypto.Parameters;

namespace Trip.Sdk.Example
{
    /// <summary>
    /// Run from the project's root: dotnet run --project example -- baseUrl aesKey uri body
    /// </summary>
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            // All four arguments are required; fewer throws IndexOutOfRangeException before any
            // key is read.
            String baseUrl = args[0], aesKey = args[1], uri = args[2], body = args[3];
            RsaPrivateCrtKeyParameters privateKey;
            RsaKeyParameters serverKey;
            // These paths are relative to the working directory, so the example only finds the
            // keys when run from the project's root.
            using (TextReader reader = File.OpenText("stubs/keys/client.key"))
                privateKey = CipherUtil.LoadPrivateKey(reader, "trip-demo");
            using (TextReader reader = File.OpenText("stubs/keys/server.crt"))
                serverKey = CipherUtil.LoadPublicKey(reader);

            ApiClient client = new ApiClient(baseUrl, "demo", aesKey, privateKey, serverKey);
            Console.WriteLine(await client.PostURI(uri, body));
            Console.WriteLine(CipherUtil.GetQueryString("demo", uri, body, privateKey, aesKey));
        }
    }
}
