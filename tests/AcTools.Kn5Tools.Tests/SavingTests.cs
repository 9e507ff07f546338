/*
 * Checks that saving round-trips the sample through Kn5.FromFile and reports its steps in order.
 * It also checks that texture bytes a loader skipped are copied from the file being overwritten,
 * and that a cancelled save writes nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using AcTools.Kn5File;
using Xunit;

namespace AcTools.Kn5Tools.Tests {
    public class SavingTests {
        [Fact]
        public async Task SaveAsyncWritesWhatLoadsBackAndReportsItsSteps() {
            var sample = Sample.Create();
            var folder = Directory.CreateTempSubdirectory("kn5").FullName;
            var path = Path.Combine(folder, "car.kn5");
            var progress = new ProgressList();

            await sample.SaveAsync(path, progress, CancellationToken.None);
            var empty = Kn5.Factory.CreateEmpty();
            await empty.SaveAsync(Path.Combine(folder, "empty.kn5"), null, CancellationToken.None);

            Assert.Equal(new[] { "Save KN5…", "CopyTextures", "Finishing…" }, progress);
            Assert.Equivalent(Sample.Content(sample), Sample.Content(Kn5.FromFile(path)), true);
            Assert.Equivalent(empty.RootNode, Kn5.FromFile(Path.Combine(folder, "empty.kn5")).RootNode, true);
            // Equivalent ignores order here, and the folder must hold just the two models, so
            // saving leaves no other file behind.
            Assert.Equivalent(new[] { path, Path.Combine(folder, "empty.kn5") }, Directory.GetFileSystemEntries(folder), true);
        }

        [Fact]
        public async Task TexturesWithoutBytesAreCopiedFromTheOriginalFile() {
            var (sample, path) = await Sample.Save();
            // NoBytesLoader returns null for every texture; the test expects that to load as an
            // empty array.
            var kn5 = Kn5.FromFile(path, new NoBytesLoader());
            Assert.Empty(kn5.TexturesData["paint.dds"]);

            // The model is saved over the very file it was read from, so the missing bytes can
            // only come from that file before it is replaced.
            await kn5.SaveAsync(path, null, CancellationToken.None);

            Assert.Equivalent(Sample.Content(sample), Sample.Content(Kn5.FromFile(path)), true);
        }

        [Fact]
        public async Task CancelledSaveThrowsAndWritesNothing() {
            var path = Path.Combine(Directory.CreateTempSubdirectory("kn5").FullName, "car.kn5");

            // The token is already cancelled before the call; ThrowsAnyAsync also accepts
            // TaskCanceledException.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(
                    () => Sample.Create().SaveAsync(path, null, new CancellationToken(true)));

            Assert.False(File.Exists(path));
        }

        /// <summary>
        /// Report adds on the calling thread, unlike Progress&lt;T&gt;, which posts through a
        /// context, so the list is complete once SaveAsync returns.
        /// </summary>
        private class ProgressList : List<string>, IProgress<string> {
            public void Report(string value) {
                Add(value);
            }
        }

        private class NoBytesLoader : IKn5TextureLoader {
            public void OnNewKn5(string kn5Filename) {}

            public byte[] LoadTexture(string textureName, ReadAheadBinaryReader reader, int textureSize) {
                // Skipping exactly textureSize bytes leaves the reader at the next record for the
                // rest of the load.
                reader.Skip(textureSize);
                return null;
            }
        }
    }
}
