namespace processedData
{
    /// <summary>
    /// Record ids of the stack-node records; they clash with no other processedData record (StackNode is the id its reader has).
    /// </summary>
    public enum ClassId : byte
    {
        /// <summary>
        /// A record's first byte is its class id (see MethodCall.QuickPtr), so these values must
        /// not change once data using them exists.
        /// </summary>
        StackNode = 26,
        StackNodeCollection = 27,
        SamplingRootNode = 28,
    }
}
