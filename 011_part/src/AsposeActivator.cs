/*
 * Loads an encrypted license stored as a manifest resource, decrypts it in memory with Rijndael
 * using a key built in code, and hands the plaintext to the PDF library's License object.
 * ActivateAspose returns false only when the resource is missing; decryption or license errors
 * propagate as exceptions to the caller.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using Aspose.Pdf;

namespace lorvobex
{
    static class AsposeActivator
    {
        /// <summary>
        /// Activate the PDF library with the embedded license.
        /// </summary>
        public static bool ActivateAspose()
        {
            using (Stream objFileStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("lorvobex.license"))
            {
                if (objFileStream != null)
                {
                    using (MemoryStream decryptedStream = DecryptStream(objFileStream))
                    {
                        License license = new License();
                        license.Embedded = false;
                        // DecryptStream leaves the position at the end after writing, so the
                        // stream must be rewound before SetLicense reads it.
                        decryptedStream.Position = 0;
                        license.SetLicense(decryptedStream);
                        decryptedStream.Close();
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Decrypts the stream so that we can use the license.
        /// </summary>
        private static MemoryStream DecryptStream(Stream argInputStream)
        {
            byte[] key = new byte[16];
            int i = 0;
            // Fills only the even-indexed key bytes, stepping the character by six each time; the
            // odd bytes stay zero, and the same array also serves as the IV below.
            for (char c = 'A'; c < 'n'; c = Convert.ToChar(Convert.ToInt32(c) + 6))
            {
                key[i] = Convert.ToByte(c);
                i++;
                // Add a 0
                ++i;
            }
            RijndaelManaged rij = new RijndaelManaged();
            using (CryptoStream decrypt = new CryptoStream(argInputStream, rij.CreateDecryptor(key, key), CryptoStreamMode.Read))
            {
                MemoryStream decryptStream = new MemoryStream();
                int data;
                // Copies byte by byte until the CryptoStream reports end of input; a wrong key or
                // corrupt resource typically throws here when the final block's padding is
                // checked.
                while ((data = decrypt.ReadByte()) != -1)
                    decryptStream.WriteByte((Byte)data);
                decrypt.Close();
                return decryptStream;
            }
        }
    }
}
