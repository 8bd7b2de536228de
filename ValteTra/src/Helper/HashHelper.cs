/*
 * Computes MD5, SHA-1 and SHA-256 digests of files, byte arrays, strings and whole directory trees
 * as lowercase hex. It also compares files or directories with an expected SHA-1, or two files
 * with each other, ignoring case. Files are opened read-only with FileShare.Read, so other readers
 * can keep the file open while it is hashed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ValteTra.Helper
{
    public class HashHelper
    {
        public static string ComputeMD5(string filePath)
        {
            using (var file = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                using (var md5 = MD5.Create()) {
                    return md5.ComputeHash(file).ByteArrayToHexString().ToLower();
                }
            }
        }

        public static string ComputeMD5(byte[] bytes)
        {
            byte[] hash;

            using (var md5 = MD5.Create()) {
                hash = md5.ComputeHash(bytes);
            }

            return hash.ByteArrayToHexString().ToLower();
        }

        public static string ComputeSHA1(string filePath)
        {
            using (var file = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                using (var sha1 = SHA1.Create()) {
                    return sha1.ComputeHash(file).ByteArrayToHexString().ToLower();
                }
            }
        }

        public static string ComputeDirectorySHA1(string dir)
        {
            IEnumerable<string> list = DirectoryHelper.ListFiles(dir, "*.*", SearchOption.AllDirectories);

            using (var sha1 = SHA1.Create()) {
                foreach (var file in list) {
                    var bytes = File.ReadAllBytes(file);

                    // Each file's bytes feed one running SHA-1 in the order ListFiles returns
                    // them, with no names or separators added. The digest therefore depends only
                    // on that order and on the content, and file names are not hashed.
                    sha1.TransformBlock(bytes, 0, bytes.Length, bytes, 0);
                }

                // The empty final block closes the running hash; sha1.Hash is valid only after
                // this call.
                sha1.TransformFinalBlock(new byte[] { }, 0, 0);
                return sha1.Hash.ByteArrayToHexString().ToLower();
            }
        }

        public static string ComputeSHA1(byte[] bytes)
        {
            byte[] hash;

            using (var sha1 = SHA1.Create()) {
                hash = sha1.ComputeHash(bytes);
            }

            return hash.ByteArrayToHexString().ToLower();
        }

        public static string ComputeSHA1(string content, Encoding encoding)
        {
            byte[] hashBytes;
            using (var sha1 = SHA1.Create()) {
                hashBytes = sha1.ComputeHash(encoding.GetBytes(content));
            }

            // This gives the same lowercase hex as the other methods, built with BitConverter
            // instead: bytes 0xAB, 0x01 become "AB-01" and then "ab01".
            return BitConverter.ToString(hashBytes).Replace("-", string.Empty).ToLower();
        }

        public static string ComputeSHA256(string filePath)
        {
            using (var file = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                using (var sha256 = SHA256.Create()) {
                    return sha256.ComputeHash(file).ByteArrayToHexString().ToLower();
                }
            }
        }

        public static bool IsFileExistBySHA1(string filePath, string expectedSha1)
        {
            // A missing file gives false instead of letting the hashing step throw.
            if (File.Exists(filePath) == false) {
                return false;
            }

            String sha1 = ComputeSHA1(filePath);

            return string.Compare(sha1, expectedSha1, true) == 0;
        }

        public static bool IsDirectoryExistBySHA1(string dirPath, string expectedSha1)
        {
            // A missing directory gives false before any file is read.
            if (System.IO.Directory.Exists(dirPath) == false) {
                return false;
            }

            String sha1 = ComputeDirectorySHA1(dirPath);

            return string.Compare(sha1, expectedSha1, true) == 0;
        }

        public static bool SameFileBySHA1(string file1Path, string file2Path)
        {
            // Both files must exist, so two missing paths give false rather than a match.
            if (File.Exists(file1Path) == false) {
                return false;
            }

            if (File.Exists(file2Path) == false) {
                return false;
            }

            String file1Sha1 = ComputeSHA1(file1Path);
            String file2Sha1 = ComputeSHA1(file2Path);

            return string.Compare(file1Sha1, file2Sha1, true) == 0;
        }
    }
}
