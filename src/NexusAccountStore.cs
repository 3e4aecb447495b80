/*
 * Keeps one API key on disk, encrypted with Windows DPAPI for the current user, in a fixed file
 * under the local application data folder. Each entry point first runs Plain, which refuses the
 * path if it or any existing ancestor is a link, and only then reads, writes or deletes. Save
 * checks the key format before touching disk.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace BelvoTix {
    internal static class NexusAccountStore {
        internal static string Location {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DRADATO\\Dune\\nexus.key"); }
        }

        /// <summary>
        /// Walks from the full path up to the root. Parts that do not exist yet are skipped, so a
        /// file that is still to be created passes when its existing folders are plain.
        /// </summary>
        internal static void Plain(string path) {
            string current = Path.GetFullPath(path);
            while (!string.IsNullOrEmpty(current)) {
                if (File.Exists(current) || Directory.Exists(current)) {
                    FileAttributes attributes = File.GetAttributes(current);
                    if ((attributes & FileAttributes.ReparsePoint) != 0)
                        throw new NexusException("The Nexus data location contains a linked file or folder.", false);
                }
                current = Path.GetDirectoryName(current);
            }
        }

        internal static string Read(string path) {
            Plain(path);
            // A missing file means no saved key and yields null. Files over 32768 bytes are
            // rejected before decryption is attempted.
            if (!File.Exists(path)) return null;
            if (new FileInfo(path).Length > 32768)
                throw new NexusException("The saved Nexus connection cannot be read. Reconnect your account.", false);
            byte[] protectedBytes = null;
            try {
                // Data protected under another Windows account fails with CryptographicException
                // and becomes a reconnect message. The decrypted bytes are wiped in finally.
                protectedBytes = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(protectedBytes);
            } catch (CryptographicException) {
                throw new NexusException("Reconnect Nexus on this Windows account.", false);
            } finally {
                if (protectedBytes != null) Array.Clear(protectedBytes, 0, protectedBytes.Length);
            }
        }

        internal static void Save(string path, string key) {
            Validate(key);
            Plain(path);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            byte[] raw = Encoding.UTF8.GetBytes(key);
            // The key is written to a sibling file with a random suffix and then replaces or is
            // moved onto the target, so an existing key is never half overwritten. A leftover
            // temporary file is removed in finally.
            string temporary = path + "." + Guid.NewGuid().ToString("N");
            try {
                File.WriteAllBytes(temporary, ProtectedData.Protect(raw, null, DataProtectionScope.CurrentUser));
                if (File.Exists(path)) File.Replace(temporary, path, null);
                else File.Move(temporary, path);
            } finally {
                Array.Clear(raw, 0, raw.Length);
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }

        internal static void Validate(string key) {
            // Accepts 20 to 4096 characters, each printable ASCII from '!' to '~', so spaces fail.
            if (string.IsNullOrWhiteSpace(key) || key.Length < 20 || key.Length > 4096 || key.Any(c => c < '!' || c > '~'))
                throw new NexusException("Enter a valid Nexus API key. It is kept encrypted on this Windows account.", false);
        }

        internal static void Forget(string path) {
            Plain(path);
            if (File.Exists(path)) File.Delete(path);
        }
    }
}
