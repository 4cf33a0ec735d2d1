/*
 * Holds a constant identifier string and a UTC DateTime built from a fixed tick count, both
 * static.
 */
using System;
using System.Runtime.CompilerServices;
using CodeTrack.Common;

namespace processedData {
	public static class DataDefinition {
		public const string VersionGuid = "1x0x2x100aca4dcc990a334fa1844e8b";
		public static readonly DateTime GenerationTimestamp = new DateTime(636452461086184179L, DateTimeKind.Utc);
	}
}
