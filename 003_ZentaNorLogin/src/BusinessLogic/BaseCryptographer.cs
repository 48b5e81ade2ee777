using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using ZentaNor.Login.Contracts.Interfaces;

namespace ZentaNor.Login.BusinessLogic
{
    /// <summary>
    /// Password-based encryption. The key is derived with PBKDF2 from entropyKey and a fresh random
    /// salt per message. InitEntropyKey must run before Encrypt or Decrypt, because entropyKey is
    /// the password.
    /// </summary>
    public class BaseCryptographer : ICryptographer
    {
        /// <summary>
        /// KEY_SIZE is in bits and KEY_SIZE_BYTES is the same size in bytes (256 / 8 = 32). It sets
        /// the key length, the salt length and the block size.
        /// </summary>
        protected const int KEY_SIZE = 256;
        protected const int KEY_SIZE_BYTES = 32;
        protected const int DERIVATION_ITERATIONS = 1000;
        protected string entropyKey;

        public virtual void InitEntropyKey(string key)
        {
            entropyKey = key;
        }
        
        public string Encrypt(string plainText)
        {
            // Salt and IV is randomly generated each time, but is preprended to encrypted cipher text
            // so that the same Salt and IV values can be used when decrypting.
            var saltStringBytes = Generate256BitsOfRandomEntropy();
            // The IV is 32 bytes because CreateRijndaelManaged sets a 256-bit block size. The two
            // must change together.
            var ivStringBytes = Generate256BitsOfRandomEntropy();
            var plainTextBytes = Encoding.UTF8.GetBytes(plainText);
            using (var password = new Rfc2898DeriveBytes(entropyKey, saltStringBytes, DERIVATION_ITERATIONS))
            {
                var keyBytes = password.GetBytes(KEY_SIZE_BYTES);
                using (var symmetricKey = CreateRijndaelManaged())                
                using (var encryptor = symmetricKey.CreateEncryptor(keyBytes, ivStringBytes))
                using (var memoryStream = new MemoryStream())
                using (var cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                {
                    cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);
                    // Writes the padded last block. Reading memoryStream before this call would
                    // miss it.
                    cryptoStream.FlushFinalBlock();
                    // Create the final bytes as a concatenation of the random iv bytes, the random salt bytes and the cipher bytes.
                    var cipherTextBytes = ivStringBytes.Concat(saltStringBytes).ToArray().Concat(memoryStream.ToArray()).ToArray();
                    // Example: a 5-byte plaintext pads to one 32-byte block, giving 32 + 32 + 32 =
                    // 96 bytes, which becomes 128 Base64 characters.
                    return Convert.ToBase64String(cipherTextBytes);
                }
            }
        }

        public virtual string Decrypt(string cipherText)
        {
            // The input must use the layout Encrypt produces: 32 bytes of IV, then 32 bytes of
            // salt, then the cipher bytes.
            var cipherTextBytesWithSaltAndIv = Convert.FromBase64String(cipherText);
            // Get the IV bytes by extracting the first 32 bytes from the supplied cipherText bytes.
            var ivStringBytes = cipherTextBytesWithSaltAndIv.Take(KEY_SIZE_BYTES).ToArray();
            // Get the salt bytes by extracting the next 32 bytes from the supplied cipherText bytes.
            var saltStringBytes = cipherTextBytesWithSaltAndIv.Skip(KEY_SIZE_BYTES).Take(KEY_SIZE_BYTES).ToArray();           
            // Get the actual cipher text bytes by removing the first 64 bytes from the supplied cipherText bytes.
            var cipherTextBytes = cipherTextBytesWithSaltAndIv.Skip(2 * KEY_SIZE_BYTES).ToArray();
            using (var password = new Rfc2898DeriveBytes(entropyKey, saltStringBytes, DERIVATION_ITERATIONS))
            {
                var keyBytes = password.GetBytes(KEY_SIZE_BYTES);                
                using (var symmetricKey = CreateRijndaelManaged())                
                using (var decryptor = symmetricKey.CreateDecryptor(keyBytes, ivStringBytes))
                using (var memoryStream = new MemoryStream(cipherTextBytes))
                using (var cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
                {
                    // Padding only adds bytes, so the cipher length is enough for the plaintext.
                    // decryptedByteCount trims the unused tail.
                    var plainTextBytes = new byte[cipherTextBytes.Length];
                    var decryptedByteCount = cryptoStream.Read(plainTextBytes, 0, plainTextBytes.Length);
                    return Encoding.UTF8.GetString(plainTextBytes, 0, decryptedByteCount);
                }
            }
        }
        
        private byte[] Generate256BitsOfRandomEntropy()
        {
            var randomBytes = new byte[KEY_SIZE_BYTES]; // 32 Bytes will give us 256 bits.
            using (var rngCsp = new RNGCryptoServiceProvider())
            {
                // Fill the array with cryptographically secure random bytes.
                rngCsp.GetBytes(randomBytes);
            }
            return randomBytes;
        }

        /// <summary>
        /// With a 256-bit block size this is not the AES variant of Rijndael. Cipher output is
        /// always a multiple of 32 bytes.
        /// </summary>
        protected RijndaelManaged CreateRijndaelManaged()
        {
            return new RijndaelManaged
            {
                BlockSize = KEY_SIZE,
                Mode = CipherMode.CBC,
                Padding = PaddingMode.PKCS7
            };
        }
    }
}
