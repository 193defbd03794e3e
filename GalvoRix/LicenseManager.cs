using System;
using System.Collections;
using System.Text;
using System.Security.Cryptography;
using System.IO;
using System.Xml.XPath;
using Microsoft.Win32;
using System.Security.AccessControl;

namespace GalvoRix
{
    public class LicenseManager
    {
        public static LicenseManager Instance
        {
            get {
                if (instance == null)
                {
                    instance = new LicenseManager();
                }
                return instance;
            }
        }

        private ArrayList keys;
        private static LicenseManager instance;

        public class LicenseKey
        {
            public string ClientName { get; set; }
            public string ExpirationDate { get; set; }
            public string Product { get; set; }
            public string Features { get; set; }

            public LicenseKey()
            {
            }

            public LicenseKey(string str)
            {
                // This needs at least four '|'-separated fields, or indexing throws. ToString adds
                // a trailing '|', and anything after it, such as zero bytes left over from
                // Decrypt, ends up in an ignored fifth field.
                string[] tmp = str.Split("|".ToCharArray());
                ClientName = tmp[0];
                ExpirationDate = tmp[1];
                Product = tmp[2];
                Features = tmp[3];
            }

            public override string ToString()
            {
                return ClientName + "|" + ExpirationDate + "|" + Product + "|" + Features + "|";
            }

            public string DisplayName
            {
                get
                {
                    // The first four characters are the year, and characters 0 to 9 are the
                    // yyyy-MM-dd part of the "o" format. A value shorter than ten characters
                    // throws here.
                    return (Product + ((ExpirationDate.Substring(0, 4) == "9999") ? " (no expiration)" : " (expires on " + ExpirationDate.Substring(0, 10) + ")"));
                }
            }

            public string DisplayStatus
            {
                get
                {
                    // The "o" format is fixed-width and starts with the year, so comparing the
                    // strings follows date order. A year of 9999 sorts after any current time, so
                    // such a key always shows VALID.
                    if (ExpirationDate.CompareTo(DateTime.Now.ToString("o")) >= 0)
                        return "VALID";
                    return "EXPIRED";
                }
            }

            public string DisplayType
            {
                get
                {
                    if (ExpirationDate.Substring(0, 4) == "9999")
                        return "Paid License";
                    return "Trial License";
                }
            }

            public string DisplayProduct
            {
                get
                {
                    switch (Product)
                    {
                        case "ActiveColPack":
                            return "Active Column Pack";
                        case "ActiveHierarchyWebPart":
                            return "Active Hierarchy Web Part";
                        default:
                            return Product;
                    }
                }
            }

        }

        private LicenseManager()
        {
            // This must run before LoadKeys, because OpenSubKey returns null when the key is
            // absent and GetValueNames would then throw.
            EnsureRegistry();
            LoadKeys();
        }

        public void LoadKeys()
        {
            keys = new ArrayList();
            RegistryKey dept =
                Registry.LocalMachine.OpenSubKey("SOFTWARE\\GalvoRix.com\\SharePoint Add-Ons\\License");
            String[] names = dept.GetValueNames();
            UTF8Encoding utf8Decoder = new UTF8Encoding();
            foreach (string MyName in names)
            {
                if (MyName.StartsWith("LicenseKey", StringComparison.Ordinal))
                {
                    try
                    {
                        // A value that is not Base64, fails to decrypt or has too few fields is
                        // skipped by the empty catch. It does not stop the load.
                        keys.Add(new LicenseKey(utf8Decoder.GetString(Decrypt(Convert.FromBase64String(dept.GetValue(MyName).ToString()), utf8Decoder.GetBytes(GetKey())))));
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// LoadKeys assigns a new list, so a list returned earlier keeps its old contents.
        /// </summary>
        public ArrayList GetKeys()
        {
            return keys;
        }

        private void EnsureRegistry()
        {
            RegistryKey dept = Registry.LocalMachine.CreateSubKey("SOFTWARE\\GalvoRix.com\\SharePoint Add-Ons\\License");
            try
            {
                RegistryAccessRule ar = new RegistryAccessRule("Everyone", RegistryRights.FullControl, AccessControlType.Allow);
                RegistrySecurity rs = new RegistrySecurity();
                rs.AddAccessRule(ar);
                dept.SetAccessControl(rs);
            }
            catch { }
        }

        public string GetNextLicenseName()
        {
            RegistryKey dept =
                Registry.LocalMachine.OpenSubKey("SOFTWARE\\GalvoRix.com\\SharePoint Add-Ons\\License");
            ArrayList items = new ArrayList(dept.GetValueNames());
            if (items.IndexOf("LicenseKey") == -1)
                return "LicenseKey";
            int increment;
            // This returns the first free suffix. For example, with LicenseKey and LicenseKey1
            // present it returns LicenseKey2.
            for (increment = 1; items.IndexOf("LicenseKey" + increment) >= 0; increment++)
                ;
            return "LicenseKey" + increment;
        }

        public void SaveDefaultLicenseKey(string Product)
        {
            SaveLicenseKey(GetDefaultLicenseKey(Product));
        }

        public void SaveLicenseKey(string LicenseKey)
        {
            // The key must be opened writable for SetValue.
            RegistryKey dept = Registry.LocalMachine.OpenSubKey("SOFTWARE\\GalvoRix.com\\SharePoint Add-Ons\\License", true);
            dept.SetValue(GetNextLicenseName(), LicenseKey);
        }

        private string GetDefaultLicenseKey(string Product)
        {
            // The default key is the machine name, now plus 30 days, the product, and "[ALL]" as
            // features, in the field order LicenseKey parses.
            string DefaultData = "Server: " + System.Environment.MachineName + "|" + DateTime.Now.AddDays(30).ToString("o") + "|" + Product + "|[ALL]|";

            TripleDESCryptoServiceProvider TripleDes = new TripleDESCryptoServiceProvider();
            UTF8Encoding utf8Encoder = new UTF8Encoding();

            DefaultData = Convert.ToBase64String(Encrypt(utf8Encoder.GetBytes(DefaultData), utf8Encoder.GetBytes(GetKey())));
            return DefaultData;
        }

        public LicenseKey GetKey(string str)
        {
            UTF8Encoding utf8Decoder = new UTF8Encoding();
            return new LicenseKey(utf8Decoder.GetString(Decrypt(Convert.FromBase64String(str), utf8Decoder.GetBytes(GetKey()))));
        }

        private byte[] Encrypt(byte[] Data, byte[] Key)
        {
            MemoryStream ms = new MemoryStream();
            TripleDESCryptoServiceProvider TripleDes = new TripleDESCryptoServiceProvider();
            // Hashing the key with MD5 yields the 16 bytes TripleDES takes as a key. Encrypt and
            // Decrypt must hash the same key and use the same IV bytes, or stored keys stop
            // decrypting.
            ICryptoTransform encryptor = TripleDes.CreateEncryptor(new MD5CryptoServiceProvider().ComputeHash(Key), GetIVBytes());
            CryptoStream cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write);
            cs.Write(Data, 0, Data.Length);
            // This writes the final padded block. Without it, ms.ToArray would miss the last block
            // and Decrypt would fail.
            cs.FlushFinalBlock();
            byte[] enData = ms.ToArray();
            cs.Close();
            ms.Close();
            return enData;
        }

        private byte[] Decrypt(byte[] Data, byte[] Key)
        {
            MemoryStream ms = new MemoryStream(Data);
            TripleDESCryptoServiceProvider TripleDes = new TripleDESCryptoServiceProvider();
            ICryptoTransform decryptor = TripleDes.CreateDecryptor(new MD5CryptoServiceProvider().ComputeHash(Key), GetIVBytes());
            CryptoStream cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read);
            // The buffer is sized to the ciphertext, which is longer than the padded-off
            // plaintext. The unused tail stays zero and decodes as NUL characters after the last
            // '|'.
            byte[] deData = new byte[Data.Length];
            cs.Read(deData, 0, deData.Length);
            return deData;
        }

        /// <summary>
        /// Only the first loaded key for the product decides the result. If there is none, a 30-day
        /// key is written and the keys are reloaded once. Any exception gives false.
        /// </summary>
        public bool ValidateKey(string Product)
        {
            try
            {
                bool Found = false;
                foreach (LicenseKey license in keys)
                    if (license.Product == Product)
                    {
                        Found = true;
                        if (license.ExpirationDate.CompareTo(DateTime.Now.ToString("o")) >= 0)
                            return true;
                        return false;
                    }
                if (!Found)
                {
                    SaveDefaultLicenseKey(Product);
                    LoadKeys();
                    foreach (LicenseKey license in keys)
                        if (license.Product == Product)
                        {
                            Found = true;
                            if (license.ExpirationDate.CompareTo(DateTime.Now.ToString("o")) >= 0)
                                return true;
                            return false;
                        }
                }
                return false;
            }
            catch { return false; }
        }

        private string GetKey()
        {
            string myKey = "";
            for (int i = 1; i <= 16; i++)
            {
                myKey += "LICENSE_KEY_PLACEHOLDER";
            }
            return myKey;
        }

        private byte[] GetIVBytes()
        {
            string My_iv = "";

            My_iv += 'K';
            My_iv += 'n';
            My_iv += 'p';
            My_iv += 'q';
            My_iv += '0';
            My_iv += 'c';
            My_iv += 'e';
            My_iv += 'o';
            My_iv += 's';
            My_iv += '0';
            My_iv += 'F';

            return new UTF8Encoding().GetBytes(My_iv);
        }
    }
}
