/*
 * Builds protected models by hand and checks how loading treats them. Each test saves a sample,
 * appends a trailer of records made by the helpers below, often registers the digest's key through
 * reflection, and reloads. Protect, Record and Encrypt share one scheme: an AES key made from a
 * digest and mixed with an owner text taken from the model's folder. The owner used when writing
 * must therefore equal the one the loader derives. AppendTrailer must run after the model is
 * saved, because it appends to the finished file and records where the appended part starts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AcTools.Kn5File;
using AcTools.Utils.Helpers;
using Xunit;

namespace AcTools.Kn5Tools.Tests {
    /// <summary>
    /// Models with a protection trailer, their records made here. Each test uses its own key digest,
    /// since registered keys are shared by the whole process.
    /// </summary>
    public class ProtectionTests {
        /// <summary>
        /// Shared by every record. Its first four bytes also mask the stored digest, so
        /// StoredDigest depends on this array.
        /// </summary>
        private static readonly byte[] Iv = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
        private static readonly byte[] Plain = { 42, 43, 44, 45 };

        [Fact]
        public async Task ProtectedTextureIsDecryptedOnceItsKeyIsRegistered() {
            var (sample, path) = await Sample.Save();
            var owner = Owner(path);
            AppendTrailer(path, Protect("paint.dds", 0x1001, owner, Plain));

            // Loaded before the key is registered, so the trailer is present but unreadable; the
            // test expects the sample's original bytes to survive.
            var withoutKey = Kn5.FromFile(path);
            LoadKeys(0x1001, owner);
            var withKey = Kn5.FromFile(path);

            Assert.Equal(sample.TexturesData["paint.dds"], withoutKey.TexturesData["paint.dds"]);
            Assert.Equal(Plain, withKey.TexturesData["paint.dds"]);
            // The texture's recorded length follows the decrypted data: 4 here, against the
            // sample's 3.
            Assert.Equal(Plain.Length, withKey.Textures["paint.dds"].Length);
            Assert.Equal("OriginalKn5", withKey.GenericProvider);
        }

        [Fact]
        public async Task ChecksumRecordOfDataBinExtendsTheOwner() {
            var (_, path) = await Sample.Save();
            var owner = Owner(path);
            var dataBin = Path.Combine(Path.GetDirectoryName(path), "data.bin");
            File.WriteAllText(dataBin, "data");
            var checksum = SHA256.HashData(File.ReadAllBytes(dataBin)).ToCutBase64();
            LoadKeys(0x2001, owner);
            // A second digest, registered for a different owner, used by the third case below.
            LoadKeys(0x2002, "someone else");
            var original = File.ReadAllBytes(path);

            // The texture is encrypted with the owner extended by ":" and data.bin's checksum. The
            // checksum record carries that checksum and its length, so decrypting to Plain shows
            // the owner was extended.
            var matching = Protect("paint.dds", 0x2001, owner + ":" + checksum, Plain);
            matching["checksum:kn5:e"] = Record(0x2001, owner, "abcdef:" + checksum.Length + ";wxyz:" + checksum);
            AppendTrailer(path, matching);
            Assert.Equal(Plain, Kn5.FromFile(path).TexturesData["paint.dds"]);

            // Here the record's text does not match data.bin, so the texture is encrypted with the
            // bare owner and is still expected to decrypt.
            var other = Protect("paint.dds", 0x2001, owner, Plain);
            other["checksum:kn5:e"] = Record(0x2001, owner, "abcdef:5;wxyz:other");
            // Restoring the saved bytes before each append keeps one trailer per case, and its
            // offset points at this case's records only.
            File.WriteAllBytes(path, original);
            AppendTrailer(path, other);
            Assert.Equal(Plain, Kn5.FromFile(path).TexturesData["paint.dds"]);

            File.WriteAllBytes(path, original);
            // Digest 0x2002 is registered, but for another owner, so the key it yields differs
            // from the one used here; the test expects exactly a plain Exception.
            AppendTrailer(path, new Dictionary<string, byte[]> { ["checksum:kn5:e"] = Record(0x2002, owner, "abcdef:5;wxyz:other") });
            Assert.Throws<Exception>(() => Kn5.FromFile(path));

            File.WriteAllBytes(path, original);
            // 0x2fff is never registered, so loading is expected to throw EncryptionException
            // instead.
            AppendTrailer(path, new Dictionary<string, byte[]> { ["checksum:kn5:e"] = Record(0x2fff, owner, "abcdef:5;wxyz:other") });
            Assert.Throws<EncryptionException>(() => Kn5.FromFile(path));
        }

        [Fact]
        public async Task PublicKeyEntryRegistersNothingInAnUnsignedProgram() {
            var (sample, path) = await Sample.Save();
            var owner = Owner(path);
            AppendTrailer(path, Protect("paint.dds", 0x3001, owner, Plain));

            // A correctly encoded key for the right owner goes in, yet the texture is expected to
            // keep its sample bytes, so nothing was registered.
            Kn5New.RegisterKey(EncodeKey(0x3001, owner), owner);

            Assert.Equal(sample.TexturesData["paint.dds"], Kn5.FromFile(path).TexturesData["paint.dds"]);
        }

        [Fact]
        public async Task ProtectedMeshGetsItsGeometryFromItsRecords() {
            var mesh = Sample.Create().RootNode.Children[0];
            var single = (Kn5New)Kn5.Factory.CreateEmpty();
            single.RootNode = mesh;
            var folder = Directory.CreateTempSubdirectory("kn5").FullName;
            var singlePath = Path.Combine(folder, "mesh.kn5");
            // The mesh alone is saved as the root of an otherwise empty model, so the bytes after
            // the header are its node, which becomes the protected payload.
            await single.SaveAsync(singlePath, null, CancellationToken.None);
            // Magic, version 5, and the texture and material counts come before the node.
            var meshBytes = File.ReadAllBytes(singlePath).Skip(18).ToArray();

            var stripped = Sample.Create();
            // The body keeps its name and place but loses its geometry, so after loading its
            // vertices and indices can only come from the records under "body".
            stripped.RootNode.Children[0].Vertices = new Kn5Node.Vertex[0];
            stripped.RootNode.Children[0].Indices = new ushort[0];
            var path = Path.Combine(folder, "car.kn5");
            await stripped.SaveAsync(path, null, CancellationToken.None);
            AppendTrailer(path, Protect("body", 0x4001, Owner(path), meshBytes));
            LoadKeys(0x4001, Owner(path));

            var body = Kn5.FromFile(path).RootNode.Children[0];

            Assert.Equal(mesh.Vertices, body.Vertices);
            Assert.Equal(mesh.Indices, body.Indices);
        }

        private static string Owner(string path) {
            // Every Save makes a new temp folder, so each test gets its own owner: "kn5:" followed
            // by that folder's random name.
            return "kn5:" + Path.GetFileName(Path.GetDirectoryName(path));
        }

        /// <summary>
        /// The AES key of a digest: its four bytes, repeated.
        /// </summary>
        private static byte[] Key(uint digest) {
            // On little-endian hardware 0x1001 gives 01 10 00 00; four copies make 16 bytes, an
            // AES-128 key.
            return Enumerable.Repeat(BitConverter.GetBytes(digest), 4).SelectMany(x => x).ToArray();
        }

        private static string EncodeKey(uint digest, string keyOwner) {
            // Twenty bytes, the digest and then its key, each XORed with the owner's characters in
            // turn. With a 7-character owner, byte 7 meets the first character again. Only the low
            // byte of each character survives the cast.
            var data = BitConverter.GetBytes(digest).Concat(Key(digest)).ToArray();
            return data.Select((x, i) => (byte)(x ^ keyOwner[i % keyOwner.Length])).ToArray().ToCutBase64();
        }

        private static void LoadKeys(uint digest, string keyOwner) {
            // LoadKeys sits inside non-public nested types, so it is reached by reflection. If any
            // of these names changes, GetNestedType or GetMethod returns null and this call
            // throws.
            typeof(Kn5New).GetNestedType("Factory", BindingFlags.NonPublic).GetNestedType("Encryption", BindingFlags.NonPublic)
                    .GetMethod("LoadKeys", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { EncodeKey(digest, keyOwner), keyOwner });
        }

        /// <summary>
        /// Encrypts with the digest's key, mixed with the owner text of the file that reads it.
        /// </summary>
        private static byte[] Encrypt(uint digest, string owner, byte[] plain) {
            var key = Key(digest);
            // Owner characters are folded into the 16 key bytes cyclically, so an owner longer
            // than 16 characters XORs some bytes twice.
            for (var i = 0; i < owner.Length; i++) {
                key[i % key.Length] ^= (byte)owner[i];
            }

            using (var aes = Aes.Create()) {
                // Aes.Create defaults to CBC with PKCS7 padding, so the four Plain bytes and the
                // three data-key bytes each become one 16-byte block.
                return aes.CreateEncryptor(key, Iv).TransformFinalBlock(plain, 0, plain.Length);
            }
        }

        private static byte[] StoredDigest(uint digest) {
            // IV bytes 1, 2, 3, 4 read little-endian give 0x04030201, so digest 0x1001 is stored
            // as 0x04031200.
            return BitConverter.GetBytes(digest ^ BitConverter.ToUInt32(Iv, 0));
        }

        /// <summary>
        /// A record that DecryptData reads: digest, IV and the encrypted text.
        /// </summary>
        private static byte[] Record(uint digest, string owner, string text) {
            // A 20-byte text pads to 32, so the record is 4 + 16 + 32 = 52 bytes.
            return StoredDigest(digest).Concat(Iv).Concat(Encrypt(digest, owner, Encoding.UTF8.GetBytes(text))).ToArray();
        }

        /// <summary>
        /// The four records under a name: digest, IV, encrypted key, and the zlib data XORed with that key.
        /// </summary>
        private static Dictionary<string, byte[]> Protect(string name, uint digest, string owner, byte[] plain) {
            // A fixed three-byte data key; only its encrypted form is stored, under ":x".
            var dataKey = new byte[] { 7, 8, 9 };
            var packed = new MemoryStream();
            // The zlib stream must be disposed before ToArray so its final block is written;
            // MemoryStream.ToArray still works after the stream is closed.
            using (var zlib = new ZLibStream(packed, CompressionLevel.Fastest)) {
                zlib.Write(plain);
            }

            // For paint.dds the names are ":paint.dds:k", ":paint.dds:i", ":paint.dds:x" and
            // ":paint.dds:d". The data bytes are XORed with 7, 8, 9 repeating from the first byte.
            return new Dictionary<string, byte[]> {
                [":" + name + ":k"] = StoredDigest(digest),
                [":" + name + ":i"] = Iv,
                [":" + name + ":x"] = Encrypt(digest, owner, dataKey),
                [":" + name + ":d"] = packed.ToArray().Select((x, i) => (byte)(x ^ dataKey[i % dataKey.Length])).ToArray()
            };
        }

        private static void AppendTrailer(string path, Dictionary<string, byte[]> records) {
            using (var writer = new BinaryWriter(new FileStream(path, FileMode.Append))) {
                // FileMode.Append starts at the end, so this is the old file length, where the
                // records begin.
                var offset = (uint)writer.BaseStream.Position;
                foreach (var record in records) {
                    var name = Encoding.UTF8.GetBytes(record.Key);
                    // Each record is an int32 name length, the UTF-8 name, a uint32 value length
                    // and the value, all little-endian as BinaryWriter writes them.
                    writer.Write(name.Length);
                    writer.Write(name);
                    writer.Write((uint)record.Value.Length);
                    writer.Write(record.Value);
                }

                // The trailer ends with the 13-byte marker, then the records' offset, then 2.
                // These ASCII characters take one byte each in BinaryWriter's default UTF-8.
                writer.Write("VANIR2018:PRO".ToCharArray());
                writer.Write(offset);
                writer.Write(2u);
            }
        }
    }
}
