namespace AcTools.Kn5File {
    public class Kn5Texture {
        public bool Active;
        public string Name;
        public int Length;
    }
}
