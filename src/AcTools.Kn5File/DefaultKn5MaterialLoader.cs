namespace AcTools.Kn5File {
    public class DefaultKn5MaterialLoader : IKn5MaterialLoader {
        public static readonly DefaultKn5MaterialLoader Instance = new DefaultKn5MaterialLoader();

        private DefaultKn5MaterialLoader() {}

        public void OnNewKn5(string kn5Filename) {}

        public Kn5Material LoadMaterial(ReadAheadBinaryReader reader) {
            return ((IKn5Reader)reader).ReadMaterial();
        }
    }
}
