namespace AcTools.Kn5File {
    /// <summary>
    /// Keeps every texture's bytes.
    /// </summary>
    public class DefaultKn5TextureLoader : IKn5TextureLoader {
        public static readonly DefaultKn5TextureLoader Instance = new DefaultKn5TextureLoader();

        private DefaultKn5TextureLoader() {}

        public void OnNewKn5(string kn5Filename) {}

        public byte[] LoadTexture(string textureName, ReadAheadBinaryReader reader, int textureSize) {
            return reader.ReadBytes(textureSize);
        }
    }
}
