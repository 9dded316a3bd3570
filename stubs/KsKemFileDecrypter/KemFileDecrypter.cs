// Replaces the vendor's KEM key-file library, which no package registry serves: it reads a .kem
// file (XML-Encryption, AES-128-CBC with key and IV both the password's UTF-8 bytes zero-padded
// to 16) and lists the meters and keys that the decrypted XML holds.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace Kamstrup.KsModules.KsKemFileDecrypter
{
    public class KemFileDecrypter
    {
        public delegate void LogCallBack(string text);

        /// <summary>
        /// Throws when the file cannot be read, the password is wrong or the content is broken.
        /// </summary>
        public KemFileContent GetKemFileContent(string password, string fileName, LogCallBack log)
        {
            log("Reading " + fileName);
            XmlDocument encrypted = new XmlDocument();
            encrypted.Load(fileName);
            XmlNamespaceManager ns = new XmlNamespaceManager(encrypted.NameTable);
            ns.AddNamespace("xenc", "http://www.w3.org/2001/04/xmlenc#");
            XmlNode cipherValue = encrypted.SelectSingleNode("//xenc:CipherData/xenc:CipherValue", ns);
            if (cipherValue == null)
            {
                throw new InvalidDataException("No CipherValue in " + fileName);
            }

            byte[] key = new byte[16];
            byte[] passwordBytes = Encoding.UTF8.GetBytes(password);
            Array.Copy(passwordBytes, key, Math.Min(passwordBytes.Length, key.Length));
            byte[] cipher = Convert.FromBase64String(cipherValue.InnerText.Trim());
            byte[] plain;
            using (Aes aes = Aes.Create())
            using (ICryptoTransform decryptor = aes.CreateDecryptor(key, key))
            {
                plain = decryptor.TransformFinalBlock(cipher, 0, cipher.Length);
            }
            log("Decrypted " + fileName);

            XmlDocument content = new XmlDocument();
            using (MemoryStream stream = new MemoryStream(plain))
            {
                content.Load(stream);
            }
            KemFileContent result = new KemFileContent();
            foreach (XmlNode meter in content.SelectNodes("//*[local-name()='Meter']"))
            {
                KemMeter kemMeter = new KemMeter();
                kemMeter.SerialNumber = meter.SelectSingleNode("*[local-name()='SerialNo']").InnerText.Trim();
                kemMeter.EncryptionKeys.DataEncryptionKey = meter.SelectSingleNode("*[local-name()='DEK']").InnerText.Trim();
                result.Meters.Add(kemMeter);
            }
            log(String.Format("{0} meters in {1}", result.Meters.Count, fileName));
            return result;
        }
    }

    public class KemFileContent
    {
        public List<KemMeter> Meters = new List<KemMeter>();
    }

    public class KemMeter
    {
        public string SerialNumber;
        public KemEncryptionKeys EncryptionKeys = new KemEncryptionKeys();
    }

    public class KemEncryptionKeys
    {
        public string DataEncryptionKey;
    }
}
