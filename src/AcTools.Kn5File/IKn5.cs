using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;

namespace AcTools.Kn5File {
    /// <summary>
    /// A model as the factory reads it: header, textures with their bytes, materials and node tree.
    /// A section that could not be read is null.
    /// </summary>
    public interface IKn5 {
        [CanBeNull]
        Kn5Header Header { get; }

        [CanBeNull]
        Dictionary<string, Kn5Texture> Textures { get; }

        [CanBeNull]
        Dictionary<string, byte[]> TexturesData { get; }

        [CanBeNull]
        Dictionary<string, Kn5Material> Materials { get; }

        [CanBeNull]
        Kn5Node RootNode { get; }

        IKn5TextureLoader TexturesProvider { get; }

        string GenericProvider { get; }

        Task SaveAsync(string outputFilename, IProgress<string> progress, CancellationToken cancellationToken);
    }
}
