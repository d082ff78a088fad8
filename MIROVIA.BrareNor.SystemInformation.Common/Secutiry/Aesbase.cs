/*
 * Base for AES helpers. It builds an AesManaged set up for 256-bit keys, 128-bit blocks, CBC and
 * PKCS7, with the key derived from Password. The IV is left to the derived class, which can use
 * IVSize for its length.
 */
using System.Security.Cryptography;
using System.Text;

namespace MIROVIA.BrareNor.SystemInformation.Common.Secutiry
{
    /// <summary>
    /// AES 暗号化の基底クラス。鍵はパスワード（UTF-8）の SHA-256、CBC / PKCS7。
    /// </summary>
    public abstract class Aesbase
    {
        /// <summary>IV のサイズ（バイト）</summary>
        public int IVSize { get; protected set; } = 16;

        /// <summary>鍵を作るパスワード</summary>
        public string Password { get; set; }

        /// <summary>
        /// Password から鍵を設定した AesManaged を生成する（IV は呼び出し側で設定）
        /// </summary>
        protected AesManaged GenerateAesManaged()
        {
            // IVSize's 16 bytes equal the 128-bit block size, and encryptor and decryptor must
            // agree on mode and padding. The caller owns and disposes the returned object.
            var aes = new AesManaged
            {
                KeySize = 256,
                BlockSize = 128,
                Mode = CipherMode.CBC,
                Padding = PaddingMode.PKCS7
            };
            using (var sha256 = SHA256.Create())
            {
                // SHA-256 yields exactly 32 bytes, which matches KeySize 256. A null Password is
                // hashed as an empty string.
                aes.Key = sha256.ComputeHash(Encoding.UTF8.GetBytes(Password ?? string.Empty));
            }
            return aes;
        }
    }
}
