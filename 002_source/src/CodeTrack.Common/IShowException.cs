/*
 * Contract for showing an exception that occurred.
 */
using System;

namespace CodeTrack.Common
{
	public interface IShowException
	{

		void ShowException(Exception ex);
	}
}
