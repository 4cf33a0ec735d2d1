/*
 * Exposes a settable progress value as a double.
 */
using System;

namespace CodeTrack.Common
{
	public interface IProgress
	{
		double Progress { get; set; }
	}
}
