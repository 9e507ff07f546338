/*
 * Reads a model's texture, material and node sections into a Kn5New, and replaces the bytes of
 * textures that carry protection records for the reader's owner. Keys are added to a shared static
 * list by LoadKeys, so they must be registered before any protected file is read. For each such
 * texture, a digest built from its extra records selects a key, the owner is matched against the
 * key's owner name, and an AES key is made from the stored password. Inside Decrypt any failure
 * gives null, and the texture keeps the bytes its loader returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using AcTools.Kn5File;
using AcTools.Utils.Helpers;

namespace AcTools.Kn5Tools {
    public partial class Kn5New : IKn5 {
        private partial class Factory : IKn5Factory {
            internal static partial class Encryption {
                /// <summary>
                /// Shared by every reader. FindInKeys takes the first entry with a matching digest,
                /// so a later key with the same digest is never reached.
                /// </summary>
                private static readonly List<EncryptionKey> Keys = new List<EncryptionKey>();
                
                /// <summary>
                /// Decodes the text with FromCutBase64 and XORs byte i with ownerName[i %
                /// ownerName.Length]. With a six-character name, byte 7 uses ownerName[1]. The
                /// first four resulting bytes become the lookup digest, so the decoded data needs
                /// at least four bytes or BitConverter throws.
                /// </summary>
                internal static void LoadKeys(string encodedKey, string ownerName) {
                    uint fileDigest;
                    SecureString secureKey;

                    var data = ArrayExtension.FromCutBase64(encodedKey);
                    for (int i = 0, l = data.Length; i < l; i++) {
                        data[i] ^= (byte)ownerName[i % ownerName.Length];
                    }

                    fileDigest = BitConverter.ToUInt32(data, 0);
                    secureKey = new SecureString();

                    // The encoded text is stored, not the XORed bytes, so GetPassword has to
                    // decode and XOR it again.
                    for (int i = 0, l = encodedKey.Length; i < l; i++) {
                        secureKey.AppendChar(encodedKey[i]);
                    }

                    secureKey.MakeReadOnly();
                    Keys.Add(new EncryptionKey(fileDigest, ownerName, secureKey));
                }

                /// <summary>
                /// Throws EncryptionException when no key has this digest. Otherwise NewFile checks
                /// the given owner text, and that check can also throw.
                /// </summary>
                private static EncryptionKey FindInKeys(uint digest, string file) {
                    EncryptionKey k = Keys.FirstOrDefault(c => c.FileDigest == digest);
                    if(k == null) {
                        throw new EncryptionException();
                    }

                    k.NewFile(file);
                    return k;
                }

                internal partial class EncryptionKey {
                    internal readonly uint FileDigest;
                    private string _ownerName;
                    private readonly SecureString _read;

                    /// <summary>
                    /// Builds a pattern from the owner name in which each space matches any run of
                    /// spaces, and spaces may come before ')'. For the name "A B", the text "A   B"
                    /// matches. Group 2 may be empty, so the owner text only has to contain the
                    /// name.
                    /// </summary>
                    private Regex CrLfRegex2() {
                        string cfil2 = Regex.Replace(Regex.Replace(_ownerName, @"\x20", @"\x20*"), @"\x29", @"\x20*\x29");
                        return new Regex(@"(" + cfil2 + @")([\x20]*)(.*)(\2)");
                    }

                    internal EncryptionKey(uint fileDigest, string ownerName, SecureString read) {
                        FileDigest = fileDigest;
                        _ownerName = ownerName;
                        _read = read;
                    }

                    /// <summary>
                    /// The argument is the owner text of the file being read. A null argument skips
                    /// the check. Text that does not match throws a plain Exception carrying the
                    /// trail text.
                    /// </summary>
                    internal void NewFile(string ownerName) {
                        const string trail = "\x28\x65\x78\x63\x6c\x75\x73\x69\x76\x65\x20\x74\x6f\x20" +
                                             "\x6c\x69\x63\x65\x6e\x73\x65\x65\x20\x27\x22\x20\x2b\x20" +
                                             "\x6c\x69\x63\x65\x6e\x73\x65\x2e\x4f\x77\x6e\x65\x72\x20" +
                                             "\x2b\x20\x22\x27\x29\x2e\x22";

                        if (ownerName == null) return;
                        if(!CrLfRegex2().IsMatch(ownerName)) throw new Exception(trail);
                    }

                    /// <summary>
                    /// Turns the SecureString into plain text through NetworkCredential and passes
                    /// its Password through FromCutBase64. It then XORs every byte with
                    /// the key's owner name, repeating the name. Callers drop the first four bytes
                    /// before using the rest as the AES key.
                    /// </summary>
                    internal byte[] GetPassword() {
                        byte[] data = ArrayExtension.FromCutBase64(new NetworkCredential("", _read).Password);

                        for (int i = 0; i < data.Length; i++) {
                            data[i] = (byte)(data[i] ^ _ownerName[i % _ownerName.Length]);
                        }

                        return data;
                    }
                }

                internal static byte[] Decrypt(byte[] data, byte[] iv, uint fileDigest, string ownerName) {
                    try {
                        // The lookup digest is the texture's stored digest XORed with the first
                        // four IV bytes.
                        fileDigest ^= BitConverter.ToUInt32(iv, 0);

                        var key = FindInKeys(fileDigest, ownerName).GetPassword();
                        // Mixes the reader's owner name into the key bytes after index 4, wrapping
                        // around. With a 20-byte password there are 16 key bytes, so character 17
                        // lands on key[4 + 17 % 16], which is key[5].
                        for (var i = 0; i < ownerName.Length; i++) {
                            key[4 + i % (key.Length - 4)] ^= (byte)ownerName[i];
                        }

                        using (var algW = new AesManaged())
                        using (var worker = algW.CreateDecryptor(key.Skip(4).ToArray(), iv))
                        using (var innerOut = new MemoryStream()) {
                            // The CryptoStream is disposed before ToArray so the final block is
                            // flushed and the padding removed.
                            using (var aesStream = new CryptoStream(innerOut, worker, CryptoStreamMode.Write)) {
                                aesStream.Write(data, 0, data.Length);
                            }
                            return innerOut.ToArray();
                        }
                    } catch {
                        return null;
                    }
                }

                /// <summary>
                /// XORs the data in place with the key that Decrypt gave, repeating the key.
                /// </summary>
                internal static void ApplyKey(byte[] data, byte[] key) {
                    for (int i = 0, l = data.Length; i < l; i++) {
                        data[i] ^= key[i % key.Length];
                    }
                }

                /// <summary>
                /// The input decodes to a 4-byte digest, a 16-byte IV and then ciphertext. Nothing
                /// is caught here, so a missing key, a rejected owner or a bad decryption throws to
                /// the caller.
                /// </summary>
                internal static string DecryptData(string file, string cleanPassword) {
                    var data = ArrayExtension.FromCutBase64(file);
                    if (data == null) {
                        throw new InvalidDataException();
                    }

                    var iv = data.Skip(4).Take(16).ToArray();
                    var userKey = FindInKeys(BitConverter.ToUInt32(data, 0) ^ BitConverter.ToUInt32(iv, 0), cleanPassword).GetPassword();

                    for (var i = 0; i < cleanPassword.Length; i++) {
                        userKey[4 + i % (userKey.Length - 4)] ^= (byte)cleanPassword[i];
                    }

                    var key = userKey.Skip(4).ToArray();
                    using (var algW = new AesManaged())
                    using (var keyW = algW.CreateDecryptor(key, iv))
                    using (var outerW= new MemoryStream()) {
                        using (var textW = new CryptoStream(outerW, keyW, CryptoStreamMode.Write)) {
                            textW.Write(data.Skip(20).ToArray(), 0, data.Length - 20);
                        }

                        var m = Encoding.UTF8.GetString(outerW.ToArray());
                        // The plaintext needs ':' at index 6, ';' at index d (at least 8) and the
                        // next ':' at d + 5. For "abcdef:5;wxyz:hello", d is 8 and the length text
                        // is "5", so "hello" is returned. Any other layout returns null.
                        var d = m.IndexOf(';');
                        if(d >= 8) {
                            var lengthSeparator = m.IndexOf(':');
                            var dataSeparator = m.IndexOf(':', d);
                            if(lengthSeparator == 6 && dataSeparator == d + 5) {
                                return m.Substring(dataSeparator + 1, int.Parse(m.Substring(lengthSeparator + 1, d - lengthSeparator - 1)));
                            }
                        }
                    }

                    return null;
                }
            }

            /// <summary>
            /// Reads a count and then one header per texture. The loader fills TexturesData, and a
            /// null result is stored as an empty array. Decryption is tried only with the default
            /// loader when the reader has an owner.
            /// </summary>
            private static void ReadTextures(Kn5New kn5, Reader reader, IKn5TextureLoader loader) {
                try {
                    var count = reader.ReadInt32();
                    if (count < 0) {
                        throw new InvalidDataException();
                    }

                    kn5.Textures = new Dictionary<string, Kn5Texture>();
                    kn5.TexturesData = new Dictionary<string, byte[]>();

                    for (var i = 0; i < count; i++) {
                        var texture = reader.ReadTexture();
                        // The first texture with a given name wins. Later duplicates have their
                        // bytes skipped so the stream stays aligned.
                        if(kn5.Textures.ContainsKey(texture.Name)) {
                            reader.Skip(texture.Length);
                            continue;
                        }

                        // Entries with zero or negative length are left out, and no data bytes are
                        // read for them.
                        if(texture.Length <= 0) {
                            continue;
                        }

                        kn5.Textures[texture.Name] = texture;
                        kn5.TexturesData[texture.Name] = loader.LoadTexture(texture.Name, reader, texture.Length) ?? new byte[0];
                        if(loader != DefaultKn5TextureLoader.Instance || reader.Identity == null) {
                            continue;
                        }

                        var digestData = reader.GetBonusDataPiece(global::Module.bn<string>(3553409098u), 'k', texture.Name);
                        var iv = reader.GetBonusDataPiece(global::Module.bp<string>(3063256206u), 'i', texture.Name);
                        var encryptedKey = reader.GetBonusDataPiece(global::Module.bl<string>(2557176690u), 'x', texture.Name);
                        // Without a digest record the texture is treated as unprotected and keeps
                        // its loaded bytes.
                        if(digestData == null) {
                            continue;
                        }

                        var data = reader.GetBonusDataPiece(global::Module.bo<string>(2353309202u), 'd', texture.Name);
                        if(iv == null || encryptedKey == null || data == null) {
                            continue;
                        }

                        var key = Encryption.Decrypt(encryptedKey, iv, BitConverter.ToUInt32(digestData, 0), reader.Identity);
                        if (key == null) {
                            continue;
                        }

                        // The data array goes through ApplyKey and then DecompressZlib, and the
                        // texture length is reset to the size of the result.
                        Encryption.ApplyKey(data, key);
                        kn5.TexturesData[texture.Name] = DecompressZlib(data);
                        texture.Length = kn5.TexturesData[texture.Name].Length;
                        reader.Decrypted = true;
                    }
                } catch (EncryptionException) {
                    throw;
                } catch {
                    kn5.Textures = null;
                    kn5.TexturesData = null;
                }
            }

            /// <summary>
            /// Skips materials the loader returns as null. A later material with the same name
            /// replaces the earlier one, whereas duplicate textures keep the first. Any failure
            /// sets Materials to null.
            /// </summary>
            private static void ReadMaterials(Kn5New kn5, ReadAheadBinaryReader reader, IKn5MaterialLoader loader) {
                try {
                    var count = reader.ReadInt32();
                    if (count < 0) {
                        throw new InvalidDataException();
                    }

                    kn5.Materials = new Dictionary<string, Kn5Material>();

                    for (var i = 0; i < count; i++) {
                        var material = loader.LoadMaterial(reader);
                        if (material != null) {
                            kn5.Materials[material.Name] = material;
                        }
                    }
                } catch {
                    kn5.Materials = null;
                }
            }

            /// <summary>
            /// Exceptions from the node loader are not caught here. User data is read only with the
            /// default node loader and a reader that has an owner.
            /// </summary>
            private static void ReadNodes(Kn5New kn5, Reader reader, IKn5NodeLoader loader) {
                kn5.RootNode = loader.LoadNode(reader);

                if(loader == DefaultKn5NodeLoader.Instance && reader.Identity != null) {
                    ReadUserData(reader, kn5.RootNode);
                }
            }

            /// <summary>
            /// The node side of the protected-texture step in ReadTextures: a node whose name has
            /// the same four records gets its geometry from them, read as one node; a node without
            /// them keeps what was loaded. Its children follow.
            /// </summary>
            private static void ReadUserData(Reader reader, Kn5Node node) {
                var digestData = reader.GetBonusDataPiece(global::Module.bn<string>(3553409098u), 'k', node.Name);
                var iv = reader.GetBonusDataPiece(global::Module.bp<string>(3063256206u), 'i', node.Name);
                var encryptedKey = reader.GetBonusDataPiece(global::Module.bl<string>(2557176690u), 'x', node.Name);
                var data = reader.GetBonusDataPiece(global::Module.bo<string>(2353309202u), 'd', node.Name);
                var key = digestData == null || iv == null || encryptedKey == null || data == null ? null
                        : Encryption.Decrypt(encryptedKey, iv, BitConverter.ToUInt32(digestData, 0), reader.Identity);
                if (key != null) {
                    Encryption.ApplyKey(data, key);
                    using (var nodeReader = new Reader(new MemoryStream(DecompressZlib(data)), true)) {
                        var decrypted = ((IKn5Reader)nodeReader).ReadNode();
                        node.Vertices = decrypted.Vertices;
                        node.Indices = decrypted.Indices;
                        node.Bones = decrypted.Bones;
                        node.VerticeWeights = decrypted.VerticeWeights;
                    }

                    reader.Decrypted = true;
                }

                foreach (var child in node.Children) {
                    ReadUserData(reader, child);
                }
            }

            public Factory() {}
        }
    }
}
