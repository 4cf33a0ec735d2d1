namespace CodeTrack.Domain
{
    /// <summary>
    /// What a trace starts or attaches to (TraceContainer.Type, the SelectTraceType command's parameter).
    /// Silverlight and WindowsApp are offered by no panel.
    /// </summary>
    public enum TraceTypes
    {
        Process,
        IIS,
        IISExpress,
        Service,
        RunningProcess,
        CoreCLR,
        /// <summary>
        /// Members number 0 to 7 in the order listed.
        /// </summary>
        Silverlight,
        WindowsApp
    }
}
