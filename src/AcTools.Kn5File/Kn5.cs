using AcTools.Kn5Tools;
using JetBrains.Annotations;

namespace AcTools.Kn5File {
    /// <summary>
    /// Where callers get models: FromFile, or Factory for streams, byte arrays and empty models.
    /// </summary>
    public static class Kn5 {
        [NotNull]
        public static readonly IKn5Factory Factory = Kn5New.CreateFactory();

        [NotNull]
        public static IKn5 FromFile([NotNull] string filename, IKn5TextureLoader textureLoader = null,
                IKn5MaterialLoader materialLoader = null, IKn5NodeLoader nodeLoader = null) {
            return Factory.FromFile(filename, textureLoader, materialLoader, nodeLoader);
        }
    }
}
