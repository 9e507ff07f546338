using System;

namespace AcTools.Utils {
    public static class Logging {
        public static void Warning(string message) {
            Console.Error.WriteLine(message);
        }
    }
}
