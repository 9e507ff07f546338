using JetBrains.Annotations;

namespace AcTools.Kn5File {
    public interface IKn5MaterialLoader {
        void OnNewKn5([NotNull] string kn5Filename);

        [CanBeNull]
        Kn5Material LoadMaterial([NotNull] ReadAheadBinaryReader reader);
    }
}
