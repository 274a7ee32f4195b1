/*
 * Packs a directory tree into encrypted, compressed, numbered packet files for upload through a
 * transport plugin, unpacks downloaded packets back into files, and finalizes imports afterwards.
 * Packing sends all file bytes through Deflate, then AES, then SplitStream, and writes a ready
 * file with three lines per file: encrypted relative name, encrypted length and Base64 MD5.
 * Unpacking reads the same stack in reverse through JoinStream and uses those records to cut the
 * one decompressed stream back into files. Both sides derive keys from the passkey identically, so
 * the passkeys must match.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.IO.Compression;
using Microsoft.Win32.SafeHandles;
using CyviRel.DataTransport;
using StreamSplitter;
using CommonRoutines;
using CyviRel.Win32Api.IO;

namespace CyviRel.IntermediateReplication
{
    public class ReplicationClass
    {
        /// <summary>
        /// SplitStream and JoinStream name the parts as this prefix plus index plus .ebin.
        /// </summary>
        const string TemplateString = "MFREPacket";
        const string ReadyFile = "Ready.ebin";
        const string TransportSignal = "TransportSignal";
        const string FileMask = "*.ebin";
        /// <summary>
        /// Set by each public method before use and read by Cancel.
        /// </summary>
        IDirectoryTransport transportPlugin;

        /// <summary>
        /// Packs every file under dirSelected, deletes the originals and subdirectories, then asks
        /// the plugin to upload the directory; exceptions propagate unchanged.
        /// </summary>
        public void ProcessDirectory(string dirSelected, string passkey, string connectionString)
        {
            string directory = FileApiWrapper.PrependLongPathIdentifier(dirSelected);
            try
            {
                byte[] buffer = new byte[65536];
                // Key and IV for the packet stream come from the passkey with a fixed salt.
                // ProcessPackages repeats the same derivation in the same GetBytes order, which is
                // what lets it decrypt.
                PasswordDeriveBytes pdb = new PasswordDeriveBytes(passkey, new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 });
                Aes aes = Aes.Create();
                aes.Key = pdb.GetBytes(32);
                aes.IV = pdb.GetBytes(16);
                aes.Padding = PaddingMode.PKCS7;

                List<string> fileNames = new List<string>();
                List<long> fileSizes = new List<long>();
                List<string> subDirs = new List<string>();
                // The empty entry is the root, and every entry is a path relative to directory.
                // The loop below walks subDirs by index while appending to it, so each newly found
                // subdirectory is also visited, breadth first, with parents before children: a
                // root holding a\ and a\b lists "", a, a\b.
                subDirs.Add(string.Empty);
                //Map directories
                for (int i = 0; i < subDirs.Count; i++)
                {
                    string dir = subDirs[i];
                    string fullDirectory = FileRoutines.CombinePath(directory, dir);
                    foreach (string str in FileRoutines.GetDirectories(fullDirectory))
                        subDirs.Add(FileRoutines.CombinePath(subDirs[i], str));

                }
                
                //Map files
                foreach (string dir in subDirs)
                {
                    // Files are mapped before any packet or ready file is created here, so those
                    // outputs are not packed or deleted as content.
                    foreach (string file in FileRoutines.GetFiles(FileRoutines.CombinePath(directory, dir), "*.*"))
                    {
                        fileNames.Add(FileRoutines.CombinePath(dir, file));
                        fileSizes.Add(file.Length);
                    }
                }

                //Archive 

                TransportInitializer initializer = new TransportInitializer();
                transportPlugin = initializer.Initialize(directory, connectionString);
                // Writes pass through Deflate, then AES, then SplitStream, which cuts the
                // ciphertext into parts of OptimalFileSplitSizeInMB megabytes. SplitStream throws
                // if parts from an earlier run remain.
                using (SplitStream ss = new SplitStream((int)transportPlugin.OptimalFileSplitSizeInMB * 1024 * 1024, TemplateString, directory))
                {
                    using (CryptoStream cs = new CryptoStream(ss, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        using (DeflateStream str = new DeflateStream(cs, CompressionLevel.Fastest))
                        {
                            // The ready file is created or truncated and held with no sharing
                            // while it is written.
                            IntPtr readyFileHandle = FileRoutines.GetFileHandle(FileRoutines.CombinePath(directory, ReadyFile), true);
                            Microsoft.Win32.SafeHandles.SafeFileHandle readyFile = new Microsoft.Win32.SafeHandles.SafeFileHandle(readyFileHandle, true);
                            if (readyFile.IsInvalid)
                                throw new Exception("Unable to open file " + readyFileHandle.ToString());
                            StreamWriter readyStream = new StreamWriter(new FileStream(readyFile, FileAccess.Write));

                            // A second derivation with its own fixed salt gives the key and IV for
                            // the name and length records, separate from the packet stream.
                            PasswordDeriveBytes pdb2 = new PasswordDeriveBytes(passkey, new byte[] { 0x01, 0x01, 0x01, 0x01, 0x01, 0x01, 0x01, 0x01, 0x01, 0x01, 0x01, 0x01, 0x01 });

                            byte[] key = pdb2.GetBytes(32);
                            byte[] iv = pdb2.GetBytes(16);

                            // Files go back to back into one compressed stream with no separators,
                            // so the recorded lengths alone let ProcessPackages split them. Record
                            // order must match data order.
                            foreach (string name in fileNames)
                            {
                                SafeFileHandle sfh = new SafeFileHandle(FileRoutines.GetFileHandle(FileRoutines.CombinePath(directory, name), false), true);
                                if (sfh.IsInvalid)
                                    throw new Exception("Unable to open file " + FileRoutines.CombinePath(directory, name));
                                FileStream fileStream = new FileStream(sfh, FileAccess.Read);
                                MD5 md5 = MD5.Create();

                                
                                // Reads 64 KiB chunks into both MD5 and the compressor and stops
                                // after the first chunk shorter than the buffer. A 70000-byte file
                                // reads as 65536 then 4464 bytes; a file of exactly 131072 bytes
                                // ends with a zero-byte read.
                                int toRead2 = 65536;
                                while (toRead2 == 65536)
                                {
                                    toRead2 = fileStream.Read(buffer, 0, 65536);
                                    md5.TransformBlock(buffer, 0, toRead2, buffer, 0);
                                    str.Write(buffer, 0, toRead2);
                                }
                                md5.TransformFinalBlock(new byte[0], 0, 0);
                                // Name and length are encrypted and Base64 encoded; the MD5 digest
                                // is only Base64 encoded.
                                readyStream.WriteLine(Convert.ToBase64String(Encrypt(name, key, iv)));
                                readyStream.WriteLine(Convert.ToBase64String(Encrypt(fileStream.Length.ToString(), key, iv)));
                                readyStream.WriteLine(Convert.ToBase64String(md5.Hash));
                                fileStream.Close();

                            }
                            // Originals are deleted only after every file is packed and the ready
                            // file is closed, so an exception while packing leaves the sources in
                            // place.
                            readyStream.Close();
                            foreach (string name in fileNames)
                            {
                                FileRoutines.DeleteFile(FileRoutines.CombinePath(directory, name));
                            }
                        }

                    }
                    ss.Close();
                }

                // Deletes from the end of the breadth-first list so children go before parents and
                // each is empty for RemoveDirectoryW; index 0, the root, is kept.
                for (int i = subDirs.Count; i > 1; i--)
                {
                    FileRoutines.DeleteDirectory(FileRoutines.CombinePath(directory, subDirs[i - 1]));
                    subDirs.RemoveAt(i - 1);
                }
                TransportOptions toptions = new TransportOptions();
                toptions.ReadyFileName = ReadyFile;
                toptions.TransportFileMask = FileMask;
                transportPlugin.UploadDirectory(toptions);
            }
            catch
            {
                throw;
            }


        }


        /// <summary>
        /// Downloads packet directories through the plugin, unpacks each in place while checking
        /// every file's MD5, then replaces the packets with signal files.
        /// </summary>
        public void ProcessPackages(string dirSelected, string passkey, string connectionString, string vaultGuid, string vaultName)
        {
            string directory = FileApiWrapper.PrependLongPathIdentifier(dirSelected);
            // Holds the directory being unpacked so the catch block cleans up that one.
            string dir = "";
            try
            {
                byte[] buffer = new byte[65536];
                PasswordDeriveBytes pdb = new PasswordDeriveBytes(passkey, new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 });
                Aes aes = Aes.Create();
                aes.Key = pdb.GetBytes(32);
                aes.IV = pdb.GetBytes(16);
                aes.Padding = PaddingMode.PKCS7;

                //Download process

                TransportInitializer initializer = new TransportInitializer();
                transportPlugin = initializer.Initialize(directory, connectionString);

                TransportOptions toptions = new TransportOptions();
                toptions.ReadyFileName = ReadyFile;
                toptions.IgnoreFileName = "Imported_" + vaultGuid;
                toptions.CheckIgnoreFileExistence = true;
                toptions.TransportFileMask = FileMask;
                toptions.VaultName = vaultName;
                
                //Unarchive
                foreach (string testDir in transportPlugin.DownloadDirectories(toptions))
                {

                    // Each name returned by the plugin is relative to directory.
                    dir = FileRoutines.CombinePath(directory, testDir);
                    // Reverses the packing stack: parts joined in index order, decrypted with the
                    // same passkey-derived key and IV, then inflated.
                    using (JoinStream read = new JoinStream(TemplateString, dir))
                    using (CryptoStream cs = new CryptoStream(read, aes.CreateDecryptor(), CryptoStreamMode.Read))
                    using (DeflateStream str = new DeflateStream(cs, CompressionMode.Decompress))
                    {
                        PasswordDeriveBytes pdb2 = new PasswordDeriveBytes(passkey, new byte[] { 0x01, 0x01, 0x01, 0x01, 0x01, 0x01, 0x01, 0x01, 0x01, 0x01, 0x01, 0x01, 0x01 });

                        byte[] key = pdb2.GetBytes(32);
                        byte[] iv = pdb2.GetBytes(16);

                        SafeFileHandle sfh = new SafeFileHandle(FileRoutines.GetFileHandle(FileRoutines.CombinePath(dir, ReadyFile), false), true);
                        if (sfh.IsInvalid)
                            throw new Exception("Unable to open file " + FileRoutines.CombinePath(dir, ReadyFile));
                        StreamReader readyStream = new StreamReader(new FileStream(sfh, FileAccess.Read));
                        while (!readyStream.EndOfStream)
                        {
                            string name = Decrypt(Convert.FromBase64String(readyStream.ReadLine()), key, iv);
                            // Rejects a record name that contains a colon or has .. as a segment
                            // between slashes of either kind.
                            if (name.Contains(":") || Array.IndexOf(name.Split('\\', '/'), "..") >= 0)
                                throw new Exception("Invalid file name " + name);
                            string lengthStr = Decrypt(Convert.FromBase64String(readyStream.ReadLine()), key, iv);
                            // The hash line is not encrypted and is compared as Base64 text.
                            string md5Str = readyStream.ReadLine();
                            long length = Convert.ToInt64(lengthStr);
                            // Parent directories are created first because the name may include
                            // subdirectories.
                            FileRoutines.CreateDirectory(FileRoutines.GetDirectoryName(FileRoutines.CombinePath(dir, name)));
                            SafeFileHandle sfh2 = new SafeFileHandle(FileRoutines.GetFileHandle(FileRoutines.CombinePath(dir, name), true), true);
                            if (sfh2.IsInvalid)
                                throw new Exception("Unable to open file " + FileRoutines.CombinePath(dir, name));
                            FileStream fileStream = new FileStream(sfh2, FileAccess.Write);
                            MD5 md5 = MD5.Create();
                            long bytesWritten = 0;
                            // Copies exactly length bytes from the shared stream and never
                            // requests more than remain, leaving the next file's data unread. For
                            // length 70000 the first read asks 65536 and the next the remaining
                            // 4464. A zero read means the stream ended early; it leaves the loop
                            // and the short result goes to the MD5 comparison.
                            while (bytesWritten < length)
                            {
                                if (length - bytesWritten < 65536)
                                {
                                    int read2 = str.Read(buffer, 0, (int)(length - bytesWritten));
                                    if (read2 == 0)
                                        break;
                                    md5.TransformBlock(buffer, 0, read2, buffer, 0);
                                    fileStream.Write(buffer, 0, read2);
                                    bytesWritten += read2;

                                }
                                else
                                {
                                    int read2 = str.Read(buffer, 0, 65536);
                                    if (read2 == 0)
                                        break;
                                    md5.TransformBlock(buffer, 0, read2, buffer, 0);
                                    fileStream.Write(buffer, 0, read2);
                                    bytesWritten += read2;
                                }
                            }

                            fileStream.Close();
                            md5.TransformFinalBlock(new byte[0], 0, 0);
                            if (Convert.ToBase64String(md5.Hash) != md5Str)
                                throw new Exception("File MD5 mismatch");
                        }
                        readyStream.Close();
                        str.Read(buffer, 0, 65536);

                    }
                    // After a directory unpacks, its parts, ready file and Imported_ markers are
                    // deleted. Empty Ready and TransportSignal files are then created by opening
                    // for write and closing at once, and ProcessPackagesFinalize looks for the
                    // latter.
                    foreach (string file in FileRoutines.GetFiles(dir, TemplateString + "*.ebin"))
                        FileRoutines.DeleteFile(FileRoutines.CombinePath(dir, file));
                    FileRoutines.DeleteFile(FileRoutines.CombinePath(dir, ReadyFile));
                    foreach (string file in FileRoutines.GetFiles(dir, "Imported_*"))
                        FileRoutines.DeleteFile(FileRoutines.CombinePath(dir, file));
                    FileRoutines.CloseFileHandle(FileRoutines.GetFileHandle(FileRoutines.CombinePath(dir, "Ready"), true));
                    FileRoutines.CloseFileHandle(FileRoutines.GetFileHandle(FileRoutines.CombinePath(dir, TransportSignal), true));
                }
            }
            catch
            {
                // Best-effort removal of everything matching *.ebin in the directory that failed,
                // swallowing each error so the original exception is rethrown.
                try
                {
                    foreach (string file in FileRoutines.GetFiles(dir, FileMask))
                        try
                        {
                            FileRoutines.DeleteFile(FileRoutines.CombinePath(dir, file));
                        }
                        catch
                        {
                        }
                }
                catch
                {
                }
                throw;
            }

        }

        /// <summary>
        /// Acts only when a TransportSignal file exists in directory. Each Imported_ marker found
        /// goes to FinalizeDownload with the vault name; when there is none,
        /// RemoveSuccessfulDownload is called. The signal file is deleted last, so an earlier
        /// failure leaves it in place.
        /// </summary>
        public void ProcessPackagesFinalize(string dirSelected, string connectionString)
        {
            string directory = FileApiWrapper.PrependLongPathIdentifier(dirSelected);

            try
            {
                string root = FileApiWrapper.GetParentDirectoryName(directory);
                // vault is whatever remains of directory after every occurrence of root's text is
                // removed.
                string vault = directory.Replace(root, string.Empty);
                List<string> importFinals = FileRoutines.GetFiles(directory, TransportSignal);//Because the docs might stay after a crash - dont delete the ready signal
                if (importFinals.Count > 0)
                {
                    importFinals.Clear();
                    importFinals = FileRoutines.GetFiles(directory, "Imported_*");
                    if (importFinals.Count > 0)
                    {
                        foreach (string final in importFinals)
                        {
                            // A fresh plugin is initialized for every marker.
                            TransportInitializer initializer = new TransportInitializer();
                            transportPlugin = initializer.Initialize(directory, connectionString);
                            transportPlugin.FinalizeDownload(final, vault);
                        }
                    }
                    else
                    {
                        TransportInitializer initializer = new TransportInitializer();
                        transportPlugin = initializer.Initialize(directory, connectionString);
                        transportPlugin.RemoveSuccessfulDownload(vault,ReadyFile);

                    }
                    FileRoutines.DeleteFile(FileRoutines.CombinePath(directory, TransportSignal));
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Any exception is swallowed, including the null access when no call has created a plugin
        /// yet.
        /// </summary>
        public void Cancel()
        {
            try
            {
                transportPlugin.Cancel();
            }
            catch
            {
                //Exit gracefully
            }
        }
        /// <summary>
        /// Decrypts with Rijndael's default mode and padding, then reads the plaintext as two-byte
        /// UTF-16 units, the inverse of Encrypt.
        /// </summary>
        private string Decrypt(byte[] cipherData, byte[] key, byte[] iV)
        {
            MemoryStream decrypt = new MemoryStream();
            Rijndael rijn = Rijndael.Create();
            rijn.Key = key;
            rijn.IV = iV;
            CryptoStream cStreamDecrypt = new CryptoStream(decrypt, rijn.CreateDecryptor(), CryptoStreamMode.Write);
            cStreamDecrypt.Write(cipherData, 0, cipherData.Length);
            cStreamDecrypt.Close();
            byte[] arrayDecrypt = decrypt.ToArray();
            char[] chars = new char[arrayDecrypt.Length / 2];
            Buffer.BlockCopy(arrayDecrypt, 0, chars, 0, arrayDecrypt.Length);
            return new string(chars);
        }

        /// <summary>
        /// Copies the string's chars as raw two-byte units and encrypts them; with block padding a
        /// 3-char name gives 6 plaintext bytes and 16 cipher bytes.
        /// </summary>
        private byte[] Encrypt(string str, byte[] key, byte[] iV)
        {
            MemoryStream encrypt = new MemoryStream();
            Rijndael rijn = Rijndael.Create();
            rijn.Key = key;
            rijn.IV = iV;
            CryptoStream cStreamEncrypt = new CryptoStream(encrypt, rijn.CreateEncryptor(), CryptoStreamMode.Write);
            byte[] toEncrypt = new byte[str.Length * 2];
            Buffer.BlockCopy(str.ToCharArray(), 0, toEncrypt, 0, toEncrypt.Length);
            cStreamEncrypt.Write(toEncrypt, 0, toEncrypt.Length);
            cStreamEncrypt.Close();
            return encrypt.ToArray();

        }
    }


}
