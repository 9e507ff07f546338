namespace AcTools.Kn5File {
    public enum Kn5MaterialBlendMode {
        Opaque = 0,
        AlphaBlend = 1,
        AlphaToCoverage = 2
    }
}
