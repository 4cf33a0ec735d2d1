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
        public void Cancel_CancelsTheTokenAndRaisesCancelled()
        {
            var interaction = new Interaction();
            int raised = 0;
            interaction.Cancelled += (s, e) => raised++;

            interaction.Cancel();

            Assert.True(interaction.CancellationToken.IsCancellationRequested);
            Assert.Equal(1, raised);
        }

        [Fact]
        public void ResetCancel_GivesAnUncancelledTokenAfterACancel()
        {
            var interaction = new Interaction();
            interaction.Cancel();

            interaction.ResetCancel();

            Assert.False(interaction.CancellationToken.IsCancellationRequested);
        }

        [Fact]
        public void ShowProgress_MakesTheContentAProgressWithTitleAndStatus()
        {
            // what the PreProcessor does with the interaction it is given
            var interaction = new Interaction { Content = "Please wait" };

            interaction.ShowProgress();

            Assert.IsType<WaitProgressInfo>(interaction.Content);
            var progress = (IProgress)interaction.Content;
            progress.Progress = 0.5;
            ((IStatus)interaction.Content).Status = "step";
            Assert.Equal("Please wait", ((ITitle)interaction.Content).Title);
            Assert.Equal(0.5, ((WaitProgressInfo)interaction.Content).Progress);
            Assert.Equal("step", ((WaitProgressInfo)interaction.Content).Status);
        }

        [Fact]
        public void ShowProgress_KeepsAProgressContent()
        {
            var info = new WaitProgressInfo { Title = "Reading" };
            var interaction = new Interaction { Content = info };

            interaction.ShowProgress();

            Assert.Same(info, interaction.Content);
        }

        [Fact]
        public void Init_ClearsContentButtonsAndActions()
        {
            var interaction = new Interaction
            {
                Content = "x",
                ShowOk = true,
                ShowYesNo = true,
                ShowCancel = true,
                CanCancel = true,
                OnOk = () => { },
                OnYes = () => { }
            };
            interaction.Cancel();

            interaction.Init();

            Assert.Null(interaction.Content);
            Assert.False(interaction.ShowOk);
            Assert.False(interaction.ShowYesNo);
            Assert.False(interaction.ShowCancel);
            Assert.False(interaction.CanCancel);
            Assert.Null(interaction.OnOk);
            Assert.Null(interaction.OnYes);
            Assert.False(interaction.CancellationToken.IsCancellationRequested);
        }

        [Fact]
        public void PropertyChanges_AreNotified()
        {
            var interaction = new Interaction();
            string changed = null;
            interaction.PropertyChanged += (s, e) => changed = e.PropertyName;

            interaction.YesText = "Donate";

            Assert.Equal("YesText", changed);
            Assert.Equal("Donate", ((IInteraction)interaction).YesText);
        }
    }
}
