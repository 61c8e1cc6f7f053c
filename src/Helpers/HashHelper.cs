/*
 * Computes MD5 digests of byte arrays, streams, strings and files. The byte-array and stream
 * overloads first try the .NET MD5 provider and, if that throws InvalidOperationException, compute
 * the same 16-byte digest with BouncyCastle's MD5Digest. The string and file overloads hash
 * through those two and return the digest as lowercase hex through ByteArrayHelper.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Digests;

namespace Syromex.UpgradeWrap.Helpers {
    internal static class HashHelper {
        public static byte[] ComputeMD5 (byte[] buffer) {
            try {
                // The catch covers construction and hashing alike, so any
                // InvalidOperationException from the provider leads to the BouncyCastle path.
                using (var md5 = new MD5CryptoServiceProvider ()) {
                    return md5.ComputeHash (buffer);
                }
            } catch (InvalidOperationException) {
                var digest = new MD5Digest ();
                digest.BlockUpdate (buffer, 0, buffer.Length);
                var hash = new byte[digest.GetDigestSize ()];
                digest.DoFinal (hash, 0);

                return hash;
            }
        }

        public static byte[] ComputeMD5 (Stream stream) {
            try {
                using (var md5 = new MD5CryptoServiceProvider ()) {
                    return md5.ComputeHash (stream);
                }
            } catch (InvalidOperationException) {
                var digest = new MD5Digest ();
                var buff = new byte[4096];
                int readCount;
                // Reads on from the stream's current position in 4096-byte blocks until Read
                // returns 0, and feeds in only the bytes actually read.
                while ((readCount = stream.Read (buff, 0, buff.Length)) > 0) {
                    digest.BlockUpdate (buff, 0, readCount);
                }
                var hash = new byte[digest.GetDigestSize ()];
                digest.DoFinal (hash, 0);

                return hash;
            }
        }

        public static string ComputeMD5 (string value, Encoding encoding) {
            // The digest depends on the encoding: the same text encoded as UTF-8 or as UTF-16
            // gives different bytes and so a different hex string.
            byte[] buffer = encoding.GetBytes (value);

            return ByteArrayHelper.ToHexString (ComputeMD5 (buffer));
        }

        public static string ComputeFileMD5 (string fileName) {
            // FileShare.ReadWrite lets the file be opened while another handle has it open for
            // writing; the stream is closed once the hash is returned.
            using (FileStream stream = new FileStream (fileName, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite)) {
                return ByteArrayHelper.ToHexString (ComputeMD5 (stream));
            }
        }
    }
}
