using System;
using System.Security.Cryptography;
using System.Text;

namespace Aes
{
    /// <summary>
    /// AES in counter mode, in the form the pages encrypt their stream links with.
    /// </summary>
    public class AesCrypto
    {
        /// <summary>
        /// The key is the password's UTF-8 bytes cut or zero-padded to nBits/8, encrypted under
        /// itself and stretched to that length. cipherText is Base64: an 8-byte nonce, then the
        /// blocks, each XORed with the encryption of nonce and big-endian block number.
        /// </summary>
        public string decrypt(string cipherText, string password, int nBits)
        {
            int nBytes = nBits / 8;
            byte[] passwordBytes = new byte[nBytes];
            byte[] utf8Password = Encoding.UTF8.GetBytes(password);
            Array.Copy(utf8Password, passwordBytes, Math.Min(utf8Password.Length, nBytes));

            byte[] keyBlock = encryptBlock(passwordBytes, passwordBytes.AsSpan(0, 16).ToArray());
            byte[] key = new byte[nBytes];
            Array.Copy(keyBlock, key, 16);
            Array.Copy(keyBlock, 0, key, 16, nBytes - 16);

            byte[] data = Convert.FromBase64String(cipherText);
            byte[] counterBlock = new byte[16];
            Array.Copy(data, counterBlock, 8);
            byte[] plain = new byte[data.Length - 8];
            for (int offset = 0; offset < plain.Length; offset += 16)
            {
                long blockNumber = offset / 16;
                for (int index = 0; index < 8; index++)
                    counterBlock[15 - index] = (byte)(blockNumber >> (index * 8));
                byte[] keyStream = encryptBlock(key, counterBlock);
                for (int index = 0; index < 16 && offset + index < plain.Length; index++)
                    plain[offset + index] = (byte)(data[8 + offset + index] ^ keyStream[index]);
            }
            return Encoding.UTF8.GetString(plain);
        }

        private static byte[] encryptBlock(byte[] key, byte[] block)
        {
            using (System.Security.Cryptography.Aes aes = System.Security.Cryptography.Aes.Create())
            {
                aes.Key = key;
                return aes.EncryptEcb(block, PaddingMode.None);
            }
        }
    }
}
