/*
 * Encrypts a file with AES. The key is rebuilt from the configured request password on each call.
 * A fresh IV is written as the first bytes of the output, and the input is then streamed through
 * an encrypting CryptoStream into the same file.
 */
using System.IO;
using System.Security.Cryptography;
using MIROVIA.BrareNor.SystemInformation.Common.Configuration;

namespace MIROVIA.BrareNor.SystemInformation.Common.Secutiry
{
    /// <summary>
    /// ファイルを AES で暗号化するクラス。出力は IV（16 バイト）＋暗号文で、鍵はリクエスト用パスワード。
    /// </summary>
    public class AesFileEncryptor : Aesbase
    {
        /// <summary>
        /// source を暗号化して destination に書き出す（既存のファイルは上書き）
        /// </summary>
        public void EncryptFile(string source, string destination)
        {
            // This is read on every call and overwrites any Password set earlier, so the
            // configured value always wins.
            Password = AppCommonConfig.GetValue("REQUEST_AES_PASSWORD");
            using (var aes = GenerateAesManaged())
            {
                aes.GenerateIV();
                using (var input = File.OpenRead(source))
                using (var output = File.Create(destination))
                {
                    // The IV goes out unencrypted and first, so a reader takes the first IVSize
                    // bytes as the IV and decrypts the rest. For example, a 100-byte input gives
                    // 16 + 112 = 128 bytes, because PKCS7 pads to the next 16-byte block.
                    output.Write(aes.IV, 0, IVSize);
                    using (var encryptor = aes.CreateEncryptor())
                    using (var cryptoStream = new CryptoStream(output, encryptor, CryptoStreamMode.Write))
                    {
                        // The nested usings dispose the CryptoStream first, which writes the final
                        // padded block while the file is still open.
                        input.CopyTo(cryptoStream);
                    }
                }
            }
        }
    }
}
