using System.Numerics;

namespace AcTools.Kn5File {
    public class Kn5Material {
        public string Name;
        public string ShaderName;
        public Kn5MaterialBlendMode BlendMode;
        public bool AlphaTested;
        public Kn5MaterialDepthMode DepthMode;
        public ShaderProperty[] ShaderProperties;
        public TextureMapping[] TextureMappings;

        public class ShaderProperty {
            public string Name;
            public float ValueA;
            public Vector2 ValueB;
            public Vector3 ValueC;
            public Vector4 ValueD;
        }

        public class TextureMapping {
            public string Name;
            public int Slot;
            public string Texture;
        }
    }
}
