/*
 * Contract for a dialog interaction: its content, which buttons show (Cancel, Ok, Yes/No), a
 * callback for each choice, and cancellation through Cancel, the Cancelled event and a
 * CancellationToken, alongside ResetCancel and a progress mode.
 */
using System;
using System.Threading;


namespace CodeTrack.Common
{
	public interface IInteraction
	{

        event EventHandler Cancelled;

        object Content { get; set; }

        CancellationToken CancellationToken { get; }

        /// <summary>
        /// Resets the cancel.
        /// </summary>
        void ResetCancel();

		bool CanCancel { get; set; }

		bool CloseOnCancel { get; set; }

		void Cancel();

		bool ShowCancel { get; set; }

		bool ShowOk { get; set; }

		bool ShowYesNo { get; set; }

		void ShowProgress();

		string YesText { get; }
		string NoText { get; set; }

		Action OnYes { get; set; }
		Action OnNo { get; set; }
		Action OnOk { get; set; }
		Action OnCancel { get; set; }



		void Init();
	}
}
