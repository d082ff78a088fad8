/*
 * Encrypts and decrypts byte arrays with AES, using a password set on the base class before each
 * operation. Encryption writes a fresh IV followed by the ciphertext. Decryption reads the first
 * IVSize bytes as the IV and decrypts the rest. The two methods therefore use the same layout and
 * must share IVSize and the key setup that comes from the password.
 */
using MIROVIA.BrareNor.SystemInformation.Common.Secutiry;
using System;
using System.IO;
using System.Security.Cryptography;

namespace MIROVIA.BrareNor.ClientUpdater.Security
{
    internal class AesEncryptor : Aesbase
    {
        public AesEncryptor() : base()
        {
            // 16 bytes matches the 128-bit AES block size. DecryptResponseData depends on this
            // value to split off the IV.
            base.IVSize = 16;
        }

        internal byte[] EncryptRequestData(byte[] data, string reqPassword)
        {
            if (data == null) throw new ArgumentNullException("data");
            try
            {
                base.Password = reqPassword;   // パスワード設定
                using (AesManaged aesMgr = base.GenerateAesManaged())
                {
                    // A new random IV is made on every call, so encrypting the same data twice
                    // gives different output.
                    aesMgr.GenerateIV();
                    byte[] iv = aesMgr.IV;

                    using (ICryptoTransform encryptor = aesMgr.CreateEncryptor())
                    {
                        using (MemoryStream resultStream = new MemoryStream())
                        {
                            // ベクタを暗号化データの先頭にして書き込む
                            resultStream.Write(iv, 0, iv.Length);
                            // The CryptoStream must be disposed before ToArray so that it writes
                            // the final padded block. This is why the return comes after this
                            // using block closes.
                            using (CryptoStream cryptoStream = new CryptoStream(resultStream, encryptor, CryptoStreamMode.Write))
                            {
                                using (MemoryStream data_ = new MemoryStream(data))
                                {
                                    // 暗号化用データを取得し、暗号化する
                                    byte[] buf = new byte[data_.Length];
                                    int readSize;
                                    while ((readSize = data_.Read(buf, 0, buf.Length)) > 0)
                                        cryptoStream.Write(buf, 0, readSize);
                                }
                            }

                            return resultStream.ToArray();     // 暗号化データを返す
                        }
                    }
                }
            }
            catch
            {
                throw;
            }
        }

        internal byte[] DecryptResponseData(byte[] data, string resPassword)
        {
            if (data == null) throw new ArgumentNullException("data");

            // The input must hold more than one IV's worth of bytes. Example: 16 bytes is
            // rejected, while 17 gets through this check.
            if (data.Length - base.IVSize <= 0)
                throw new ArgumentException("The size of the HTTP response message is invalid. data.Length：" + data.Length);

            base.Password = resPassword;   // パスワード設定
            try
            {
                byte[] iv = new byte[IVSize];   // IVサイズ
                // This placeholder is replaced by the stream's output, whose length after padding
                // is removed can be shorter than data.Length - IVSize.
                byte[] decryptedData = new byte[data.Length - IVSize];  // 可変長レスポンスメッセージのサイズ

                using (MemoryStream resultStream = new MemoryStream(data))
                {
                    // 暗号化データからベクタだけ取得する
                    resultStream.Read(iv, 0, IVSize);

                    // データを復号処理する
                    using (AesManaged aesMgr = base.GenerateAesManaged())
                    {
                        aesMgr.IV = iv;     // ベクタを設定する

                        using (ICryptoTransform decryptor = aesMgr.CreateDecryptor())
                        {
                            // The source stream is already past the IV, so only the ciphertext
                            // goes through the decryptor. A wrong password or damaged data raises
                            // a CryptographicException, which is rethrown to the caller.
                            using (CryptoStream cryptoDecriptStream = new CryptoStream(resultStream, decryptor, CryptoStreamMode.Read))
                            {
                                using (MemoryStream decryptMemoryStream = new MemoryStream())
                                {
                                    cryptoDecriptStream.CopyTo(decryptMemoryStream);
                                    decryptedData = decryptMemoryStream.ToArray();
                                }
                            }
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
    }
}
