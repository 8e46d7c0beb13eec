using System.IO;
using Org.BouncyCastle.Crypto.Parameters;
using Trip.Sdk.Stubs;

namespace Trip.Sdk.Tests
{
    static class Keys
    {
        public const string ClientPassword = "trip-demo";

        public static RsaPrivateCrtKeyParameters Private(string name, string password)
        {
            using (TextReader reader = File.OpenText(ApiServer.KeyFile(name)))
                return CipherUtil.LoadPrivateKey(reader, password);
        }

        public static RsaKeyParameters Public(string name)
        {
            using (TextReader reader = File.OpenText(ApiServer.KeyFile(name)))
                return CipherUtil.LoadPublicKey(reader);
        }
    }
}
