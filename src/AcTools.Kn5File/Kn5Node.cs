using System.Collections.Generic;
using System.Numerics;

namespace AcTools.Kn5File {
    /// <summary>
    /// A node of the tree. Base nodes use Transform; meshes and skinned meshes use the rest.
    /// </summary>
    public class Kn5Node {
        public Kn5NodeClass NodeClass;
        public string Name;
        public List<Kn5Node> Children;
        public bool Active;

        public Matrix4x4 Transform;

        public bool CastShadows;
        public bool IsVisible;
        public bool IsTransparent;
        public Vertex[] Vertices;
        public ushort[] Indices;
        public uint MaterialId;
        public uint Layer;

        public float LodIn;
        public float LodOut;
        public Vector3 BoundingSphereCenter;
        public float BoundingSphereRadius;
        public bool IsRenderable;

        public Bone[] Bones;
        public VerticeWeight[] VerticeWeights;
        public byte[] MisteryBytes;

        public struct Vertex {
            public Vector3 Position;
            public Vector3 Normal;
            public Vector2 TexC;
            public Vector3 TangentU;
        }

        public class Bone {
            public string Name;
            public Matrix4x4 Transform;
        }

        public struct VerticeWeight {
            public Vector4 Indices;
            public Vector4 Weights;
        }
    }
}
