// Stand-in for the API server that ApiClient posts to: it checks each request's signature and
// answers with a reply computed from the request, signed with server.key and AES-GCM encrypted.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Org.BouncyCastle.Crypto.Parameters;

namespace Trip.Sdk.Stubs
{
    public static class ApiServer
    {
        public static void Main(string[] args)
        {
            Start(args[0], args[1]);
            Console.WriteLine("API server stand-in listening on " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Listens on prefix (e.g. http://127.0.0.1:8080/) and serves in the background until the
        /// returned listener is stopped.
        /// </summary>
        public static HttpListener Start(String prefix, String aesKey)
        {
            RsaKeyParameters clientKey = PublicKey("client.crt");
            RsaPrivateCrtKeyParameters serverKey = PrivateKey("server.key", null);
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context = await listener.GetContextAsync();
                    _ = Task.Run(() => Handle(context, aesKey, clientKey, serverKey));
                }
            });
            return listener;
        }

        /// <summary>
        /// Finds stubs/keys above the running program, so it works from the project's root and
        /// from the tests.
        /// </summary>
        public static String KeyFile(String name)
        {
            DirectoryInfo dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs", "keys")))
            {
                dir = dir.Parent;
            }
            return Path.Combine(dir.FullName, "stubs", "keys", name);
        }

        public static RsaPrivateCrtKeyParameters PrivateKey(String name, String password)
        {
            using (TextReader reader = File.OpenText(KeyFile(name)))
                return CipherUtil.LoadPrivateKey(reader, password);
        }

        public static RsaKeyParameters PublicKey(String name)
        {
            using (TextReader reader = File.OpenText(KeyFile(name)))
                return CipherUtil.LoadPublicKey(reader);
        }

        private static void Handle(HttpListenerContext context, String aesKey, RsaKeyParameters clientKey,
            RsaPrivateCrtKeyParameters serverKey)
        {
            HttpListenerResponse response = context.Response;
            String uri = context.Request.Url.AbsolutePath;
            String body;
            using (StreamReader reader = new StreamReader(context.Request.InputStream))
                body = reader.ReadToEnd();
            try
            {
                String header = context.Request.Headers["Authorization"];
                if (header == null)
                {
                    throw new UnauthorizedAccessException("no authorization header");
                }
                Dictionary<string, string> fields = header.Split(',')
                    .Select(field => field.Split(new char[] { '=' }, 2))
                    .ToDictionary(keyValue => keyValue[0], keyValue => keyValue[1]);
                // The same client/server layout serves the reply: ApiClient's own request
                // envelope and Authorization header, signed here with the server's key.
                ApiClient peer = new ApiClient(null, fields["authId"], aesKey, serverKey, clientKey);
                body = peer.DecryptResponse(body);
                String toSign = "authId=" + fields["authId"] + ",timestamp=" + fields["timestamp"] + ",nonce="
                    + fields["nonce"] + ",method=POST,uri=" + uri + ",body=" + body;
                if (!CipherUtil.Verify(toSign, fields["signature"], clientKey))
                {
                    throw new UnauthorizedAccessException("signature does not verify");
                }

                String reply = "{\"uri\":\"" + uri + "\",\"request\":" + body + "}";
                response.Headers["Authorization"] = peer.GetAuthorization(uri, reply);
                Send(response, 200, peer.EncryptRequest(reply), "application/json");
            }
            catch (Exception e)
            {
                Send(response, 401, e.Message, "text/plain");
            }
        }

        private static void Send(HttpListenerResponse response, int status, String text, String contentType)
        {
            response.StatusCode = status;
            response.ContentType = contentType;
            using (StreamWriter writer = new StreamWriter(response.OutputStream))
                writer.Write(text);
        }
    }
}
