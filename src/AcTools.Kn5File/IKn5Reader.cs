using JetBrains.Annotations;

namespace AcTools.Kn5File {
    /// <summary>
    /// What the loaders ask of the reader that the factory passes them.
    /// </summary>
    public interface IKn5Reader {
        [NotNull]
        Kn5Material ReadMaterial();

        void SkipMaterial();

        /// <summary>
        /// One node without its geometry; its Children list is empty, with the child count as its capacity.
        /// </summary>
        [NotNull]
        Kn5Node ReadNodeHierarchy();

        /// <summary>
        /// One whole node, arrays included; its Children list is empty, with the child count as its capacity.
        /// </summary>
        [NotNull]
        Kn5Node ReadNode();
    }
}
