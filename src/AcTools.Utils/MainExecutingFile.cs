using System.Reflection;

namespace AcTools.Utils {
    public static class MainExecutingFile {
        /// <summary>
        /// The entry assembly's path, or null where there is none.
        /// </summary>
        public static string Location => Assembly.GetEntryAssembly()?.Location;
    }
}
