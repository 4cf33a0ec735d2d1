namespace CodeTrack.UC.Collect
{
    /// <summary>
    /// The steps of the Collect view, in the order its panels stand: choose the kind of trace, describe what to trace
    /// (one panel per kind), the tracing options, then the running trace. TraceBase.Validate counts on the six
    /// kind panels coming before TraceOptions (7).
    /// </summary>
    public enum Panels
    {
        /// <summary>
        /// Each value is the panel's position in the view, so inserting a panel shifts the value of
        /// every panel after it.
        /// </summary>
        OpenOrSelectType = 0,
        ProcessTraceInfo = 1,
        IISExpressTraceInfo = 2,
        IISTraceInfo = 3,
        CoreClrTraceInfo = 4,
        ServiceTraceInfo = 5,
        RunningProcessTraceInfo = 6,
        TraceOptions = 7,
        TraceControl = 8
    }
}
