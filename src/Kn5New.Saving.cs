/*
 * Runs preparation on the caller's thread, then three awaited Task.Run steps strictly in order,
 * reporting a message before each.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using AcTools.Kn5File;

namespace AcTools.Kn5Tools {
    public partial class Kn5New : IKn5 {
        /// <summary>
        /// Saves KN5 asynchronously.
        /// </summary>
        /// <param name="outputFilename">Output filename.</param>
        /// <param name="progress">Progress provider.</param>
        /// <param name="cancellationToken">Progress cancellation token.</param>
        public async Task SaveAsync(string outputFilename, IProgress<string> progress, CancellationToken cancellationToken) {
            PrepareForSaving();
            // For example, "car.kn5" becomes "car.kn5~tmp".
            var temporaryFilename = outputFilename + "~tmp";

            progress?.Report("Save KN5…");
            await Task.Run(() => {
                CreateLodPairs();
                FixMaterials();
            }, cancellationToken);
            // A token that is already cancelled makes the await throw; cancellation during a step
            // lets that step finish, and then this returns.
            if (cancellationToken.IsCancellationRequested) return;

            progress?.Report("CopyTextures");
            // For example, "car.kn5" gives the folder "car.kn5Textures/".
            await Task.Run(() => CopyTextures(outputFilename + "Textures/"), cancellationToken);
            if (cancellationToken.IsCancellationRequested) return;

            progress?.Report("Finishing…");
            // No cancellation check follows, so this last step is not skipped once it has started.
            await Task.Run(() => FinishSaving(temporaryFilename, outputFilename), cancellationToken);
        }

        /// <summary>
        /// Gives a model from CreateEmpty what writing needs: a header and empty sections.
        /// </summary>
        private void PrepareForSaving() {
            Header = Header ?? new Kn5Header { Version = 5 };
            Textures = Textures ?? new Dictionary<string, Kn5Texture>();
            TexturesData = TexturesData ?? new Dictionary<string, byte[]>();
            Materials = Materials ?? new Dictionary<string, Kn5Material>();
        }

        /// <summary>
        /// Each mesh is written with its LOD pair in order: a LodOut below LodIn swaps the two.
        /// </summary>
        private void CreateLodPairs() {
            CreateLodPairs(RootNode);
        }

        private static void CreateLodPairs(Kn5Node node) {
            if (node.NodeClass == Kn5NodeClass.Mesh && node.LodOut < node.LodIn) {
                var lodIn = node.LodIn;
                node.LodIn = node.LodOut;
                node.LodOut = lodIn;
            }

            foreach (var child in node.Children) {
                CreateLodPairs(child);
            }
        }

        /// <summary>
        /// A material made in code gets empty arrays where it has none, as ReadMaterial reads them back.
        /// </summary>
        private void FixMaterials() {
            foreach (var material in Materials.Values) {
                material.ShaderProperties = material.ShaderProperties ?? new Kn5Material.ShaderProperty[0];
                material.TextureMappings = material.TextureMappings ?? new Kn5Material.TextureMapping[0];
            }
        }

        /// <summary>
        /// Writes each texture's bytes to a file named after it: from TexturesData where it holds
        /// them, else copied from the file the model was loaded from.
        /// </summary>
        private void CopyTextures(string texturesFolder) {
            Directory.CreateDirectory(texturesFolder);
            IKn5TextureProvider provider = new SkippingTextureLoader(_filename);
            foreach (var name in Textures.Keys) {
                var filename = Path.Combine(texturesFolder, name);
                if (TexturesData.TryGetValue(name, out var data) && data.Length > 0) {
                    File.WriteAllBytes(filename, data);
                    continue;
                }

                Stream stream = null;
                try {
                    provider.GetTexture(name, size => stream = File.Create(filename));
                } finally {
                    stream?.Dispose();
                }
            }
        }

        /// <summary>
        /// Writes the whole model to the temporary file, then puts it in the output's place and
        /// removes the textures folder.
        /// </summary>
        private void FinishSaving(string temporaryFilename, string outputFilename) {
            var texturesFolder = outputFilename + "Textures/";
            using (var writer = new KnWriter(temporaryFilename)) {
                writer.Write("modded".ToCharArray());
                writer.Write(Header.Version);
                if (Header.Version > 5) {
                    writer.Write(Header.Extra);
                }

                writer.Write(Textures.Count);
                foreach (var texture in Textures.Values) {
                    var data = File.ReadAllBytes(Path.Combine(texturesFolder, texture.Name));
                    writer.Write(texture.Active ? 1 : 2);
                    writer.Write(texture.Name);
                    writer.Write(data.Length);
                    writer.Write(data);
                }

                writer.Write(Materials.Count);
                foreach (var material in Materials.Values) {
                    writer.Serialize(material);
                }

                writer.SerializeTree(RootNode);
            }

            if (File.Exists(outputFilename)) {
                File.Delete(outputFilename);
            }

            File.Move(temporaryFilename, outputFilename);
            Directory.Delete(texturesFolder, true);
        }

        private sealed partial class KnWriter {
            public KnWriter(string filename) : base(filename) {}

            /// <summary>
            /// Writes the material in the order ReadMaterial reads it.
            /// </summary>
            public void Serialize(Kn5Material material) {
                Write(material.Name);
                Write(material.ShaderName);
                Write((byte)material.BlendMode);
                Write(material.AlphaTested);
                Write((int)material.DepthMode);

                Write(material.ShaderProperties.Length);
                foreach (var property in material.ShaderProperties) {
                    Write(property.Name);
                    Write(property.ValueA);
                    Write(property.ValueB);
                    Write(property.ValueC);
                    Write(property.ValueD);
                }

                Write(material.TextureMappings.Length);
                foreach (var mapping in material.TextureMappings) {
                    Write(mapping.Name);
                    Write(mapping.Slot);
                    Write(mapping.Texture);
                }
            }

            /// <summary>
            /// Writes the node, then each of its children the same way.
            /// </summary>
            public void SerializeTree(Kn5Node node) {
                Serialize(node);
                foreach (var child in node.Children) {
                    SerializeTree(child);
                }
            }
        }
    }
}
