/*
 * Computes a file's SHA-256 and compares it with an expected hash string, throwing
 * FileNotFoundException if the file is missing.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using MIROVIA.BrareNor.SystemInformation.Common.Logger;

namespace MIROVIA.BrareNor.ClientUpdater.Security
{
    /// <summary>
    /// SHA256によるハッシュ値生成・比較を行います
    /// </summary>
    internal static class HashChecker
    {
        public static bool IsSameHashValue(string targetFilePath, string hash)
        {
            if (!File.Exists(targetFilePath))
            {
                throw new FileNotFoundException(targetFilePath);
            }

            using (SHA256 sha256 = SHA256.Create())
            using (FileStream fs = File.OpenRead(targetFilePath))
            {
                var hashBytes = sha256.ComputeHash(fs);
                var builder = new StringBuilder();
                // Each byte becomes two uppercase hex digits, giving 64 characters. The Equals
                // call below is case-sensitive, so a lowercase expected hash never matches.
                for (int i = 0; i < hashBytes.Length; i++)
                {
                    builder.Append(hashBytes[i].ToString("X2"));
                }
                var fileHash = builder.ToString();
                LoggingService.GetInstance().PrintDebugLog($"Actual hash : {hash}, File hash : {fileHash}");
                return hash.Equals(fileHash);
            }
        }
    }
}
