/*
 * Encrypts and decrypts strings; InitEntropyKey takes a key string.
 */
namespace ZentaNor.Login.Contracts.Interfaces
{
    public interface ICryptographer
    {
        string Encrypt(string plainText);

        string Decrypt(string cipherText);

        void InitEntropyKey(string key);
    }
}
