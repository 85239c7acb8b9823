namespace PowerGui.AddOn.Interfaces
{
    /// <summary>
    /// Where a suspended script stands.
    /// </summary>
    public interface IScriptPosition
    {
        string FileName { get; }
        int Line { get; }
        int Column { get; }
        int Offset { get; }
    }
}
