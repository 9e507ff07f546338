namespace AcTools.Kn5File {
    /// <summary>
    /// Reads past each material and keeps none.
    /// </summary>
    public class SkippingMaterialLoader : IKn5MaterialLoader {
        public static readonly SkippingMaterialLoader Instance = new SkippingMaterialLoader();

        private SkippingMaterialLoader() {}

        public void OnNewKn5(string kn5Filename) {}

        public Kn5Material LoadMaterial(ReadAheadBinaryReader reader) {
            ((IKn5Reader)reader).SkipMaterial();
            return null;
        }
    }
}
