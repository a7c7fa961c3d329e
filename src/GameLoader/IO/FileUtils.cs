/*
 * Static helpers for MD5 digests as lowercase hex, whole-file writes that create the target folder
 * first, and whole-file reads that give null on any failure.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace GameLoader.IO
{
    public static class FileUtils
    {
        public static string CreateMD5(string text)
        {
            // Text is hashed as its UTF-8 bytes, so a string and its UTF-8 byte array give the
            // same digest.
            return CreateMD5(Encoding.UTF8.GetBytes(text));
        }

        public static string CreateMD5(byte[] data)
        {
            return Convert.ToHexStringLower(MD5.HashData(data));
        }

        public static void WriterFile(string path, byte[] data)
        {
            // Creating the folder first lets a write go to a path whose folders don't exist yet.
            // The call does nothing when they already exist.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, data);
        }

        public static void WriterFile(string path, string content)
        {
            WriterFile(path, Encoding.UTF8.GetBytes(content));
        }

        // Null when the file can't be read.
        public static byte[] LoadByteFile(string path)
        {
            try
            {
                return File.ReadAllBytes(path);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
