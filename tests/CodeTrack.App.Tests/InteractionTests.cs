using System;
using CodeTrack;
using CodeTrack.Common;
using CodeTrack.Dialogs;
using Xunit;

namespace CodeTrack.App.Tests
{
    /// <summary>
    /// The dialog model that the program and the PreProcessor share (IInteraction).
    /// </summary>
    public class InteractionTests
    {
        [Fact]
        public void Cancel_CancelsTheTokenUntilReset()
        {
            var interaction = new Interaction();
            int raised = 0;
            interaction.Cancelled += (s, e) => raised++;

            interaction.Cancel();

            // A single Cancel both cancels the token and raises Cancelled once.
            Assert.True(interaction.CancellationToken.IsCancellationRequested);
            Assert.Equal(1, raised);

            // the next job (a PreProcessor run, a Store) starts with a fresh token
            interaction.ResetCancel();
            // After ResetCancel the token reports no cancellation.
            Assert.False(interaction.CancellationToken.IsCancellationRequested);
        }


        [Fact]
        public void ShowProgress_MakesTheContentAProgressWithTitleAndStatus()
        {
            // what the PreProcessor does with the interaction it is given
            var interaction = new Interaction { Content = "Please wait" };

            // The string that was in Content becomes the progress's Title.
            interaction.ShowProgress();

            Assert.IsType<WaitProgressInfo>(interaction.Content);
            // The one WaitProgressInfo object is set through IProgress and IStatus and read back
            // through ITitle and its own properties.
            var progress = (IProgress)interaction.Content;
            progress.Progress = 0.5;
            ((IStatus)interaction.Content).Status = "step";
            Assert.Equal("Please wait", ((ITitle)interaction.Content).Title);
            Assert.Equal(0.5, ((WaitProgressInfo)interaction.Content).Progress);
            Assert.Equal("step", ((WaitProgressInfo)interaction.Content).Status);
        }
    }
}
