/*
 * Gathers the web service's shared helpers. There is a per-session value store with a
 * reader/writer lock, and parsers that turn request strings into numbers, booleans and CyviRelAPI
 * object and file identifiers. Other helpers read error codes from server messages, encrypt with a
 * key kept in the registry, hold the application's RSA key pair and wrap registry access. Security
 * derives its AES key from a registry secret on every call, creating the secret once where it is
 * missing. RSAKeyManager keeps one key pair per web application in the application state. The
 * parsers throw ArgumentException naming the bad parameter.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using Microsoft.Win32;

namespace PRIVITOR.Utils
{
    /// <summary>
    /// The web service's own session: values by name, a reader/writer lock for the REST calls, and a read-only flag.
    /// </summary>
    public class PRIVITORSession
    {
        /// <summary>Taken while sessions are created or looked up.</summary>
        public static readonly object GlobalSessionLock = new object();

        /// <summary>
        /// A concurrent dictionary, so values can be read and set from several requests at once
        /// without taking Lock.
        /// </summary>
        private readonly ConcurrentDictionary<string, object> values = new ConcurrentDictionary<string, object>();

        /// <summary>
        /// Recursion is allowed, so a thread already holding the lock can take it again, e.g. a
        /// read lock inside its own write lock.
        /// </summary>
        public ReaderWriterLockSlim Lock { get; } = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

        public bool IsReadOnly { get; set; }

        public object this[string key]
        {
            // A missing key reads as null rather than throwing; setting a key overwrites any
            // earlier value.
            get { object value; return values.TryGetValue(key, out value) ? value : null; }
            set { values[key] = value; }
        }

        /// <summary>
        /// When two threads race, create may run more than once, but only one result is stored and
        /// both callers get that one.
        /// </summary>
        public object GetOrAdd(string key, Func<string, object> create) { return values.GetOrAdd(key, create); }

        public IEnumerable<string> Keys { get { return values.Keys; } }

        /// <summary>
        /// Removing a missing key does nothing.
        /// </summary>
        public void Remove(string key) { object value; values.TryRemove(key, out value); }

        public void Clear() { values.Clear(); }
    }

    /// <summary>Parses request values into numbers, booleans and vault identifiers.</summary>
    public static class Parser
    {
        public static int ParseInteger(string value, string name)
        {
            int result;
            // Invariant culture with NumberStyles.Integer accepts surrounding blanks and a leading
            // sign, but no thousands separators or decimals. A null value also ends in the
            // exception, with an empty value in its message.
            if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out result))
                throw new ArgumentException(string.Format("The parameter '{0}' must be an integer, not '{1}'.", name, value));
            return result;
        }

        public static bool ParseBoolean(string value, string name)
        {
            bool result;
            // "0" and "1" are checked first because bool.TryParse only knows true and false (in
            // any case); "yes" throws.
            if (value == "0" || value == "1")
                return value == "1";
            if (!bool.TryParse(value, out result))
                throw new ArgumentException(string.Format("The parameter '{0}' must be a boolean, not '{1}'.", name, value));
            return result;
        }

        /// <summary>A version: a number, or "latest" (and nothing) for the latest.</summary>
        public static int ParseVersion(string version)
        {
            // Null, empty and "latest" in any case all give -1, the same result as the number -1
            // written out.
            return string.IsNullOrEmpty(version) || version.Equals("latest", StringComparison.OrdinalIgnoreCase) ? -1 : ParseInteger(version, "version");
        }

        public static CyviRelAPI.ObjID GetObjID(string typeID, string objectID)
        {
            var objID = new CyviRelAPI.ObjID();
            objID.SetIDs(ParseInteger(typeID, "type"), ParseInteger(objectID, "object ID"));
            return objID;
        }

        public static CyviRelAPI.ObjVer GetObjVer(string typeID, string objectID, string version)
        {
            return GetObjVer(typeID, objectID, version, false);
        }

        /// <summary>An object version: "latest" or nothing is the latest; with allowLatest false, the number -1 is refused.</summary>
        public static CyviRelAPI.ObjVer GetObjVer(string typeID, string objectID, string version, bool allowLatest)
        {
            // The version is parsed first, so when several parameters are bad, the version's error
            // is the one reported.
            int number = ParseVersion(version);
            // ParseVersion cannot tell "latest" from "-1", so the string is tested again. With
            // allowLatest false, only a literal -1 throws; empty or "latest" still pass as -1.
            if (number == -1 && !allowLatest && !string.IsNullOrEmpty(version) && !version.Equals("latest", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("A specific version is needed.");
            var objVer = new CyviRelAPI.ObjVer();
            objVer.SetIDs(ParseInteger(typeID, "type"), ParseInteger(objectID, "object ID"), number);
            return objVer;
        }

        public static CyviRelAPI.FileVer GetFileVer(string fileID, string fileVersion)
        {
            // There is no latest check here: an empty or "latest" file version becomes -1.
            return new CyviRelAPI.FileVer { ID = ParseInteger(fileID, "file ID"), Version = ParseVersion(fileVersion) };
        }

        /// <summary>A file of an object by its ID (or by its name when the parameter is not a number).</summary>
        public static CyviRelAPI.ObjectFile GetFileByIDOrGUID(CyviRelAPI.ObjectFiles files, string fileParam, CyviRelAPI.ObjectVersion objectVersion = null)
        {
            int id;
            // An integer parameter is matched only against IDs. Anything else is matched against
            // Title, a dot and Extension, ignoring case, so "Report.PDF" finds Title Report with
            // extension pdf; the first match wins.
            CyviRelAPI.ObjectFile file = int.TryParse(fileParam, out id)
                ? files.FirstOrDefault(f => f.ID == id)
                : files.FirstOrDefault(f => string.Equals(f.Title + "." + f.Extension, fileParam, StringComparison.OrdinalIgnoreCase));
            if (file == null)
                throw new NotFoundException(string.Format("The file '{0}' was not found.", fileParam));
            return file;
        }
    }

    /// <summary>Reads the vault server's error codes from its messages ("... (0x8004000B)" or "(11)").</summary>
    public static class ErrorHelper
    {
        public static uint ExtractCyviRelErrorCode(string message)
        {
            // Group 1 takes four hex digits in parentheses, with or without the 0x8004 prefix, so
            // "(0x8004000B)" gives 000B. Group 2 takes a decimal number in parentheses at the end
            // of the message, so "(11)" gives 11. A null message is searched as empty.
            Match match = Regex.Match(message ?? "", @"\((?:0x8004)?([0-9A-Fa-f]{4})\)|\((\d+)\)\s*$");
            // A message without a code gives 0.
            if (!match.Success)
                return 0;
            // Group 1 is read as hex, so "(0x8004000B)" gives 11, and so does a plain four-digit
            // "(1234)", giving 4660. A decimal too large for uint makes uint.Parse throw
            // OverflowException.
            return match.Groups[1].Success ? Convert.ToUInt32(match.Groups[1].Value, 16) : uint.Parse(match.Groups[2].Value);
        }

        /// <summary>The first line of an error message.</summary>
        public static string GetShortMessage(Exception e)
        {
            // Splits only on \n, and Trim drops the \r of a Windows line break; a null Message
            // gives an empty string.
            return (e.Message ?? "").Split('\n')[0].Trim();
        }
    }

    /// <summary>
    /// Encrypts stored credentials (cookies, the auto-login password) with the site's key: the registry value
    /// EncryptionKey, made at random on first use where none is set.
    /// </summary>
    public static class Security
    {
        private static byte[] Key
        {
            get
            {
                // The usual path reads through MivaLia.Options; the lock and the direct registry
                // read run only while that read gives an empty secret.
                string secret = Convert.ToString(MivaLia.Options.Read(MivaLia.Options.RegistryPath, "EncryptionKey", ""));
                if (secret.Length == 0)
                    lock (typeof(Security))
                        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(MivaLia.Options.RegistryPath))
                        {
                            // Read again under the lock, so two threads of this process that both
                            // saw no secret store only one; the second finds the first's value.
                            secret = Convert.ToString(key.GetValue("EncryptionKey", ""));
                            if (secret.Length == 0)
                            {
                                byte[] random = new byte[32];
                                using (var rng = RandomNumberGenerator.Create())
                                    rng.GetBytes(random);
                                // 32 random bytes, stored as base64 so the registry value is a
                                // string.
                                key.SetValue("EncryptionKey", secret = Convert.ToBase64String(random));
                            }
                        }
                // SHA-256 turns a secret of any length into 32 bytes, the size of an AES-256 key;
                // this runs, with its registry read, on every Encrypt and Decrypt.
                using (var sha = SHA256.Create())
                    return sha.ComputeHash(Encoding.UTF8.GetBytes(secret));
            }
        }

        public static string Encrypt(string text)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = Key;
                // A fresh IV for each call, so the same text encrypts differently each time.
                aes.GenerateIV();
                byte[] plain = Encoding.UTF8.GetBytes(text);
                byte[] cipher = aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length);
                // The output is the base64 of the IV followed by the ciphertext; Decrypt depends
                // on this layout.
                return Convert.ToBase64String(aes.IV.Concat(cipher).ToArray());
            }
        }

        public static string Decrypt(string text)
        {
            byte[] data = Convert.FromBase64String(text);
            using (var aes = Aes.Create())
            {
                aes.Key = Key;
                // The first 16 bytes, one AES block, are the IV and the rest is ciphertext; input
                // shorter than 16 bytes gives a negative count, and TransformFinalBlock throws.
                aes.IV = data.Take(16).ToArray();
                return Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(data, 16, data.Length - 16));
            }
        }

        public static System.Security.SecureString SecureString() { return new System.Security.SecureString(); }
    }

    /// <summary>The application's RSA key pair: clients encrypt keys and passwords with its public key.</summary>
    public class RSAKeyManager
    {
        /// <summary>
        /// A 2048-bit pair made in memory when the manager is constructed.
        /// </summary>
        private RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048);

        public static RSAKeyManager AccessKeyManager(HttpApplicationState application)
        {
            // The lock makes the look-up and the store one step, so concurrent first requests
            // share a single manager and one public key.
            lock (typeof(RSAKeyManager))
            {
                var manager = application["RSAKeyManager"] as RSAKeyManager;
                if (manager == null)
                    application["RSAKeyManager"] = manager = new RSAKeyManager();
                return manager;
            }
        }

        public string GetPublicKeyAsXML() { return rsa.ToXmlString(false); }

        public CyviRel.Web.Service.Structs.PublicKey GetPublicKey()
        {
            RSAParameters parameters = rsa.ExportParameters(false);
            // Modulus and exponent as base64 of their big-endian bytes, only the public half.
            return new CyviRel.Web.Service.Structs.PublicKey { Modulus = Convert.ToBase64String(parameters.Modulus), Exponent = Convert.ToBase64String(parameters.Exponent) };
        }

        /// <summary>
        /// oaep chooses OAEP padding over PKCS#1 v1.5 and has to match how the client encrypted;
        /// the text is decoded from base64 first.
        /// </summary>
        public byte[] Decrypt(string base64, bool oaep) { return rsa.Decrypt(Convert.FromBase64String(base64), oaep); }

        /// <summary>Forgets the key pair; a new one is made on next use.</summary>
        public void Uninit() { rsa = new RSACryptoServiceProvider(2048); }
    }

    /// <summary>Registry access in the style of the native helper, over Microsoft.Win32.Registry.</summary>
    public static class RegistryHelper
    {
        public static readonly RegistryKey HKEY_LOCAL_MACHINE = Registry.LocalMachine;

        [Flags]
        public enum enumRegistryAccessFlags
        {
            eregaccessSystemNative = 0,
            KEY_WOW64_64KEY = 0x0100,
            KEY_READ = 0x20019,
            READ = KEY_READ,
        }

        public enum RegSAM
        {
            Read = 0x20019,
            KEY_READ = Read,
            Write = 0x20006,
        }

        public static RegKey OpenKey(RegistryKey hive, enumRegistryAccessFlags access, string path, RegSAM sam)
        {
            // Only RegSAM.Write opens the key writable and any other value opens it read-only; a
            // missing path gives null rather than throwing.
            RegistryKey key = hive.OpenSubKey(path, sam == RegSAM.Write);
            return key == null ? null : new RegKey(key);
        }

        public static RegValue ReadRegValue(RegistryKey hive, enumRegistryAccessFlags access, string path, string name)
        {
            using (RegistryKey key = hive.OpenSubKey(path))
            {
                // Null when either the key or the value is missing; the key is closed when the
                // using block ends.
                object value = key == null ? null : key.GetValue(name);
                return value == null ? null : new RegValue(value);
            }
        }
    }

    public class RegKey : IDisposable
    {
        private readonly RegistryKey key;

        /// <summary>
        /// Takes over the RegistryKey; Close and Dispose both close it.
        /// </summary>
        internal RegKey(RegistryKey key) { this.key = key; }

        public string[] GetSubKeyNames() { return key.GetSubKeyNames(); }
        public string[] GetValueNames() { return key.GetValueNames(); }
        public object GetValue(string name) { return key.GetValue(name); }
        public object GetValue(string name, object defaultValue) { return key.GetValue(name, defaultValue); }

        public RegKey OpenSubKey(string name, RegistryHelper.RegSAM sam)
        {
            RegistryKey subKey = key.OpenSubKey(name, sam == RegistryHelper.RegSAM.Write);
            return subKey == null ? null : new RegKey(subKey);
        }

        public void Close() { key.Close(); }
        public void Dispose() { key.Close(); }
    }

    public class RegValue
    {
        private readonly object value;
        internal RegValue(object value) { this.value = value; }
        public object GetValue() { return value; }
    }
}
