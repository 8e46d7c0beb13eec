/*
 * Provides the cryptography behind the client: RSA-PSS signatures with SHA-256 as hex strings,
 * AES-GCM encryption into a nonceHex:cipherHex string, PEM loading of the RSA keys, and hex
 * conversion used throughout. GetQueryString combines these into a signed and encrypted query
 * string. It uses the same Authorization fields as the POST header, but with method=GET in the
 * signed text and '&' as separator.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.X509;

namespace Trip.Sdk
{
    public static class CipherUtil
    {
        /// <summary>
        /// PSS padding is randomized, so signing the same content twice gives different hex strings
        /// that both verify. The hex length is twice the modulus size in bytes, e.g. 512 characters
        /// for a 2048-bit key.
        /// </summary>
        public static String Sign(String content, RsaPrivateCrtKeyParameters rsaPrivateCrtKeyParameters)
        {
            byte[] messageBytes = Encoding.UTF8.GetBytes(content);
            ISigner signer = SignerUtilities.GetSigner("SHA256withRSA/PSS");
            signer.Init(true, rsaPrivateCrtKeyParameters);
            signer.BlockUpdate(messageBytes, 0, messageBytes.Length);
            byte[] signatureBytes = signer.GenerateSignature();
            // sign result is converted to HEX format
            return ToHexStrFromByte(signatureBytes);
        }

        /// <summary>
        /// Returns false rather than throwing on a wrong signature. A signature string of odd
        /// length or with non-hex characters throws in ToBytesFromHexString first.
        /// </summary>
        public static bool Verify(String content, String signature, RsaKeyParameters rsaKeyParameters)
        {
            byte[] messageBytes = Encoding.UTF8.GetBytes(content);
            // signature is in HEX format
            byte[] signatureBytes = ToBytesFromHexString(signature);
            ISigner signer = SignerUtilities.GetSigner("SHA256withRSA/PSS");
            signer.Init(false, rsaKeyParameters);
            signer.BlockUpdate(messageBytes, 0, messageBytes.Length);
            return signer.VerifySignature(signatureBytes);
        }

        public static String Encrypt(string data, string secret)
        {
            SecureRandom random = new SecureRandom();
            // you must use NONCE with 12 bytes for GCM
            byte[] nonce = random.GenerateSeed(12);
            string cipherHeader = ToHexStrFromByte(nonce);
            byte[] message = Encoding.UTF8.GetBytes(data);
            // The UTF-8 bytes of the secret are the AES key itself, so they must number 16, 24 or
            // 32, giving AES-128, -192 or -256; BouncyCastle rejects other lengths.
            KeyParameter keyParameter = new KeyParameter(Encoding.UTF8.GetBytes(secret));
            AeadParameters param = new AeadParameters(
                keyParameter, 128, nonce );
            IBufferedCipher aesgcm = CipherUtilities.GetCipher("AES/GCM/NoPadding");
            aesgcm.Init(true, param);
            // GCM appends a 16-byte tag (the 128 bits in AeadParameters), so a 5-byte message
            // yields 21 bytes. The returned string is then 24 nonce hex characters, a colon and 42
            // hex characters.
            byte[] cipherText = aesgcm.DoFinal(message);
            return cipherHeader + ":" + ToHexStrFromByte(cipherText);
        }

        /// <summary>
        /// Splits at the first colon into nonce and cipher text, and input without a colon throws.
        /// DoFinal checks the GCM tag and throws InvalidCipherTextException when key, nonce or data
        /// do not match.
        /// </summary>
        public static String Decrypt(string cipherText, string secret)
        {
            // Get Nonce
            byte[] nonce = ToBytesFromHexString(cipherText.Substring(0, cipherText.IndexOf(':')));
            byte[] encryptedMessageBytes = ToBytesFromHexString(cipherText.Substring(cipherText.IndexOf(':') + 1));
            // Decrypt as usual...
            KeyParameter keyParameter = new KeyParameter(Encoding.UTF8.GetBytes(secret));
            AeadParameters param = new AeadParameters(
                keyParameter, 128, nonce );
            IBufferedCipher aesgcm = CipherUtilities.GetCipher("AES/GCM/NoPadding");
            aesgcm.Init(false, param);
            byte[] originByte = aesgcm.DoFinal(encryptedMessageBytes);

            return Encoding.UTF8.GetString(originByte);
        }

        public static String GetQueryString(String authId, String uri, String body,
            RsaPrivateCrtKeyParameters privateKeyRsaParams, String secret)
        {
            Authorization authorization = Authorization.Create(authId);
            string toSign = authorization.GetToSign() + ",method=GET,uri=" + uri + ",body=" + body;
            authorization.Signature = Sign(toSign, privateKeyRsaParams);

            // Commas become '&' so every field reads as a key=value pair, e.g.
            // type=auth-v2&authId=...&signature=..., followed by &encrypt= and the Encrypt output.
            string authorizationString = authorization.GetAuthorization().Replace(',', '&');
            string encryptBody = Encrypt(body, secret);
            return authorizationString + "&encrypt=" + encryptBody;
        }

        /// <summary>
        /// Each byte becomes two lowercase hex digits, e.g. {0x0A, 0xFF} gives 0aff; an empty array
        /// gives an empty string.
        /// </summary>
        public static string ToHexStrFromByte(byte[] byteDatas)
        {
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < byteDatas.Length; i++)
            {
                builder.Append(byteDatas[i].ToString("x2"));
            }

            return builder.ToString().Trim();
        }

        /// <summary>
        /// The PEM may hold a key pair, whose private half is taken, or a bare private key. The
        /// password is asked for only if the PEM is encrypted, and a non-RSA key fails the cast
        /// with InvalidCastException.
        /// </summary>
        public static RsaPrivateCrtKeyParameters LoadPrivateKey(TextReader privateKey, string password)
        {
            PemReader reader = new PemReader(privateKey, new PasswordFinder(password));
            object o = reader.ReadObject();
            RsaPrivateCrtKeyParameters privateKeyParameters;
            if (o is AsymmetricCipherKeyPair)
            {
                privateKeyParameters = (RsaPrivateCrtKeyParameters)((AsymmetricCipherKeyPair)o).Private;
            } else
            {
                privateKeyParameters = (RsaPrivateCrtKeyParameters)o;
            }
            return privateKeyParameters;
        }

        /// <summary>
        /// Expects a PEM X.509 certificate rather than a bare public key, and returns the RSA key
        /// inside it; any other object fails a cast.
        /// </summary>
        public static RsaKeyParameters LoadPublicKey(TextReader publicKey)
        {
            PemReader reader = new PemReader(publicKey);
            X509Certificate certificate = (X509Certificate) reader.ReadObject();
            return (RsaKeyParameters)certificate.GetPublicKey();
        }

        /// <summary>
        /// Reads two characters per byte, so 0aff gives {0x0A, 0xFF}; an odd-length string throws
        /// when the last Substring runs past the end.
        /// </summary>
        public static byte[] ToBytesFromHexString(string hexString)
        {
            byte[] returnBytes = new byte[hexString.Length / 2];
            for (int i = 0; i < hexString.Length; i += 2)
                returnBytes[i/2] = Convert.ToByte(hexString.Substring(i, 2), 16);
            return returnBytes;
        }

        /// <summary>
        /// Hands the given password to PemReader when it meets an encrypted PEM.
        /// </summary>
        private class PasswordFinder : IPasswordFinder
        {
            private string password;

            public PasswordFinder(string password)
            {
                this.password = password;
            }

            public char[] GetPassword()
            {
                return password.ToCharArray();
            }
        }
    }
}
