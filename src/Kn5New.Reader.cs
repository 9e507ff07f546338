/*
 * Reads KN5 model files. Each Reader wraps a file or a stream. For a file, it first checks the end
 * of the file for an appended block of named byte pieces, then rewinds so that header, texture,
 * material and node reads start from the beginning. Callers read sections in file order, and the
 * material and node readers each have a full form and a skipping form that must consume the same
 * bytes so the stream stays aligned. Modified collects several signals raised during reading, and
 * Identity is built from the containing folder name plus a verified data.bin checksum. RegisterKey
 * only passes keys on when the running executable's signing certificate matches an embedded one.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Security.Cryptography;
using AcTools.Kn5File;
using AcTools.Utils;
using AcTools.Utils.Helpers;
using JetBrains.Annotations;

namespace AcTools.Kn5Tools {
    public partial class Kn5New : IKn5 {
        private partial class Factory : IKn5Factory {
            internal sealed partial class Reader : ReadAheadBinaryReader, IKn5Reader {
                /// <summary>
                /// Set by the trailing block, by the constructors' six-character check, by empty
                /// texture slots and by negative material counts; nothing here clears it.
                /// </summary>
                internal bool Modified;
                /// <summary>
                /// Null for stream readers and for files whose trailing block fails to parse.
                /// Otherwise it is "kn5:" plus the parent folder name, with ":" and the data.bin
                /// checksum appended only after that checksum matches the stored encrypted one.
                /// </summary>
                internal string Identity;

                /// <summary>
                /// Keys have the form id:suffix:part, matching GetBonusDataPiece. Null for stream
                /// readers, since FindBonusData never runs for them, and empty when a file has no
                /// usable trailing block.
                /// </summary>
                private Dictionary<string, byte[]> _bonusData;

                /// <summary>
                /// Base64 of deflate-compressed certificate bytes, compared by the static
                /// constructor against the signer of the running executable.
                /// </summary>
                private const string SignerCertificate = "M2hi1jRoYhJcwMzEyMQkoLphsmdPVEiv51ZpnYae1f4GvGycWm0ebd95GRm5WRkMBA35gULMoSzMwmyOyc45pUkGcuK8hmaGRsaGRoYGQBAlzmtsCeQaQLnYtDQxKiEbzMjKwNzEyM8AFOdiamJkZPiW1c1orPHmXIBsq+tTkQ3/BORmGG5NNjdO0lDiXMzX+jvzEGvaFyW9vfFeh3mDdE+wRDoe0GvYlBx5K7ZDNGyZX+SWvbutbEuuX+V42nC8JULvyRxbXt87Z7/7sPA3mHCu2lVVG7ko8aCD+142iX2blq2W9zq9I3tjn8/Zjnsbkqp3Cjl3e3vlNMhMiLmVvjwsnvPlrLuOc5o0RJPvrd4Y94OtZ1dF7aNwhyA2zxTGrpLP3qzfrzz8YHdHcaraq/0aW7/tWHPqj9SPz7Wtcw+Z3sy/fCbWIucWm3p+xOW5b49P3hI6c6LcOrWol/s2rOJ86FH69pYj19qYaca3F+qZt3DNvOv0YeHTnVImtUzMjAyMi2sNqg0UgAEny8LI+J9FzEDEgM+Ah41Lm42RhbHJnIlRlJmJvcFAGKRClYXHgIuNAyjFysrOzGzgBBJkZLE2sGwQOMGySspBfNrBNnGVjz+e68xfKIwlSpoIxTwzKF4MZNsd12q4iuvYuzikXjUwjEqyuyEU9WPzy2mbT5oI/Y/+szpQyb2j6jvv22DmSZxqh5QtmNe5RIYZV+6Z/uWB7BKjF5HehvMOiGSu+cHCfjBs58JGM7XapqSo1Kd8DcckEjgytvm/vv3vz3P74sUS2zX0E2aFrH/1KeOpkMO1zI978m4Ff5v1OuJd7Qc/sQ2J9SsSp6vffrDolMWCXT6zVSfH8OszKhtG77jVIcE8o+pQiPnK6Jq0ZZKtv27dXvPub8eV8LgI3ztXXjzIP5DxRE7a8nrd999eitvfCiQUJJ3KeTJ54dyuJapM/1IKmFdO1Fdxltlc2PBt0nJJCb3fNYof4mx6L7KGOq5PywAA";

                /// <summary>
                /// Keeps the version read from the trailing block, even when it exceeds 2 and the
                /// block is then ignored.
                /// </summary>
                internal uint BonusDataVersion;

                /// <summary>
                /// Set once a protected texture or node has been decrypted.
                /// </summary>
                internal bool Decrypted;

                /// <summary>
                /// Stays null unless the static constructor's certificate check passes.
                /// </summary>
                [CanBeNull]
                private static Action<string, string> _keyHandler;

                private static void SetHandler(Action<string, string> handler) {
                    _keyHandler = handler;
                }

                /// <summary>
                /// Does nothing when no handler was set, so keys passed here are dropped when the
                /// executable's certificate didn't match.
                /// </summary>
                internal static void RegisterKey(string encodedKey, string ownerName) {
                    _keyHandler?.Invoke(encodedKey, ownerName);
                }

                /// <summary>
                /// Runs once, before Reader is first used. Any exception while reading the
                /// executable's signature, such as for an unsigned file, or any byte mismatch
                /// returns early and leaves _keyHandler null.
                /// </summary>
                static Reader() {
                    try {
                        var signer = new System.Security.Cryptography.X509Certificates.X509Certificate2(
                                System.Security.Cryptography.X509Certificates.X509Certificate.CreateFromSignedFile(MainExecutingFile.Location).Handle).RawData;
                        if (!signer.EqualsTo(DecompressDeflate(Convert.FromBase64String(SignerCertificate)))) {
                            return;
                        }
                    } catch {
                        return;
                    }

                    SetHandler(new Action<string, string>(Encryption.LoadKeys));
                }

                [CanBeNull]
                internal byte[] GetBonusDataPiece(string id, char part, string suffix) {
                    return _bonusData?.GetValueOrDefault(id + ":" + suffix + ":" + part);
                }

                /// <summary>
                /// Hashes the whole file with SHA-256 and returns the digest as cut base64; opening
                /// the file throws if it can't be read.
                /// </summary>
                [NotNull]
                private static string GetChecksum(string filename) {
                    using (var hash = SHA256.Create())
                    using (var file = File.OpenRead(filename)) {
                        return hash.ComputeHash(file).ToCutBase64();
                    }
                }

                /// <summary>
                /// The file ends with a 21-byte trailer: the marker's 13 characters, a UInt32
                /// offset of the entries, then a UInt32 version. Every return path rewinds to
                /// position 0, so the constructor's header read starts at the beginning. Exceptions
                /// from malformed data are not caught.
                /// </summary>
                private void FindBonusData(string filename) {
                    _bonusData = new Dictionary<string, byte[]>();

                    var end = "VANIR2018:PRO".Length + 8;
                    var length = Length;

                    // Files of 53 bytes or less can't hold the trailer plus any entry and are left
                    // alone; the position is still 0 at this point.
                    if (length <= end + 32) return;

                    Seek(-end, SeekOrigin.End);
                    if (new string(ReadChars("VANIR2018:PRO".Length)) != "VANIR2018:PRO") {
                        Seek(0L, SeekOrigin.Begin);
                        return;
                    }

                    var offset = ReadUInt32();
                    var version = ReadUInt32();
                    // Modified is raised as soon as the marker matches, before the version is
                    // checked.
                    Modified = true;
                    BonusDataVersion = version;

                    if (version > 2) {
                        Seek(0L, SeekOrigin.Begin);
                        return;
                    }

                    // Entries run from the stored offset up to the start of the trailer; each is a
                    // string name, a UInt32 size and that many bytes.
                    Seek(offset, SeekOrigin.Begin);
                    while (Position < length - end) {
                        var path = ReadString();
                        var size = (int)ReadUInt32();
                        var pos = Position;

                        // Names of six characters or fewer are skipped by seeking past their
                        // payload. Longer names are stored, with later duplicates overwriting
                        // earlier ones. A name whose second-to-last character is a dot ends
                        // parsing without setting Identity.
                        if (path.Length > 6) {
                            if (path[path.Length - 2] == '.') {
                                Seek(0L, SeekOrigin.Begin);
                                return;
                            }

                            _bonusData[path] = ReadBytes(size);
                        } else {
                            Seek(pos + size, SeekOrigin.Begin);
                        }
                    }

                    Identity = "kn5:" + Path.GetFileName(Path.GetDirectoryName(filename));

                    // data.bin must sit in the same folder as the model; without it Identity keeps
                    // the folder-only form.
                    var checksumFile = Path.Combine(Path.GetDirectoryName(filename) ?? "", "data.bin");
                    if (!File.Exists(checksumFile)) {
                        Seek(0L, SeekOrigin.Begin);
                        return;
                    }

                    var checksum = GetChecksum(checksumFile);
                    var piece = GetBonusDataPiece("checksum", 'e', "kn5");
                    // The stored piece is re-encoded as cut base64 and decrypted with the
                    // folder-based Identity as key; only an exact match with the fresh hash
                    // extends Identity.
                    if (piece == null || piece.Length == 0 || Encryption.DecryptData(piece.ToCutBase64(), Identity) != checksum) {
                        Seek(0L, SeekOrigin.Begin);
                        return;
                    }

                    Identity = Identity + ":" + checksum;
                    Seek(0L, SeekOrigin.Begin);
                }

                /// <summary>
                /// Unless deactivate is set, the first six characters are consumed here, so later
                /// reads start after them. Modified is raised when those characters differ from
                /// "modded".
                /// </summary>
                internal Reader([NotNull] string filename, bool deactivate = false) : base(filename, 2048) {
                    FindBonusData(filename);
                    if (!deactivate && new string(ReadChars(6)) != "modded") {
                        Modified = true;
                    }
                }

                /// <summary>
                /// The stream variant skips the trailing-block probe, so _bonusData and Identity
                /// stay null.
                /// </summary>
                internal Reader([NotNull] Stream inputStream, bool deactivate = false) : base(inputStream, 2048) {
                    if (!deactivate && new string(ReadChars(6)) != "modded") {
                        Modified = true;
                    }
                }

                [NotNull]
                private Kn5MaterialBlendMode ReadMaterialBlendMode() {
                    // Stored as one byte; an unknown value falls back to Opaque with a warning
                    // instead of throwing.
                    var value = (Kn5MaterialBlendMode)ReadByte();
                    if (Enum.IsDefined(typeof(Kn5MaterialBlendMode), value)) {
                        return value;
                    }

                    Logging.Warning($"[KN5_NEW] Wrong material blend mode: {value}");
                    return Kn5MaterialBlendMode.Opaque;
                }

                [NotNull]
                private Kn5MaterialDepthMode ReadMaterialDepthMode() {
                    // Stored as an Int32; anything outside the three known modes becomes DepthOff.
                    var value = (Kn5MaterialDepthMode)ReadInt32();
                    switch (value) {
                        case Kn5MaterialDepthMode.DepthNormal:
                        case Kn5MaterialDepthMode.DepthNoWrite:
                        case Kn5MaterialDepthMode.DepthOff:
                            return value;
                        default:
                            Logging.Warning($"[KN5_NEW] Wrong depth mode: {value}");
                            return Kn5MaterialDepthMode.DepthOff;
                    }
                }

                [NotNull]
                private Kn5NodeClass ReadNodeClass() {
                    var id = ReadInt32();
                    var value = (Kn5NodeClass)id;
                    // Zero is returned as-is even though it isn't one of the accepted classes;
                    // other unknown ids become Base.
                    if (id == 0) {
                        return value;
                    }

                    switch (value) {
                        case Kn5NodeClass.Base:
                        case Kn5NodeClass.Mesh:
                        case Kn5NodeClass.SkinnedMesh:
                            return value;
                        default:
                            Logging.Warning($"[KN5_NEW] Wrong node class: {id}");
                            return Kn5NodeClass.Base;
                    }
                }

                [NotNull]
                internal Kn5Header ReadHeader() {
                    var header = new Kn5Header {
                        Version = ReadInt32()
                    };
                    // Version 6 and above carry an extra Int32 after the version; older headers
                    // get 0.
                    header.Extra = header.Version > 5 ? ReadInt32() : 0;
                    return header;
                }

                [NotNull]
                internal Kn5Texture ReadTexture() {
                    // Type 0 marks an empty slot, with no name or length following. Any other type
                    // reads both, but only type 1 counts as active. The texture bytes themselves
                    // aren't read here, so the caller must consume Length bytes next.
                    var type = ReadInt32();
                    switch (type) {
                        case 0:
                            Modified = true;
                            return new Kn5Texture {
                                Active = false,
                                Name = "",
                                Length = 0
                            };
                        default:
                            var name = ReadString();
                            var length = ReadUInt32();

                            return new Kn5Texture {
                                Active = type == 1,
                                Name = name,
                                Length = (int)length
                            };
                    }
                }

                Kn5Material IKn5Reader.ReadMaterial() {
                    var material = new Kn5Material {
                        Name = ReadString(),
                        ShaderName = ReadString(),
                        BlendMode = ReadMaterialBlendMode(),
                        AlphaTested = ReadBoolean(),
                        DepthMode = ReadMaterialDepthMode()
                    };
                    
                    var value = ReadInt32();
                    // A negative count becomes an empty array and raises Modified instead of
                    // throwing.
                    material.ShaderProperties = new Kn5Material.ShaderProperty[Math.Max(value, 0)];
                    Modified |= value < 0;
                    for (var i = 0; i < material.ShaderProperties.Length; i++) {
                        // Each property is a string plus 40 bytes of floats (4 + 8 + 12 + 16), the
                        // same size SkipMaterial skips.
                        material.ShaderProperties[i] = new Kn5Material.ShaderProperty {
                            Name = ReadString(),
                            ValueA = ReadSingle(),
                            ValueB = ReadVector2(),
                            ValueC = ReadVector3(),
                            ValueD = ReadVector4(),
                        };
                    }

                    value = ReadInt32();
                    material.TextureMappings = new Kn5Material.TextureMapping[Math.Max(value, 0)];
                    Modified |= value < 0;
                    for (var i = 0; i < material.TextureMappings.Length; i++) {
                        material.TextureMappings[i] = new Kn5Material.TextureMapping {
                            Name = ReadString(),
                            Slot = ReadInt32(),
                            Texture = ReadString()
                        };
                    }

                    return material;
                }

                /// <summary>
                /// Must consume exactly what ReadMaterial does: two names, then 6 bytes for the
                /// blend byte, alpha-test bool and depth Int32. Negative counts make the loops run
                /// zero times, which matches ReadMaterial's clamp.
                /// </summary>
                void IKn5Reader.SkipMaterial() {
                    ReadString();
                    ReadString();
                    Skip(6);

                    var propertiesCount = ReadInt32();
                    for (var j = 0; j < propertiesCount; j++) {
                        ReadString();
                        Skip(40);
                    }

                    var texturesCount = ReadInt32();
                    for (var j = 0; j < texturesCount; j++) {
                        ReadString();
                        // Skips the slot Int32 between the mapping name and the texture name.
                        Skip(4);
                        ReadString();
                    }
                }

                [NotNull]
                Kn5Node IKn5Reader.ReadNodeHierarchy() {
                    var nclass = ReadNodeClass();
                    var name = ReadString();
                    var childrenCount = ReadInt32();
                    var active = ReadBoolean();

                    Kn5Node self = new Kn5Node {
                        NodeClass = nclass,
                        Name = name,
                        Children = new List<Kn5Node>(childrenCount),
                        Active = active
                    };

                    switch (nclass) {
                        case Kn5NodeClass.SkinnedMesh:
                            self.CastShadows = ReadBoolean();
                            self.IsVisible = ReadBoolean();
                            self.IsTransparent = ReadBoolean();
                            self.Bones = new Kn5Node.Bone[0];
                            self.Vertices = new Kn5Node.Vertex[0];
                            self.VerticeWeights = new Kn5Node.VerticeWeight[0];

                            var bonesCount = ReadUInt32();
                            // Each bone is a name plus a 64-byte matrix of 16 floats.
                            for (var i = 0; i < bonesCount; i++) {
                                ReadString();
                                Skip(64);
                            }

                            // 76 bytes per skinned vertex: 44 for position, normal, texture
                            // coordinate and tangent, plus 32 for two Vector4 weight fields. Then
                            // 2 bytes per UInt16 index.
                            Skip(76 * (int)ReadUInt32());
                            Skip(2 * (int)ReadUInt32());
                            self.Indices = new ushort[0];
                            self.MaterialId = ReadUInt32();
                            self.Layer = ReadUInt32();
                            self.MisteryBytes = ReadBytes(8);
                            self.IsRenderable = true;
                            break;
                        case Kn5NodeClass.Base:
                            self.Transform = ReadMatrix();
                            break;
                        case Kn5NodeClass.Mesh:
                            self.CastShadows = ReadBoolean();
                            self.IsVisible = ReadBoolean();
                            self.IsTransparent = ReadBoolean();
                            self.Vertices = new Kn5Node.Vertex[0];
                            self.Indices = new ushort[0];

                            // Plain mesh vertices are 44 bytes (12 + 12 + 8 + 12), with no
                            // weights.
                            Skip(44 * (int)ReadUInt32());
                            Skip(2 * (int)ReadUInt32());
                            self.MaterialId = ReadUInt32();
                            self.Layer = ReadUInt32();
                            self.LodIn = ReadSingle();
                            self.LodOut = ReadSingle();
                            self.BoundingSphereCenter = ReadVector3();
                            self.BoundingSphereRadius = ReadSingle();
                            self.IsRenderable = ReadBoolean();
                            break;
                    }

                    return self;
                }

                /// <summary>
                /// Reads one node in full, geometry included. Children only gets its capacity from
                /// the stored count and is left for the caller to fill. Class 0 matches no branch,
                /// so no body is read for it.
                /// </summary>
                Kn5Node IKn5Reader.ReadNode() {
                    var node = new Kn5Node {
                        NodeClass = ReadNodeClass(),
                        Name = ReadString(),
                        Children = new List<Kn5Node>(ReadInt32()),
                        Active = ReadBoolean()
                    };

                    var skinned = node.NodeClass == Kn5NodeClass.SkinnedMesh;
                    if (node.NodeClass == Kn5NodeClass.Base) {
                        node.Transform = ReadMatrix();
                    } else if (node.NodeClass == Kn5NodeClass.Mesh || skinned) {
                        node.CastShadows = ReadBoolean();
                        node.IsVisible = ReadBoolean();
                        node.IsTransparent = ReadBoolean();

                        if (skinned) {
                            node.Bones = new Kn5Node.Bone[ReadInt32()];
                            for (var i = 0; i < node.Bones.Length; i++) {
                                node.Bones[i] = new Kn5Node.Bone {
                                    Name = ReadString(),
                                    Transform = ReadMatrix()
                                };
                            }
                        }

                        node.Vertices = new Kn5Node.Vertex[ReadInt32()];
                        // Non-skinned meshes leave VerticeWeights null, whereas ReadNodeHierarchy
                        // gives skinned nodes an empty array.
                        node.VerticeWeights = skinned ? new Kn5Node.VerticeWeight[node.Vertices.Length] : null;
                        // Weights follow each vertex's own fields, so both arrays must be filled
                        // in the same loop to keep the stream aligned.
                        for (var i = 0; i < node.Vertices.Length; i++) {
                            node.Vertices[i] = new Kn5Node.Vertex {
                                Position = ReadVector3(),
                                Normal = ReadVector3(),
                                TexC = ReadVector2(),
                                TangentU = ReadVector3()
                            };

                            if (skinned) {
                                node.VerticeWeights[i] = new Kn5Node.VerticeWeight {
                                    Indices = ReadVector4(),
                                    Weights = ReadVector4()
                                };
                            }
                        }

                        node.Indices = new ushort[ReadInt32()];
                        for (var i = 0; i < node.Indices.Length; i++) {
                            node.Indices[i] = ReadUInt16();
                        }

                        node.MaterialId = ReadUInt32();
                        node.Layer = ReadUInt32();
                        // Skinned meshes end with 8 raw bytes and are always renderable. Plain
                        // meshes instead store a LOD range, a bounding sphere and a renderable
                        // flag.
                        if (skinned) {
                            node.MisteryBytes = ReadBytes(8);
                            node.IsRenderable = true;
                        } else {
                            node.LodIn = ReadSingle();
                            node.LodOut = ReadSingle();
                            node.BoundingSphereCenter = ReadVector3();
                            node.BoundingSphereRadius = ReadSingle();
                            node.IsRenderable = ReadBoolean();
                        }
                    }

                    return node;
                }
            }
        }
    }
}
