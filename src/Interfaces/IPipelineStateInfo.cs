namespace PowerGui.AddOn.Interfaces
{
    /// <summary>
    /// Where and why a script failed.
    /// </summary>
    public interface IPipelineStateInfo
    {
        string ScriptFileName { get; }
        bool StopExecutionError { get; }
        int LineNumber { get; }
        int OffsetInLine { get; }
        string Message { get; }
        string Source { get; }
        string StackTrace { get; }
    }
}
