/*
 * Stores a file in a zip archive with its content Rijndael-encrypted, next to a plain-text
 * metadata entry, and later decrypts one entry back to disk. The password bytes serve as both key
 * and IV. With the default 128-bit block the IV must be 16 bytes, so the password must convert to
 * exactly 16 bytes or creating the transform throws.
 */
using ValteTra.Helper;
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

namespace RemediationCommon.Helper
{
    public class ZipCryptoHelper
    {        
        public static void DecryptAndExtract(string inputZipFile, string destFile,string entryName, string password)
        {
            byte[] pass = ByteHelper.GetBytes(password);
            Directory.CreateDirectory(Path.GetDirectoryName(destFile));

            using (var zipFile = ZipFile.OpenRead(inputZipFile))
            {
                var fileInZip = zipFile.GetEntry(entryName);
                if (fileInZip == null)
                {
                    // A missing entry returns silently with no destination file, although the
                    // destination folder has already been created.
                    return;
                }

                using (Stream decryptionStream = fileInZip.Open())
                {
                    using (FileStream unZippedStream = new FileStream(destFile, FileMode.Create))
                    {
                        RijndaelManaged cryptoProvider = new RijndaelManaged();
                        using (var cryptoStream = new CryptoStream(decryptionStream, cryptoProvider.CreateDecryptor(pass, pass), CryptoStreamMode.Read))
                        {
                            cryptoStream.CopyTo(unZippedStream);
                        }
                    }
                }
            }
        }
        
        public static void EncryptAndCompress(Stream fileData, string metaData,string fileEntryName, string metadataEntryName, string destZipFile, string password)
        {
            byte[] pass = ByteHelper.GetBytes(password);
            Directory.CreateDirectory(Path.GetDirectoryName(destZipFile));

            using (var outStream = new FileStream(destZipFile, FileMode.Create))
            using (var zip = new ZipArchive(outStream, ZipArchiveMode.Create, false))
            {
                var fileZipEntry = zip.CreateEntry(fileEntryName, CompressionLevel.Fastest);
                using (var encryptionStream = fileZipEntry.Open())
                {
                    RijndaelManaged cryptoProvider = new RijndaelManaged();
                    // The crypto stream must be disposed, which writes its final padded block,
                    // before the next entry is created. This is required because an archive in
                    // Create mode allows only one open entry stream at a time.
                    using (var cryptoStream = new CryptoStream(encryptionStream, cryptoProvider.CreateEncryptor(pass, pass), CryptoStreamMode.Write))
                    {
                        // Copies from the stream's current position to its end.
                        fileData.CopyTo(cryptoStream);
                    }
                }

                var metaDataZipEntry = zip.CreateEntry(metadataEntryName, CompressionLevel.Fastest);
                // StreamWriter uses UTF-8 by default, which matches the default of
                // ZipHelper.GetEntryString, so that method can read this entry back.
                using (StreamWriter writer = new StreamWriter(metaDataZipEntry.Open()))
                {
                    writer.Write(metaData);                    
                }
            }
        }
    }
}
