using System;
using System.IO;
using System.Numerics;
using System.Text;
using JetBrains.Annotations;

namespace AcTools.Kn5File {
    /// <summary>
    /// A binary reader over a file or a stream, read ahead through a buffer of the given size.
    /// Strings are an int32 byte count followed by UTF-8 bytes.
    /// </summary>
    public class ReadAheadBinaryReader : BinaryReader {
        public ReadAheadBinaryReader([NotNull] string filename, int bufferSize)
                : base(new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize)) {}

        public ReadAheadBinaryReader([NotNull] Stream stream, int bufferSize) : base(new BufferedStream(stream, bufferSize)) {}

        public long Length => BaseStream.Length;

        public long Position => BaseStream.Position;

        public long Seek(long offset, SeekOrigin origin) {
            return BaseStream.Seek(offset, origin);
        }

        /// <summary>
        /// Seeks past the bytes, or reads past them where the stream can't seek.
        /// </summary>
        public void Skip(int count) {
            if (BaseStream.CanSeek) {
                BaseStream.Seek(count, SeekOrigin.Current);
            } else {
                CopyTo(Stream.Null, count);
            }
        }

        public void CopyTo([NotNull] Stream destination, int count) {
            var buffer = new byte[Math.Min(count, 81920)];
            while (count > 0) {
                var read = BaseStream.Read(buffer, 0, Math.Min(buffer.Length, count));
                if (read == 0) {
                    throw new EndOfStreamException();
                }

                destination.Write(buffer, 0, read);
                count -= read;
            }
        }

        public override string ReadString() {
            return Encoding.UTF8.GetString(ReadBytes(ReadInt32()));
        }

        public Vector2 ReadVector2() {
            return new Vector2(ReadSingle(), ReadSingle());
        }

        public Vector3 ReadVector3() {
            return new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
        }

        public Vector4 ReadVector4() {
            return new Vector4(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
        }

        public Matrix4x4 ReadMatrix() {
            return new Matrix4x4(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle(),
                    ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle(),
                    ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle(),
                    ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
        }
    }
}
