using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LorrabexReminder
{
    /// <summary>
    /// Reminder backups (.wrm): a FileContainer as JSON, or, with a password, that JSON encrypted
    /// with AES under a key derived by PBKDF2 from the password and a random salt. An encrypted
    /// file starts with a header: the marker, the salt and the IV.
    /// </summary>
    public static class BackupFile
    {
        private static readonly byte[] Marker = Encoding.ASCII.GetBytes("WRMAES1\n");
        private const int SaltSize = 16;
        private const int IvSize = 16;
        private const int Iterations = 100_000;

        /// <summary>Writes the reminders that are not deleted; an empty password writes plain JSON.</summary>
        public static void Write(string path, IEnumerable<Reminder> reminders, string password)
        {
            var container = new FileContainer
            {
                appVersion = Branding.AppVersion,
                deviceId = UserSettings.Current.DeviceId,
                savedAt = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                reminders = reminders.Where(r => r.DeletedAt == null).ToList()
            };
            var json = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(container, JsonDefaults.Settings));
            if (string.IsNullOrEmpty(password))
            {
                File.WriteAllBytes(path, json);
                return;
            }
            var salt = RandomNumberGenerator.GetBytes(SaltSize);
            using var aes = Aes.Create();
            aes.Key = DeriveKey(password, salt);
            File.WriteAllBytes(path, Marker.Concat(salt).Concat(aes.IV).Concat(aes.EncryptCbc(json, aes.IV)).ToArray());
        }

        public static bool IsEncrypted(string path)
        {
            var head = new byte[Marker.Length];
            using var file = File.OpenRead(path);
            return file.Read(head, 0, head.Length) == head.Length && head.SequenceEqual(Marker);
        }

        /// <summary>
        /// Reads a backup's reminders. Throws CryptographicException when an encrypted file does
        /// not open with the password, InvalidDataException for a file that is not a backup.
        /// </summary>
        public static List<Reminder> Read(string path, string password)
        {
            var data = File.ReadAllBytes(path);
            bool encrypted = data.Length >= Marker.Length + SaltSize + IvSize && data.AsSpan(0, Marker.Length).SequenceEqual(Marker);
            try
            {
                if (encrypted)
                {
                    using var aes = Aes.Create();
                    aes.Key = DeriveKey(password ?? "", data.AsSpan(Marker.Length, SaltSize).ToArray());
                    data = aes.DecryptCbc(data.AsSpan(Marker.Length + SaltSize + IvSize), data.AsSpan(Marker.Length + SaltSize, IvSize));
                }
                var root = JObject.Parse(Encoding.UTF8.GetString(data));
                if (root.GetValue("Reminders", StringComparison.OrdinalIgnoreCase) is JArray)
                    return root.ToObject<FileContainer>(JsonSerializer.Create(JsonDefaults.Settings)).reminders;
            }
            catch (CryptographicException) { }
            catch (JsonException) { }
            // A wrong key fails the padding check or decrypts to bytes that are not JSON.
            if (encrypted) throw new CryptographicException("The password does not open this backup.");
            throw new InvalidDataException("The file is not a reminder backup.");
        }

        private static byte[] DeriveKey(string password, byte[] salt)
            => Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, 32);
    }
}
