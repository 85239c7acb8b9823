// Stand-in for the few System.Management.Automation (PowerShell) types the add-on uses. PowerShell
// does not run on .NET Framework under Mono; these are plain holders of values, not PowerShell.
using System.Collections.Generic;

namespace System.Management.Automation
{
    public class ProgressRecord
    {
        /// <summary>
        /// Accepts a negative id and null or empty text, which PowerShell's ProgressRecord rejects
        /// with an ArgumentException.
        /// </summary>
        public ProgressRecord(int activityId, string activity, string statusDescription)
        {
            ActivityId = activityId;
            Activity = activity;
            StatusDescription = statusDescription;
        }

        public int ActivityId { get; private set; }
        public string Activity { get; private set; }
        public string StatusDescription { get; private set; }
    }

    public enum PSCredentialTypes { Default }

    public enum PSCredentialUIOptions { Default }
}

namespace System.Management.Automation.Runspaces
{
    /// <summary>Holds the session's variables.</summary>
    public class Runspace
    {
        public Runspace()
        {
            SessionStateProxy = new SessionStateProxy();
        }

        public SessionStateProxy SessionStateProxy { get; private set; }
    }

    public class SessionStateProxy
    {
        private readonly Dictionary<string, object> _variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public void SetVariable(string name, object value)
        {
            lock (_variables) _variables[name] = value;
        }

        public object GetVariable(string name)
        {
            object value;
            lock (_variables) return _variables.TryGetValue(name, out value) ? value : null;
        }
    }
}

namespace System.Management.Automation.Host
{
    public struct Size
    {
        public Size(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; set; }
        public int Height { get; set; }
    }

    public class PSHostUserInterface
    {
        public PSHostUserInterface()
        {
            RawUI = new PSHostRawUserInterface();
        }

        public PSHostRawUserInterface RawUI { get; private set; }
    }

    public class PSHostRawUserInterface
    {
        public PSHostRawUserInterface()
        {
            // Fixed at 120 by 3000 here; in PowerShell, BufferSize is abstract and supplied by
            // each host.
            BufferSize = new Size(120, 3000);
        }

        public Size BufferSize { get; set; }
    }
}
