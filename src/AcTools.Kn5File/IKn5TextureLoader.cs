using JetBrains.Annotations;

namespace AcTools.Kn5File {
    public interface IKn5TextureLoader {
        void OnNewKn5([NotNull] string kn5Filename);

        /// <summary>
        /// Reads exactly textureSize bytes of the reader, or skips them; null keeps no bytes.
        /// </summary>
        [CanBeNull]
        byte[] LoadTexture([NotNull] string textureName, [NotNull] ReadAheadBinaryReader reader, int textureSize);
    }
}
