/*
 * Wraps RijndaelAlgorithm so callers pass only the text, while every other argument comes from the
 * static fields below. Both Encrypt and Decrypt pass identical field values. Helper.GetPassword
 * uses Decrypt to read the stored certificate password.
 */
using System.Security.Cryptography;

namespace Brarovo.Front.Api.KaspiSbpPlugin
{
    public static class Encryptor
    {
        private static string passPhrase = "TestPassphrase";
        private static string saltValue = "TestSaltValue";
        private static string hashAlgorithm = "SHA256";

        private static int passwordIterations = 2;
        private static string initVector = "!1A3g2D4s9K556g7"; // 16 bytes
        private static int keySize = 256;

        /// <summary>
        /// Returns whatever RijndaelAlgorithm.Encrypt produces for the text with the fixed
        /// parameters.
        /// </summary>
        public static string Encrypt(string text)
        {
            return RijndaelAlgorithm.Encrypt(text, passPhrase, saltValue, hashAlgorithm,
                passwordIterations, initVector, keySize);
        }

        public static string Decrypt(string text)
        {
            return RijndaelAlgorithm.Decrypt(text, passPhrase, saltValue, hashAlgorithm,
                passwordIterations, initVector, keySize);
        }
    }
}
