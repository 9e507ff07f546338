/*
 * Saves a sample model, then reads it back from a file, from a GZip stream that cannot seek, and
 * from a byte array, and checks each copy against the saved content. Other tests build small
 * version-5 models byte by byte through Load. Each Load call writes the "modded" marker and the
 * version, then lets the test write the texture count, material count and node sections in that
 * order. Loading these models checks how duplicate, empty and negative-count sections are handled.
 * It also checks that bad modes fall back to defaults and print warnings.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading.Tasks;
using AcTools.Kn5File;
using Xunit;

namespace AcTools.Kn5Tools.Tests {
    public class LoadingTests {
        [Fact]
        public async Task FromFileReadsTheWholeModel() {
            var (sample, path) = await Sample.Save();

            var kn5 = Kn5.FromFile(path);

            Assert.Equivalent(Sample.Content(sample), Sample.Content(kn5), true);
            Assert.Equal("KN5", kn5.GenericProvider);
            Assert.Throws<FileNotFoundException>(() => Kn5.FromFile(path + ".missing"));
        }

        [Fact]
        public async Task FromStreamThatCantSeekAndFromBytesReadTheSameModel() {
            var (sample, path) = await Sample.Save();
            var bytes = File.ReadAllBytes(path);
            var packed = new MemoryStream();
            // leaveOpen is true so that packed survives disposing the GZip writer; disposing
            // flushes the compressed bytes, and Position is reset to 0 before reading.
            using (var gzip = new GZipStream(packed, CompressionLevel.Fastest, true)) {
                gzip.Write(bytes);
            }
            packed.Position = 0;

            // A decompressing GZipStream cannot seek, so this reads the model without seeking.
            var fromStream = Kn5.Factory.FromStream(new GZipStream(packed, CompressionMode.Decompress), null, null, null);
            var fromBytes = Kn5.Factory.FromBytes(bytes, null);

            Assert.Equivalent(Sample.Content(sample), Sample.Content(fromStream), true);
            Assert.Equal("KN5", fromStream.GenericProvider);
            Assert.Equivalent(Sample.Content(sample), Sample.Content(fromBytes), true);
        }

        [Fact]
        public void CreateEmptyHasOnlyItsRootNode() {
            var kn5 = Kn5.Factory.CreateEmpty();

            Assert.Equal(Kn5New.RootNodeName, kn5.RootNode.Name);
            Assert.Empty(kn5.RootNode.Children);
            Assert.Null(kn5.Textures);
            Assert.Null(kn5.Materials);
            Assert.Equal(Kn5New.EmptyGenericProvider, kn5.GenericProvider);
        }

        [Fact]
        public async Task SkippingLoadersReadOnlyWhatTheyMust() {
            var (sample, path) = await Sample.Save();

            var texturesOnly = Kn5.FromFile(path, null, SkippingMaterialLoader.Instance, SkippingNodeLoader.Instance);
            var withoutMaterials = Kn5.FromFile(path, null, SkippingMaterialLoader.Instance);

            Assert.Equivalent(sample.TexturesData, texturesOnly.TexturesData, true);
            Assert.Null(texturesOnly.Materials);
            Assert.Null(texturesOnly.RootNode);
            Assert.Equal("OriginalKn5", texturesOnly.GenericProvider);
            // The skipping material loader yields null for each material, and ReadMaterials keeps
            // only non-null ones, so the dictionary exists but is empty.
            Assert.Empty(withoutMaterials.Materials);
            Assert.Equivalent(sample.RootNode, withoutMaterials.RootNode, true);
        }

        [Fact]
        public void RepeatedTextureKeepsTheFirstAndEmptyTextureIsLeftOut() {
            // Count 3: the second "a.dds" is a duplicate, so its one byte is skipped; "empty.dds"
            // has length 0 and is left out; then a material count of 0 and the root follow.
            var kn5 = Load(writer => {
                writer.Write(3);
                WriteTexture(writer, "a.dds", new byte[] { 1, 2 });
                WriteTexture(writer, "a.dds", new byte[] { 3 });
                WriteTexture(writer, "empty.dds", new byte[0]);
                writer.Write(0);
                WriteRoot(writer, 1);
            });

            Assert.Equal(new[] { "a.dds" }, kn5.Textures.Keys);
            Assert.Equal(new byte[] { 1, 2 }, kn5.TexturesData["a.dds"]);
            Assert.Equal("root", kn5.RootNode.Name);
        }

        [Fact]
        public void NegativeCountsLeaveTheirSectionsNull() {
            var kn5 = Load(writer => {
                // A texture count of -1 makes ReadTextures throw, which sets both texture
                // dictionaries to null; the next -1 does the same for materials, and the root is
                // still read.
                writer.Write(-1);
                writer.Write(-1);
                WriteRoot(writer, 1);
            });

            Assert.Null(kn5.Textures);
            Assert.Null(kn5.TexturesData);
            Assert.Null(kn5.Materials);
            Assert.Equal("root", kn5.RootNode.Name);
        }

        [Fact]
        public void WrongModesAndNodeClassFallBackWithAWarning() {
            // Console.Error is swapped for a StringWriter to capture the warnings, and restored in
            // finally even if loading throws.
            var error = new StringWriter();
            var standardError = Console.Error;
            Console.SetError(error);
            IKn5 kn5;
            try {
                kn5 = Load(writer => {
                    // No textures and one material whose blend mode byte 7 and depth mode 9 are
                    // out of range. Zero shader properties and zero mappings follow, then a root
                    // with node class 5.
                    writer.Write(0);
                    writer.Write(1);
                    WriteString(writer, "m");
                    WriteString(writer, "shader");
                    writer.Write((byte)7);
                    writer.Write(false);
                    writer.Write(9);
                    writer.Write(0);
                    writer.Write(0);
                    WriteRoot(writer, 5);
                });
            } finally {
                Console.SetError(standardError);
            }

            Assert.Equal(Kn5MaterialBlendMode.Opaque, kn5.Materials["m"].BlendMode);
            Assert.Equal(Kn5MaterialDepthMode.DepthOff, kn5.Materials["m"].DepthMode);
            Assert.Equal(Kn5NodeClass.Base, kn5.RootNode.NodeClass);
            Assert.Contains("Wrong material blend mode: 7", error.ToString());
            Assert.Contains("Wrong depth mode: 9", error.ToString());
            Assert.Contains("Wrong node class: 5", error.ToString());
        }

        /// <summary>
        /// Loads a model of version 5 whose sections the caller writes.
        /// </summary>
        private static IKn5 Load(Action<BinaryWriter> writeSections) {
            var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream)) {
                writer.Write("modded".ToCharArray());
                // The version is 5, so no Extra block follows, matching what FinishSaving writes.
                writer.Write(5);
                writeSections(writer);
            }
            return Kn5.Factory.FromBytes(stream.ToArray(), null);
        }

        private static void WriteString(BinaryWriter writer, string value) {
            // Strings are written as an int byte count followed by UTF-8 bytes, not with
            // BinaryWriter's own length prefix.
            var bytes = Encoding.UTF8.GetBytes(value);
            writer.Write(bytes.Length);
            writer.Write(bytes);
        }

        private static void WriteTexture(BinaryWriter writer, string name, byte[] data) {
            // 1 is the flag FinishSaving writes for an active texture, where 2 means inactive.
            writer.Write(1);
            WriteString(writer, name);
            writer.Write(data.Length);
            writer.Write(data);
        }

        private static void WriteRoot(BinaryWriter writer, int nodeClass) {
            // Writes the node class, the name "root", an int 0, a true flag and 64 zero bytes.
            writer.Write(nodeClass);
            WriteString(writer, "root");
            writer.Write(0);
            writer.Write(true);
            writer.Write(new byte[64]);
        }
    }
}
