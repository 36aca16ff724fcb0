/*
 * Checks the text OperationFeedback builds for failures and cancellations. Each assertion matches
 * only a distinctive phrase with Assert.Contains, so the wording around it can change. A failure
 * message comes either from an ImageOperationException code or from an ordinary exception type
 * combined with the stage name passed beside it.
 */
using System;
using System.IO;
using TorriVel.Imager.Core;
using TorriVel.Imager.Windows;
using Xunit;

namespace TorriVel.Imager.Tests
{
    public class OperationFeedbackTests
    {
        [Theory]
        [InlineData("elevation_denied", "permission was not granted")]
        [InlineData("target_not_eligible", "disconnected, changed or is protected")]
        [InlineData("target_too_small", "The target is too small")]
        [InlineData("volume_lock_failed", "could not be locked")]
        [InlineData("source_hash_mismatch", "failed verification")]
        [InlineData("verify_failed", "read-back verification failed")]
        [InlineData("write_failed", "Writing failed")]
        [InlineData("expanded_size_mismatch", "damaged or unsuitable")]
        [InlineData("storage_full", "download disk is full")]
        [InlineData("download_http", "could not provide the file")]
        [InlineData("download_size_mismatch", "does not match the image catalogue")]
        [InlineData("download_incomplete", "download is incomplete")]
        public void EachFailureCodeHasItsMessage(string code, string message)
        {
            // The code is passed as both constructor arguments, and stage "create" and the false
            // flag stay the same in every row, so only the code varies between rows.
            Assert.Contains(message, OperationFeedback.Failure(new ImageOperationException(code, code), "create", false));
        }

        [Fact]
        public void OtherFailuresAreJudgedByKindAndStage()
        {
            // An IOException with a disk-space message and an HResult must give the same text as
            // the storage_full code, so Failure judges the exception itself and not only
            // ImageOperationException codes.
            var full = new IOException("There is not enough space on the disk.", unchecked((int)0x80070070));
            Assert.Contains("download disk is full", OperationFeedback.Failure(full, "download", false));
            Assert.Contains("timed out", OperationFeedback.Failure(new TimeoutException(), "download", false));
            // The same InvalidDataException gives different messages for "inspect" and "create",
            // so the stage argument chooses between them.
            Assert.Contains("could not be inspected", OperationFeedback.Failure(new InvalidDataException(), "inspect", false));
            Assert.Contains("could not be completed", OperationFeedback.Failure(new InvalidDataException(), "create", false));
        }

        [Fact]
        public void CancellationSaysWhatWasKept()
        {
            // A first argument of true with stage "writing" asks for the drive to be written and
            // verified again, and false with "download" says the data was kept. A third argument
            // of true with "inspect" reports the earlier selection as unchanged.
            Assert.Contains("Write and verify this USB drive again", OperationFeedback.Cancelled(true, "writing", false, false));
            Assert.Contains("Downloaded data has been kept", OperationFeedback.Cancelled(false, "download", false, false));
            Assert.Contains("previous selection is unchanged", OperationFeedback.Cancelled(false, "inspect", true, false));
        }
    }
}
