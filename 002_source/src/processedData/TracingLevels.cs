/*
 * Byte copy of the TracingLevelTypes values, without the DeepTracing alias.
 */
using CodeTrack.Common;

namespace processedData{
	public enum TracingLevels : byte {
		Sampling = (byte)TracingLevelTypes.Sampling,
		Tracing=(byte)TracingLevelTypes.Tracing,
		DeepTrace = (byte)TracingLevelTypes.DeepTrace
	}
}
