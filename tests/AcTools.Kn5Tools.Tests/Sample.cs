/*
 * Builds one in-memory model that the loading, saving and protection tests share. Most fields are
 * set away from their defaults, so a field that saving or loading drops makes a comparison fail.
 * Save writes a fresh copy into its own temp folder, and Content picks the parts that loading
 * restores for Assert.Equivalent.
 */
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using AcTools.Kn5File;

namespace AcTools.Kn5Tools.Tests {
    /// <summary>
    /// A small model made in code: two textures, two materials, a base, a mesh and a skinned mesh.
    /// </summary>
    internal static class Sample {
        public static Kn5New Create() {
            var kn5 = (Kn5New)Kn5.Factory.CreateEmpty();
            kn5.Header = new Kn5Header { Version = 6, Extra = 3 };
            // Each Length equals the byte count of its entry in TexturesData below: 3 for
            // paint.dds and 2 for glass.dds.
            kn5.Textures = new Dictionary<string, Kn5Texture> {
                ["paint.dds"] = new Kn5Texture { Name = "paint.dds", Active = true, Length = 3 },
                ["glass.dds"] = new Kn5Texture { Name = "glass.dds", Active = false, Length = 2 }
            };
            kn5.TexturesData = new Dictionary<string, byte[]> {
                ["paint.dds"] = new byte[] { 1, 2, 3 },
                ["glass.dds"] = new byte[] { 4, 5 }
            };
            // paint covers blend mode, depth mode, a shader property with all four value kinds,
            // and a texture mapping to paint.dds; plain keeps the rest at defaults.
            kn5.Materials = new Dictionary<string, Kn5Material> {
                ["paint"] = new Kn5Material {
                    Name = "paint", ShaderName = "shader", BlendMode = Kn5MaterialBlendMode.AlphaBlend, AlphaTested = true,
                    DepthMode = Kn5MaterialDepthMode.DepthNoWrite,
                    ShaderProperties = new[] {
                        new Kn5Material.ShaderProperty { Name = "gloss", ValueA = 0.5f, ValueB = Vector2.One, ValueC = Vector3.UnitY, ValueD = Vector4.UnitW }
                    },
                    TextureMappings = new[] { new Kn5Material.TextureMapping { Name = "diffuse", Slot = 1, Texture = "paint.dds" } }
                },
                ["plain"] = new Kn5Material { Name = "plain", ShaderName = "flat" }
            };

            // Both meshes share these two vertices, so every index below must be 0 or 1.
            var vertices = new[] {
                new Kn5Node.Vertex { Position = Vector3.UnitX, Normal = Vector3.UnitY, TexC = Vector2.UnitX, TangentU = Vector3.UnitZ },
                new Kn5Node.Vertex { Position = Vector3.One, Normal = Vector3.UnitZ, TexC = Vector2.One, TangentU = Vector3.UnitX }
            };
            // Child 0, named body, is the node ProtectionTests strips and then restores from
            // protected records.
            kn5.RootNode.Children.Add(new Kn5Node {
                NodeClass = Kn5NodeClass.Mesh, Name = "body", Children = new List<Kn5Node>(), Active = true, CastShadows = true,
                IsVisible = true, Vertices = vertices, Indices = new ushort[] { 0, 1, 1 }, MaterialId = 1, Layer = 2,
                LodIn = 1, LodOut = 200, BoundingSphereCenter = Vector3.One, BoundingSphereRadius = 4, IsRenderable = true
            });
            // The skinned mesh has one weight entry per vertex, matching the two vertices.
            kn5.RootNode.Children.Add(new Kn5Node {
                NodeClass = Kn5NodeClass.SkinnedMesh, Name = "driver", Children = new List<Kn5Node>(), IsTransparent = true,
                Bones = new[] { new Kn5Node.Bone { Name = "arm", Transform = Matrix4x4.CreateScale(2) } },
                Vertices = vertices, Indices = new ushort[] { 1, 0 },
                VerticeWeights = new[] {
                    new Kn5Node.VerticeWeight { Indices = Vector4.Zero, Weights = Vector4.UnitX },
                    new Kn5Node.VerticeWeight { Indices = Vector4.One, Weights = Vector4.UnitY }
                },
                MaterialId = 0, Layer = 1, MisteryBytes = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, IsRenderable = true
            });
            return kn5;
        }

        /// <summary>
        /// Saves a new sample to car.kn5 in a new folder, or to the path given.
        /// </summary>
        public static async Task<(Kn5New Sample, string Path)> Save(string path = null) {
            var sample = Create();
            // Without a path, each call creates a new temp subdirectory, so tests never share a
            // file, a data.bin or an owner taken from the folder.
            path = path ?? System.IO.Path.Combine(Directory.CreateTempSubdirectory("kn5").FullName, "car.kn5");
            await sample.SaveAsync(path, null, CancellationToken.None);
            return (sample, path);
        }

        /// <summary>
        /// What loading reads, for Assert.Equivalent.
        /// </summary>
        public static object Content(IKn5 kn5) {
            // Members outside these five, such as GenericProvider, are left out of the comparison.
            return new { kn5.Header, kn5.Textures, kn5.TexturesData, kn5.Materials, kn5.RootNode };
        }
    }
}
