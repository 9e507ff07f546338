namespace AcTools.Kn5File {
    public enum Kn5NodeClass {
        Base = 1,
        Mesh = 2,
        SkinnedMesh = 3
    }
}
