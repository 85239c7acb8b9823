namespace PowerGui.AddOn.Interfaces
{
    /// <summary>
    /// Implemented by the host program that loads the add-on.
    /// </summary>
    public interface IPowerGui
    {
        /// <summary>The folder that holds the add-on and its data files.</summary>
        string InstallPath { get; }
        IDebugger Debugger { get; }
    }
}
