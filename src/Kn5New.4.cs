/*
 * Runs preparation on the caller's thread, then three awaited Task.Run steps strictly in order,
 * reporting a message before each.
 */
using System;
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
    }
}
