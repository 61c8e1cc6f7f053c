/*
 * Copies a stream into a new file; FileMode.CreateNew throws IOException when the file already
 * exists, so nothing is overwritten.
 */
using System.IO;

namespace Syromex.UpgradeWrap.Helpers {
    internal static class StreamHelper {
        public static void CopyTo (Stream source, string filePath, int bufferSize) {
            using (var file = new FileStream (filePath, FileMode.CreateNew, FileAccess.Write)) {
                source.CopyTo (file, bufferSize);
            }
        }
    }
}
