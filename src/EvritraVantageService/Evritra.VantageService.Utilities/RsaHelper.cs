namespace Evritra.VantageService.Utilities.CryptographyUtil
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text;

    public static class RsaHelper
    {
        // Encrypts the text block by block (OAEP), as it may be longer than one block, and gives the blocks in Base64.
        public static string Encrypt(string text, string publicKeyXml, int keySize)
        {
            var data = Encoding.UTF8.GetBytes(text);
            // OAEP with SHA-1 uses 42 bytes of each block: a 3072-bit key gives 384-byte blocks
            // carrying 342 bytes of text.
            var blockSize = (keySize / 8) - 42;
            using (var rsa = new RSACryptoServiceProvider(keySize))
            using (var cipher = new MemoryStream())
            {
                rsa.FromXmlString(publicKeyXml);
                for (var offset = 0; offset < data.Length; offset += blockSize)
                {
                    // Each block encrypts to keySize/8 bytes; empty text gives an empty string.
                    var block = rsa.Encrypt(data.Skip(offset).Take(blockSize).ToArray(), true);
                    cipher.Write(block, 0, block.Length);
                }

                return Convert.ToBase64String(cipher.ToArray());
            }
        }
    }
}
