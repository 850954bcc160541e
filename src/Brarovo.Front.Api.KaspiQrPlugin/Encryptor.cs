/*
 * Text is encrypted and decrypted through RijndaelAlgorithm with one fixed set of parameters kept
 * in static fields. Encrypt and Decrypt pass identical values, so each reverses the other.
 */
using Brarovo.Front.Api.KaspiSbpPlugin;

namespace Brarovo.Front.Api.KaspiQrPlugin
{
    public static class Encryptor
    {
        /// <summary>
        /// Changing any of these six values breaks decryption of all text that was encrypted with
        /// the old ones.
        /// </summary>
        private static string passPhrase = "PASSPHRASE_PLACEHOLDER";
        private static string saltValue = "SALT_PLACEHOLDER";
        private static string hashAlgorithm = "SHA256";
        private static int passwordIterations = 2;
        private static string initVector = "!1A3g2D4s9K556g7";
        private static int keySize = 256;

        public static string Encrypt(string text)
        {
            return RijndaelAlgorithm.Encrypt(text, passPhrase, saltValue, hashAlgorithm, passwordIterations, initVector, keySize);
        }

        public static string Decrypt(string text)
        {
            return RijndaelAlgorithm.Decrypt(text, passPhrase, saltValue, hashAlgorithm, passwordIterations, initVector, keySize);
        }
    }
}
