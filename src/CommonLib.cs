/*
 * Holds what both sides share: a locked file logger, the protocol key names, the copy request
 * shape and the hybrid command cipher. A command travels as a KeyValuePair serialized to JSON and
 * encrypted with a fresh AES key and IV. That key and IV are then sealed with RSA-OAEP, and the
 * result is a two-entry ValueSet.
 */
using MIRIVO.Cross.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Windows.Foundation.Collections;
using Windows.Storage;

namespace MIRIVO.Cross.Logging
{
    public enum LoggingLevel
    {
        Info,
        Error,
        Fatal
    }
}

namespace MIRIVO.Bg.CommonLib
{
    public static class BgLoggingHelper
    {
        private static readonly object _logLock = new object();

        public static void Log(string message, LoggingLevel level = LoggingLevel.Info)
        {
            // The lock only serializes writers inside this process. Each call opens
            // CommonHelper.log in the app's local folder, creating it if missing, appends one line
            // and closes it again.
            lock (_logLock)
            {
                File.AppendAllText(Path.Combine(ApplicationData.Current.LocalFolder.Path, "CommonHelper.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}");
            }
        }
    }

    public static class BGProtoKey
    {
        /// <summary>
        /// nameof makes each value equal to its own name, so the host reaches this command by
        /// typing exactly GetWallpaperRequest.
        /// </summary>
        public const string GetWallpaperRequest = nameof(GetWallpaperRequest);
        public const string CopyFileRequest = nameof(CopyFileRequest);
        public const string CheckIfFileExistRequest = nameof(CheckIfFileExistRequest);
        public const string CheckUWPExistRequest = nameof(CheckUWPExistRequest);
        public const string SetWallpaperSolidColorRequest = nameof(SetWallpaperSolidColorRequest);
        public const string SetWallpaperReflectionRequest = nameof(SetWallpaperReflectionRequest);
        public const string SetWallpaperCrossRequest = nameof(SetWallpaperCrossRequest);
        public const string SetWallpaperRequest = nameof(SetWallpaperRequest);
        public const string LaunchUWPApp = nameof(LaunchUWPApp);
        public const string CheckIfFileExistResponse = nameof(CheckIfFileExistResponse);
        public const string CheckUWPExistResponse = nameof(CheckUWPExistResponse);
        public const string SendWallpaperResponse = nameof(SendWallpaperResponse);
    }

    public class CopyFileRequestInfo
    {
        public string SourcePath { get; set; }
        public string DestinationPath { get; set; }
    }

    // Each command is sealed with a fresh AES key, and that key with the receiver's RSA key (OAEP).
    public static class CryptographyHelper
    {
        private const string SealedKeyName = "SealedKey";
        private const string DataName = "Data";
        /// <summary>
        /// This must equal the byte length of the default key from Aes.Create, because
        /// DecryptCommand splits the sealed blob here: the first 32 bytes are the key and the rest
        /// is the IV.
        /// </summary>
        private const int AesKeyLength = 32;

        public static ValueSet EncryptCommand(string key, string value, string publicKey)
        {
            using (var rsa = new RSACryptoServiceProvider())
            using (var aes = Aes.Create())
            using (var encryptor = aes.CreateEncryptor())
            {
                rsa.FromXmlString(publicKey);
                // Newtonsoft writes the pair as {"Key":"...","Value":"..."}, which DecryptCommand
                // reads back into a KeyValuePair.
                byte[] plain = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new KeyValuePair<string, string>(key, value)));
                // Aes.Create makes a random 256-bit key and 128-bit IV on every call, so the
                // sealed blob is 32 + 16 = 48 bytes. That fits easily in one OAEP block of a
                // 2048-bit RSA key; passing true selects OAEP padding.
                return new ValueSet
                {
                    { SealedKeyName, Convert.ToBase64String(rsa.Encrypt(aes.Key.Concat(aes.IV).ToArray(), true)) },
                    { DataName, Convert.ToBase64String(encryptor.TransformFinalBlock(plain, 0, plain.Length)) }
                };
            }
        }

        public static KeyValuePair<string, string> DecryptCommand(ValueSet message, string privateKey)
        {
            using (var rsa = new RSACryptoServiceProvider())
            using (var aes = Aes.Create())
            {
                rsa.FromXmlString(privateKey);
                // A blob sealed for another public key fails here with CryptographicException. A
                // missing entry, or a value that is not a string, throws before any AES work.
                byte[] sealedKey = rsa.Decrypt(Convert.FromBase64String((string)message[SealedKeyName]), true);
                aes.Key = sealedKey.Take(AesKeyLength).ToArray();
                aes.IV = sealedKey.Skip(AesKeyLength).ToArray();
                byte[] data = Convert.FromBase64String((string)message[DataName]);
                using (var decryptor = aes.CreateDecryptor())
                {
                    // Both sides rely on the default CBC mode and PKCS7 padding from Aes.Create.
                    // The decrypted UTF-8 text is the JSON pair written by EncryptCommand.
                    return JsonConvert.DeserializeObject<KeyValuePair<string, string>>(Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, 0, data.Length)));
                }
            }
        }
    }
}
