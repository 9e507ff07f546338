using System;
using System.Linq;
using JetBrains.Annotations;

namespace AcTools.Utils.Helpers {
    public static class ArrayExtension {
        /// <summary>
        /// Base64 with its '=' padding cut.
        /// </summary>
        [NotNull]
        public static string ToCutBase64([NotNull] this byte[] data) {
            return Convert.ToBase64String(data).TrimEnd('=');
        }

        /// <summary>
        /// Reads what ToCutBase64 gives; null for text that isn't base64.
        /// </summary>
        [CanBeNull]
        public static byte[] FromCutBase64([NotNull] string encoded) {
            try {
                return Convert.FromBase64String(encoded.PadRight((encoded.Length + 3) / 4 * 4, '='));
            } catch (FormatException) {
                return null;
            }
        }

        public static bool EqualsTo([CanBeNull] this byte[] a, [CanBeNull] byte[] b) {
            return a == b || a != null && b != null && a.SequenceEqual(b);
        }
    }
}
