namespace AcTools.Kn5File {
    public enum Kn5MaterialDepthMode {
        DepthNormal = 0,
        DepthNoWrite = 1,
        DepthOff = 2
    }
}
