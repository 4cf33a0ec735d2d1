/*
 * Tells whether a deferred class id comes from a type token or a function token.
 */
namespace rawdata {
	public enum DeferredClassIdSource : byte {TypeDefToken = 1, FunctionDefToken = 2}
}
