/*
 * Reverses PackUtil.Create: UnPack splits a package into Header, zip bytes and trailing checksum,
 * extracts the zip into UnPackDir, reads the encrypted timestamp entry into Start and End, and
 * then compares a SHA-512 of the zip bytes with the stored checksum. Start and End hold the
 * construction time until UnPack reaches LoadTimeStampEgg.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

namespace Dratanix
{
    internal class UnPackUtil
    {
       
        public UnPackUtil(string pathPackFile, string unPackDir)
        {
            PathPackFile = pathPackFile;
            UnPackDir = unPackDir;
            Start = End = DateTime.Now;
        }

        public string PathPackFile { get; private set; }
        public string UnPackDir { get; private set; }

        public DateTime Start { get; private set; }
        public DateTime End { get; private set; } 

        public void UnPack()
        {
            byte[] everything = File.ReadAllBytes(PathPackFile);

            byte[] checksum = new byte[PackCommon.ChecksumSizeInBytes];
            // The checksum is the last ChecksumSizeInBytes bytes; the Header bytes are skipped by
            // length and never compared.
            Buffer.BlockCopy(everything, everything.Length - PackCommon.ChecksumSizeInBytes, checksum, 0, PackCommon.ChecksumSizeInBytes);

            string tmpPath = Path.GetTempFileName();
            // A file shorter than header plus checksum makes these offsets or sizes negative and
            // the copy throws.
            byte[] data = new byte[everything.Length - PackCommon.ChecksumSizeInBytes - PackCommon.Header.Length];
            Buffer.BlockCopy(everything, PackCommon.Header.Length, data, 0, data.Length);
            File.WriteAllBytes(tmpPath, data);

            // Extraction and timestamp decoding run before the checksum comparison, so on a
            // mismatch the files are already in UnPackDir when the exception is thrown; extraction
            // throws if an entry's target file already exists.
            ZipFile.ExtractToDirectory(tmpPath, UnPackDir);
            File.Delete(tmpPath);

            LoadTimeStampEgg();

            byte[] computedChecksum = SHA512.Create().ComputeHash(data);
            if (!System.Collections.StructuralComparisons.StructuralEqualityComparer.Equals(computedChecksum, checksum))
            {
                throw new CryptographicException("CRC checksum INCORRECTO");
            }
        }

        private void LoadTimeStampEgg()
        {
            using (BinaryReader br = new BinaryReader(File.Open(Path.Combine(UnPackDir, PackCommon.TimeStampEggFile), FileMode.Open)))
            {
                // Reads the [length][bytes][length][bytes] record written by AppendTimeStampToZip.
                int n = br.ReadByte();
                byte[] start = new byte[n];
                br.Read(start, 0, n);

                int m = br.ReadByte();
                byte[] end = new byte[m];
                br.Read(end, 0, m);

                Start = DecodeDateTime(start);
                End = DecodeDateTime(end);
            }
        }

        private DateTime DecodeDateTime(byte[] encodedDateTime)
        {
            // Decrypt must return the 8 bytes written by EncodeDateTime for ToInt64 to rebuild the
            // seconds count.
            long seconds = BitConverter.ToInt64(Decrypt(encodedDateTime), 0);
            
            return PackCommon.Epoch.AddSeconds(seconds);
        }

        private byte[] Decrypt(byte[] data)
        {
            // Key and IV derivation must match PackUtil.Encrypt byte for byte; otherwise the
            // decrypted bytes are wrong or the padding check throws.
            var rijndael = Rijndael.Create();

            var keySeed = "KEY-PLACEHOLDER!";
            var ivSeed = "IV--PLACEHOLDER!";

            var key = new byte[keySeed.Length];
            var iv = new byte[ivSeed.Length];

            for (int i = 0; i < key.Length; i++)
            {
                key[i] = (byte)(keySeed[i] + 42);
            }

            for (int i = 0; i < iv.Length; i++)
            {
                iv[i] = (byte)(ivSeed[i] + 40);
            }

            rijndael.Key = key;
            rijndael.IV = iv;


            using (MemoryStream ms = new MemoryStream())
            {
                using (CryptoStream cs = new CryptoStream(ms, rijndael.CreateDecryptor(), CryptoStreamMode.Write))
                {
                    cs.Write(data, 0, data.Length);
                }

                return ms.ToArray();
            }
        }
    }
}
