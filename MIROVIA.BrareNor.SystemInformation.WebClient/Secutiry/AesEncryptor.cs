/*
 * AES layer for request and response bodies. Requests are encrypted with a fresh random IV, which
 * is placed before the ciphertext. Responses are split the same way: the first IVSize bytes are
 * the IV and the rest is ciphertext. Each direction loads its own password from AppCommonConfig
 * into the inherited Password before GenerateAesManaged runs, so one instance serves both
 * directions.
 */
using MIROVIA.BrareNor.SystemInformation.Common.Configuration;
using MIROVIA.BrareNor.SystemInformation.Common.Secutiry;
using System;
using System.IO;
using System.Security.Cryptography;

namespace MIROVIA.BrareNor.SystemInformation.WebClient.Secutiry
{
    /// <summary>
    /// AES暗号化クラスの実装です。
    /// </summary>
    internal class AesEncryptor : Aesbase
    {
        #region コンストラクタ
        /// <summary>
        /// 暗号化クラスのインスタンスを初期化するためのコンストラクタ。
        /// </summary> 
        public AesEncryptor()
        {
            // Decryption splits this many bytes off the front, which matches the 16-byte AES IV
            // that encryption places first.
            IVSize = 16;
        }
        #endregion

        #region Request decrypt / response encrypter

        /// <summary>
        /// HTTPリクエスト メッセージの暗号化処理を実施します。
        /// </summary>
        /// <param name="data">HTTPリクエスト メッセージのデータ</param>
        /// <returns>暗号化かされたHTTPリクエスト メッセージのデータ</returns>
        internal byte[] EncryptRequestData(byte[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            try
            {
                // リクエストで利用するパスワードの設定
                Password = AppCommonConfig.GetValue("REQUEST_AES_PASSWORD");

                using (var aes = GenerateAesManaged())
                {
                    // A new random IV on each call makes identical input encrypt differently each
                    // time; the receiver reads the IV from the prefix.
                    aes.GenerateIV();
                    byte[] iv = aes.IV;

                    using (var encryptor = aes.CreateEncryptor())
                    using (var stream = new MemoryStream())
                    {
                        // 受渡し情報のフォーマットは、IV情報(16byte) + 暗号化情報
                        stream.Write(iv, 0, iv.Length);

                        using (var cryptoStream = new CryptoStream(stream, encryptor, CryptoStreamMode.Write))
                        using (var dataStream = new MemoryStream(data))
                        {
                            // The buffer spans the whole input, so the loop normally copies it in
                            // one read; empty input makes a zero-length buffer, and Read returns 0
                            // at once.
                            var bytes = new byte[dataStream.Length];
                            int size;
                            while ((size = dataStream.Read(bytes, 0, bytes.Length)) > 0)
                            {
                                cryptoStream.Write(bytes, 0, size);
                            }
                        }

                        // This runs after the CryptoStream using block closes, so the final block
                        // has been flushed into stream. ToArray still works even though disposing
                        // the CryptoStream also closes stream. The output length is 16 plus the
                        // ciphertext length.
                        return stream.ToArray();
                    }
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// HTTPレスポンス メッセージの復号化処理を実施します。
        /// </summary>
        /// <param name="data">HTTPレスポンス メッセージのデータ</param>
        /// <returns>復号化されたHTTPレスポンス メッセージのデータ</returns>
        /// <exception cref="System.ArgumentNullException">data 引数が null の場合、スローされます。</exception>
        /// <exception cref="System.ArgumentException">data のサイズが IV サイズ以下の場合、スローされます。</exception>
        internal byte[] DecryptResponseData(byte[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            // The input must be longer than IVSize: a 16-byte body holding only an IV throws,
            // while 17 bytes or more pass.
            if ((data.Length - IVSize) <= 0)
            {
                throw new ArgumentException(
                    $"The size of the HTTP response message is invalid. data.Length：{data.Length}");
            }

            // レスポンスで利用するパスワードの設定
            Password = AppCommonConfig.GetValue("RESPONSE_AES_PASSWORD");

            try
            {
                var iv = new byte[IVSize];
                var decryptedData = new byte[data.Length - IVSize];

                using (var stream = new MemoryStream(data))
                {
                    // This read moves the stream past the IV, so the CryptoStream below decrypts
                    // only the remaining bytes.
                    stream.Read(iv, 0, IVSize);

                    using (var aes = GenerateAesManaged())
                    {
                        aes.IV = iv;

                        using (var decryptor = aes.CreateDecryptor())
                        using (var cryptoStream = new CryptoStream(stream, decryptor, CryptoStreamMode.Read))
                        using (var memoryStream = new MemoryStream())
                        {
                            cryptoStream.CopyTo(memoryStream);
                            // This replaces the preallocated array with the bytes the decryptor
                            // actually produced.
                            decryptedData = memoryStream.ToArray();
                        }
                    }
                }

                return decryptedData;
            }
            catch
            {
                throw;
            }
        }
        #endregion
    }
}
