/*
 * A read-only view of a pipeline state event's arguments through IPipelineStateInfo; each property
 * reads the wrapped arguments at access time and returns their value unchanged.
 */
using PowerGui.AddOn.Interfaces;
using Quest.PowerGUI.ScriptEditor.Shared.Debugger;

namespace PowerGui.AddOn.Impl
{
    public class PipelineStateInfo : IPipelineStateInfo
    {
        private PipelineStateInfoEventArgs _args;
        /// <summary>
        /// Internal, so only code in this assembly wraps event arguments; the reference given is
        /// kept as is.
        /// </summary>
        internal PipelineStateInfo(PipelineStateInfoEventArgs e)
        {
            _args = e;
        }


        #region IPipelineStateInfo Members

        public string ScriptFileName
        {
            get { return _args.ScriptFileName; }
        }

        public bool StopExecutionError
        {
            get { return _args.StopExecutionError; }
        }

        public int LineNumber
        {
            get { return _args.LineNumber; }
        }

        public int OffsetInLine
        {
            get { return _args.OffsetInLine; }
        }

        public string Message
        {
            get { return _args.Message; }
        }

        public string Source
        {
            get { return _args.Source; }
        }

        public string StackTrace
        {
            get { return _args.StackTrace; }
        }

        #endregion
    }
}
