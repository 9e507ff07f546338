namespace AcTools.Kn5File {
    /// <summary>
    /// Reads the whole tree: each node, then as many children as it counts.
    /// </summary>
    public class DefaultKn5NodeLoader : IKn5NodeLoader {
        public static readonly DefaultKn5NodeLoader Instance = new DefaultKn5NodeLoader();

        private DefaultKn5NodeLoader() {}

        public void OnNewKn5(string kn5Filename) {}

        public Kn5Node LoadNode(ReadAheadBinaryReader reader) {
            var node = ((IKn5Reader)reader).ReadNode();

            // ReadNode leaves the child count as the capacity of the empty Children list.
            for (int i = 0, count = node.Children.Capacity; i < count; i++) {
                node.Children.Add(LoadNode(reader));
            }

            return node;
        }
    }
}
