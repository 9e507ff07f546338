namespace AcTools.Kn5File {
    /// <summary>
    /// Reads nothing: nodes are the last section, so nothing after them needs the reader moved.
    /// </summary>
    public class SkippingNodeLoader : IKn5NodeLoader {
        public static readonly SkippingNodeLoader Instance = new SkippingNodeLoader();

        private SkippingNodeLoader() {}

        public void OnNewKn5(string kn5Filename) {}

        public Kn5Node LoadNode(ReadAheadBinaryReader reader) {
            return null;
        }
    }
}
