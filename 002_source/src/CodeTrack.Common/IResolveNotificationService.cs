/*
 * Callback operations that report progress and message updates during assembly resolution.
 */
using System.ServiceModel;

namespace CodeTrack.Common
{
	public interface IResolveNotificationService
	{
		[OperationContract]
		void OnProgressChanched(double progress);
		[OperationContract]
		void OnMessageUpdated(string message);
	}
}
