namespace AcTools.Kn5File {
    public class Kn5Header {
        public int Version;

        /// <summary>
        /// Stored only when Version is above 5.
        /// </summary>
        public int Extra;
    }
}
