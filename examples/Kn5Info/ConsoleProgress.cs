using System;

namespace Kn5Info {
    /// <summary>
    /// Prints each progress message as it is reported.
    /// </summary>
    internal class ConsoleProgress : IProgress<string> {
        public void Report(string value) {
            Console.WriteLine(value);
        }
    }
}
