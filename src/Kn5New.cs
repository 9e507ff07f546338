/*
 * Writes scene nodes to binary in a fixed field order for each node class, and builds model
 * objects by reading the header, textures, materials and nodes in that order from a file, stream
 * or byte array. A loader is picked for each section, and a null loader falls back to its default.
 * When both the material and node loaders are the skipping ones, those sections are never read. A
 * texture provider re-reads the file to copy one named texture into a caller-supplied stream.
 * GenericProvider is "KN5" only when the default material and node loaders were used and the
 * reader found no custom data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using AcTools.Kn5File;
using JetBrains.Annotations;
using SharpCompress.Compressors.Deflate;

namespace AcTools.Kn5Tools
{
    public partial class Kn5New : IKn5 {
        public const string RootNodeName = "Root";
        public const string EmptyGenericProvider = "Empty";

        /// <summary>
        /// The file the model was loaded from: empty for a stream, null for an empty model.
        /// </summary>
        [CanBeNull]
        private readonly string _filename;

        private Kn5New() {}

        private Kn5New(string filename) {
            _filename = filename;
        }

        public Kn5Header Header { get; set; }
        public Dictionary<string, Kn5Texture> Textures { get; set; }
        public Dictionary<string, byte[]> TexturesData { get; set; }
        public Dictionary<string, Kn5Material> Materials { get; set; }
        public Kn5Node RootNode { get; set; }
        public IKn5TextureLoader TexturesProvider { get; set; }
        public string GenericProvider { get; set; }

        [NotNull]
        internal static IKn5Factory CreateFactory() {
            return new Factory();
        }

        /// <summary>
        /// Hands an encoded key and its owner's name to the key handler, where the main program's
        /// signer has one registered; otherwise the key is dropped.
        /// </summary>
        public static void RegisterKey([NotNull] string encodedKey, [NotNull] string ownerName) {
            Factory.Reader.RegisterKey(encodedKey, ownerName);
        }

        [NotNull]
        private static Kn5Node CreateRootNode(string name) {
            return new Kn5Node {
                NodeClass = Kn5NodeClass.Base,
                Name = name,
                Children = new List<Kn5Node>(),
                Active = true,
                Transform = Matrix4x4.Identity
            };
        }

        private sealed partial class KnWriter : ExtendedBinaryWriter {
            /// <summary>
            /// Writes the common fields and then the payload for the node's class. Only the child
            /// count is written here; this method does not write the children themselves.
            /// </summary>
            public void Serialize(Kn5Node node) {
                Write(node.NodeClass);
                Write(node.Name);
                Write(node.Children.Count);
                Write(node.Active);

                // A node class other than these three writes only the four common fields above.
                switch (node.NodeClass) {
                    case Kn5NodeClass.Base:
                        Write(node.Transform);
                        break;

                    case Kn5NodeClass.Mesh:
                        Write(node.CastShadows);
                        Write(node.IsVisible);
                        Write(node.IsTransparent);

                        // Each array is written as its length followed by its items. Each vertex
                        // is written as position, normal, texture coordinate and tangent, in that
                        // order.
                        Write(node.Vertices.Length);
                        foreach (var vertex in node.Vertices) {
                            Write(vertex.Position);
                            Write(vertex.Normal);
                            Write(vertex.TexC);
                            Write(vertex.TangentU);
                        }

                        Write(node.Indices.Length);
                        for (var i = 0; i < node.Indices.Length; i++) {
                            Write(node.Indices[i]);
                        }

                        // The mesh block ends with LOD, bounding sphere and renderable fields. The
                        // skinned block below ends with the eight extra bytes instead.
                        Write(node.MaterialId);
                        Write(node.Layer);
                        Write(node.LodIn);
                        Write(node.LodOut);
                        Write(node.BoundingSphereCenter);
                        Write(node.BoundingSphereRadius);
                        Write(node.IsRenderable);
                        break;

                    case Kn5NodeClass.SkinnedMesh:
                        Write(node.CastShadows);
                        Write(node.IsVisible);
                        Write(node.IsTransparent);

                        // Bones come before vertices, each written as a name followed by its
                        // transform.
                        Write(node.Bones.Length);
                        foreach (var bone in node.Bones) {
                            Write(bone.Name);
                            Write(bone.Transform);
                        }

                        Write(node.Vertices.Length);
                        for (var i = 0; i < node.Vertices.Length; i++) {
                            var vertex = node.Vertices[i];
                            Write(vertex.Position);
                            Write(vertex.Normal);
                            Write(vertex.TexC);
                            Write(vertex.TangentU);

                            // Weights are looked up by vertex index, so VerticeWeights needs at
                            // least as many entries as Vertices, or this throws
                            // IndexOutOfRangeException.
                            var weight = node.VerticeWeights[i];
                            Write(weight.Indices);
                            Write(weight.Weights);
                        }

                        Write(node.Indices.Length);
                        for (var i = 0; i < node.Indices.Length; i++) {
                            Write(node.Indices[i]);
                        }

                        Write(node.MaterialId);
                        Write(node.Layer);
                        // A null value becomes eight zero bytes, so these bytes are always
                        // written.
                        Write(node.MisteryBytes ?? new byte[8]);
                        break;
                }
            }
        }

        /// <summary>
        /// Answers a single-texture request by parsing the file again with skipping material and
        /// node loaders. It copies only the texture whose name matches into the stream supplied by
        /// the caller.
        /// </summary>
        private class SkippingTextureLoader : IKn5TextureLoader, IKn5TextureProvider {
            private readonly string _filename;

            /// <summary>
            /// These fields hold one request only while GetTexture runs. LoadTexture reads them as
            /// Kn5.FromFile walks the texture section.
            /// </summary>
            private string _sought;
            private Func<int, Stream> _writer;

            internal SkippingTextureLoader(string filename) {
                _filename = filename;
            }

            void IKn5TextureLoader.OnNewKn5(string kn5Filename) {}

            void IKn5TextureProvider.GetTexture(string textureName, Func<int, Stream> writer) {
                _sought = textureName;
                _writer = writer;

                // Both skipping loaders are passed, so the factory reads only the header and
                // textures. The returned object is discarded.
                Kn5.FromFile(_filename, this, SkippingMaterialLoader.Instance, SkippingNodeLoader.Instance);

                // Clearing the fields makes later LoadTexture calls skip every texture.
                _sought = null;
                _writer = null;
            }

            /// <summary>
            /// Each branch must move the reader past exactly textureSize bytes so the next entry
            /// starts at the right offset. For example, a 1024-byte match asks the writer for a
            /// stream of size 1024 and copies 1024 bytes. Null is always returned, so no texture
            /// bytes are kept.
            /// </summary>
            byte[] IKn5TextureLoader.LoadTexture(string textureName, ReadAheadBinaryReader reader, int textureSize) {
                if (textureName == _sought) {
                    // The writer may return null to decline the texture, and then its bytes are
                    // skipped.
                    var stream = _writer?.Invoke(textureSize);
                    if (stream != null) {
                        reader.CopyTo(stream, textureSize);
                    } else {
                        reader.Skip(textureSize);
                    }
                } else {
                    reader.Skip(textureSize);
                }

                return null;
            }
        }

        private partial class Factory : IKn5Factory {
            IKn5 IKn5Factory.FromFile(string filename, IKn5TextureLoader textureLoader, IKn5MaterialLoader materialLoader,
                    IKn5NodeLoader nodeLoader) {
                if (!File.Exists(filename)) {
                    throw new FileNotFoundException(filename);
                }

                var kn5 = new Kn5New(filename);

                // A null loader is replaced by its default. Every loader is told the filename
                // before reading starts.
                textureLoader = textureLoader ?? DefaultKn5TextureLoader.Instance;
                textureLoader.OnNewKn5(filename);

                materialLoader = materialLoader ?? DefaultKn5MaterialLoader.Instance;
                materialLoader.OnNewKn5(filename);

                nodeLoader = nodeLoader ?? DefaultKn5NodeLoader.Instance;
                nodeLoader.OnNewKn5(filename);

                using (var reader = new Reader(filename, false)) {
                    ReadHeader(kn5, reader);
                    ReadTextures(kn5, reader, textureLoader);

                    // The sections are read in order from one reader, so nodes can only be reached
                    // after materials. Both are read unless both loaders are the skipping ones.
                    if (materialLoader != SkippingMaterialLoader.Instance || nodeLoader != SkippingNodeLoader.Instance) {
                        ReadMaterials(kn5, reader, materialLoader);
                        ReadNodes(kn5, reader, nodeLoader);
                    }

                    kn5.TexturesProvider = textureLoader;
                    // "KN5" is chosen only with default material and node loaders and no custom
                    // data. Any other combination, including a skipping loader, gives
                    // "OriginalKn5".
                    kn5.GenericProvider = !reader.Modified && materialLoader == DefaultKn5MaterialLoader.Instance &&
                            nodeLoader == DefaultKn5NodeLoader.Instance ? "KN5" : "OriginalKn5";

                    return kn5;
                }
            }

            IKn5 IKn5Factory.FromStream(Stream entry, IKn5TextureLoader textureLoader, IKn5MaterialLoader materialLoader,
                    IKn5NodeLoader nodeLoader) {
                // A stream has no filename, so the model and every loader get an empty string.
                var kn5 = new Kn5New(string.Empty);

                textureLoader = textureLoader ?? DefaultKn5TextureLoader.Instance;
                textureLoader.OnNewKn5(string.Empty);

                materialLoader = materialLoader ?? DefaultKn5MaterialLoader.Instance;
                materialLoader.OnNewKn5(string.Empty);

                nodeLoader = nodeLoader ?? DefaultKn5NodeLoader.Instance;
                nodeLoader.OnNewKn5(string.Empty);

                using (var reader = new Reader(entry, false)) {
                    ReadHeader(kn5, reader);
                    ReadTextures(kn5, reader, textureLoader);

                    if (materialLoader != SkippingMaterialLoader.Instance || nodeLoader != SkippingNodeLoader.Instance) {
                        ReadMaterials(kn5, reader, materialLoader);
                        ReadNodes(kn5, reader, nodeLoader);
                    }

                    kn5.TexturesProvider = textureLoader;
                    kn5.GenericProvider = !reader.Modified && materialLoader == DefaultKn5MaterialLoader.Instance &&
                            nodeLoader == DefaultKn5NodeLoader.Instance ? "KN5" : "OriginalKn5";

                    return kn5;
                }
            }

            /// <summary>
            /// Material and node loaders are passed as null, so the defaults load everything. The
            /// memory stream is disposed only after FromStream has finished reading from it.
            /// </summary>
            IKn5 IKn5Factory.FromBytes(byte[] data, IKn5TextureLoader textureLoader) {
                using (var stream = new MemoryStream(data)) {
                    return ((IKn5Factory)this).FromStream(stream, textureLoader, null, null);
                }
            }

            /// <summary>
            /// Builds a model that has only a root node, the default texture loader and the empty
            /// generic provider. No header or sections are read.
            /// </summary>
            IKn5 IKn5Factory.CreateEmpty() {
                return new Kn5New {
                    RootNode = CreateRootNode(RootNodeName),
                    TexturesProvider = DefaultKn5TextureLoader.Instance,
                    GenericProvider = EmptyGenericProvider
                };
            }

            private static void ReadHeader(Kn5New kn5, Reader reader) {
                kn5.Header = reader.ReadHeader();
            }

            /// <summary>
            /// Expects raw deflate data without a zlib header, and buffers the whole output in
            /// memory.
            /// </summary>
            private static byte[] DecompressDeflate(byte[] data) {
                using (var source = new MemoryStream(data))
                using (var destination = new MemoryStream()) {
                    using (var dstream = new DeflateStream(source, SharpCompress.Compressors.CompressionMode.Decompress,
                            CompressionLevel.Default, null)) {
                        dstream.CopyTo(destination);
                    }
                    return destination.ToArray();
                }
            }

            private static byte[] DecompressZlib(byte[] data) {
                // A null input gives null, not an exception.
                if (data == null) return null;

                using (var source = new MemoryStream(data))
                using (var destination = new MemoryStream()) {
                    // ZlibStream expects the zlib header and Adler-32 trailer around the deflate
                    // data.
                    using (var dstream = new ZlibStream(source, SharpCompress.Compressors.CompressionMode.Decompress)) {
                        dstream.CopyTo(destination);
                    }
                    return destination.ToArray();
                }
            }
        }
    }
}
