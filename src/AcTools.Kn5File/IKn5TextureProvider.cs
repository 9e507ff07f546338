using System;
using System.IO;
using JetBrains.Annotations;

namespace AcTools.Kn5File {
    public interface IKn5TextureProvider {
        /// <summary>
        /// Copies the texture's bytes into the stream that writer gives for its size; writer may return null.
        /// </summary>
        void GetTexture([NotNull] string textureName, [NotNull] Func<int, Stream> writer);
    }
}
