/*
 * Builds a student's exam package from the ExamStatus working folder. Create zips that folder,
 * adds an encrypted start/end timestamp entry and a plain-text info entry, then writes Header, the
 * zip bytes and a SHA-512 hash of those bytes to a temp file and copies it to PackFilePath.
 * UnPackUtil reads this same layout back, so the byte order, the timestamp record format and the
 * key/IV derivation in Encrypt must stay in step with its UnPack, LoadTimeStampEgg and Decrypt.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace Dratanix
{
    internal class PackUtil
    {
        public ExamStatus ExamStatus { get; private set; }
        public string InputPath  { get; set; }
        public string PackDirPath { get; set; }
        public string PackFilePath { get; set; }
        public string BaseDir { get; set; }

        public PackUtil(ExamStatus examStatus, string packDirPath)
        {
            ExamStatus = examStatus;
            InputPath = examStatus.Path;
            PackDirPath = packDirPath;

            BaseDir = examStatus.StudentData.GetId();
            // The package is named after the student id, e.g. packDirPath "out" and id
            // "perez_ana-x12" give "out" joined with "perez_ana-x12." plus
            // PackCommon.FileExtension.
            PackFilePath = Path.Combine(packDirPath, BaseDir) + "." + PackCommon.FileExtension;
        }
       

        public void Create()
        {
            // GetTempFileName creates an empty file; the zip is written to that name plus ".zip",
            // so both paths exist and both are deleted at the end.
            var srcTmpPath = Path.GetTempFileName();
            var srcPath = srcTmpPath + ".zip";

            // With includeBaseDirectory set to true, every entry is prefixed by the name of the
            // InputPath folder.
            ZipFile.CreateFromDirectory(InputPath, srcPath, CompressionLevel.Optimal, true, 
                Encoding.UTF8);

            // Each append reopens the archive in Update mode and disposes it before returning, so
            // the two calls must run one after the other on a closed file.
            AppendTimeStampToZip(srcPath);
            AppendInfoToZip(srcPath);

            var dstTmpPath = Path.GetTempFileName();
            var dstPath = dstTmpPath + "." + PackCommon.FileExtension;

            // Output layout is Header, zip bytes, then the 64-byte SHA-512 of the zip bytes alone;
            // UnPack splits the file in that order. CreateNew throws if the path already exists.
            using (var bw = new BinaryWriter(File.Open(dstPath, FileMode.CreateNew)))
            {
                bw.Write(PackCommon.Header);

                byte[] fileContent = File.ReadAllBytes(srcPath);
                bw.Write(fileContent);

                byte[] checksum = SHA512.Create().ComputeHash(fileContent);
                bw.Write(checksum);
            }

            // Overwrites any earlier package with the same student id.
            File.Copy(dstPath, PackFilePath, true);

            // IO failures during cleanup are swallowed; by this point the package is already at
            // PackFilePath.
            try
            {
                File.Delete(srcPath);
                File.Delete(dstPath);
                File.Delete(srcTmpPath);
                File.Delete(dstTmpPath);
            }
            catch (IOException)
            {
                //ignored
            }
        }

        private void AppendTimeStampToZip(string zipFilePath)
        {
            using (FileStream zipFileStream = new FileStream(zipFilePath, FileMode.Open))
            {
                using (var zip = new ZipArchive(zipFileStream, ZipArchiveMode.Update))
                {
                    // The entry sits at the archive root, which is where LoadTimeStampEgg opens it
                    // after extraction.
                    var zipTsEntry = zip.CreateEntry(PackCommon.TimeStampEggFile);
                    using (BinaryWriter bw = new BinaryWriter(zipTsEntry.Open()))
                    {
                        var start = EncodeDateTime(ExamStatus.Start);
                        var end = EncodeDateTime(ExamStatus.End);

                        // Record layout is [start length][start bytes][end length][end bytes];
                        // each length is one byte, so each encrypted value must be at most 255
                        // bytes. An 8-byte value encrypts to one 16-byte block under Rijndael's
                        // default 128-bit block and PKCS7 padding, giving a 34-byte buffer.
                        byte[] buffer = new byte[start.Length + end.Length + 2];

                        buffer[0] = (byte)start.Length;
                        Array.Copy(start, 0 , buffer, 1, start.Length);

                        buffer[start.Length + 1] = (byte)end.Length;
                        Array.Copy(end, 0, buffer, start.Length + 2, end.Length);


                        bw.Write(buffer);
                    }
                }
            }
        }

        private void AppendInfoToZip(string zipFilePath)
        {
            using (FileStream zipFileStream = new FileStream(zipFilePath, FileMode.Open))
            {
                using (var zip = new ZipArchive(zipFileStream, ZipArchiveMode.Update))
                {
                    // The info entry goes under a BaseDir folder and its name embeds the
                    // upper-cased NIF, e.g. BaseDir + "/nif_X12" + PackCommon.InfoFile.
                    var zipInfoEntry = zip.CreateEntry(BaseDir + "/nif_" + ExamStatus.StudentData.Nif + PackCommon.InfoFile);
                    using (StreamWriter sw = new StreamWriter(zipInfoEntry.Open()) )
                    {
                        sw.WriteLine();
                        sw.WriteLine("===");
                        sw.WriteLine(ExamStatus.StudentData);
                        sw.WriteLine("===");
                        sw.WriteLine();
                        sw.WriteLine("Path : " + ExamStatus.Path);
                        // Host name resolution can throw here, which aborts Create before the
                        // package is written.
                        sw.WriteLine("IP   : " + GetLocalIPAddress());
                        sw.WriteLine("Start: " + ExamStatus.Start.ToString() );
                        sw.WriteLine("End  : " + ExamStatus.End.ToString() );
                    }
                }
            }
        }

        private byte[] EncodeDateTime(DateTime t)
        {
            // Whole seconds since PackCommon.Epoch; the long cast drops the fraction, so decoding
            // returns the time truncated to the second.
            var elapsed = t - PackCommon.Epoch;
            long seconds = (long)elapsed.TotalSeconds;
            // BitConverter uses the machine's byte order, and DecodeDateTime reads it back with
            // the same converter.
            return Encrypt(BitConverter.GetBytes(seconds));
        }

        private byte[] Encrypt(byte[] data)
        {
            // Key and IV must be derived exactly as in UnPackUtil.Decrypt or the timestamps cannot
            // be decoded; the key length follows the seed length and must be a size Rijndael
            // accepts.
            var rijndael = Rijndael.Create();

            var keySeed = "KEY-PLACEHOLDER!";
            var ivSeed = "IV--PLACEHOLDER!";

            var key = new byte[keySeed.Length];
            var iv = new byte[ivSeed.Length];


            for (int i = 0; i < key.Length; i++)
            {
                // Each seed character is shifted by a fixed offset and truncated to a byte.
                key[i] = (byte) (keySeed[i] + 42);
            }

            for (int i = 0; i < iv.Length; i++)
            {
                iv[i] = (byte)(ivSeed[i] + 40);
            }

            rijndael.Key = key;
            rijndael.IV = iv;

            using (MemoryStream ms = new MemoryStream())
            {
                // Disposing the CryptoStream flushes the final padded block, so ms is read only
                // after this inner using ends.
                using (CryptoStream cs = new CryptoStream(ms, rijndael.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    cs.Write(data, 0, data.Length);
                }

                return ms.ToArray();
            }
        }

        private static string GetLocalIPAddress()
        {
            var host = Dns.GetHostEntry(Dns.GetHostName());
            string separator = "";
            string ipAddress = "";

            foreach (var ip in host.AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork ||
                    ip.AddressFamily == AddressFamily.InterNetworkV6)
                {
                    ipAddress += separator + ip.ToString();
                    separator = " / ";
                }
            }

            if (string.IsNullOrEmpty(ipAddress))
            {
                ipAddress += "<No IP address>";
            }
       
            return ipAddress;
        }
    }
}
