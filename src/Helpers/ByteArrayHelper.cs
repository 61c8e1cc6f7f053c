/*
 * Renders a byte array as lowercase hex, two digits per byte with no separators, so bytes 0x0A,
 * 0xFF become "0aff".
 */
namespace Syromex.UpgradeWrap.Helpers {
    using System.Text;

    internal static class ByteArrayHelper {
        public static string ToHexString (this byte[] This) {
            var sb = new StringBuilder ();
            for (int i = 0; i < This.Length; ++i) {
                sb.Append (This[i].ToString ("x2"));
            }
            return sb.ToString ();
        }
    }
}
