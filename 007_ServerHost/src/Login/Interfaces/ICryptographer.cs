namespace ZentaNor.MileVio.ServerHost.Login.Interfaces
{
    /// <summary>
    /// Provides methods for encrypting and decrypting text.
    /// </summary>
    public interface ICryptographer
    {
        /// <summary>
        /// Receives plain text and returns encrypted text.
        /// </summary>
        /// <param name="plainText">Text in raw format.</param>
        /// <returns>Encoded text.</returns>
        string Encrypt(string plainText);
        /// <summary>
        /// Receives encrypted text and returns plain text.
        /// </summary>
        /// <param name="cipherText">Encoded text.</param>
        /// <returns>String containing plain text.</returns>
        string Decrypt(string cipherText);
    }
}
