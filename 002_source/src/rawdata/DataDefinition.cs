/*
 * Holds constants identifying this data format build: a version string and a UTC generation time.
 */
using System;

 namespace rawdata {
 	public static class DataDefinition {
 		public const string VersionGuid = "1x0x2x100ac648a19d8fdb726926d8cb";
 		public static readonly DateTime GenerationTimestamp = new DateTime(636452461085442139, DateTimeKind.Utc);
 	}
 }
