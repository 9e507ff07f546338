using JetBrains.Annotations;

namespace AcTools.Kn5File {
    public interface IKn5NodeLoader {
        void OnNewKn5([NotNull] string kn5Filename);

        /// <summary>
        /// Reads the root node; nodes are the file's last section.
        /// </summary>
        [CanBeNull]
        Kn5Node LoadNode([NotNull] ReadAheadBinaryReader reader);
    }
}
