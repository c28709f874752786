// Stand-in for RhinoCommon's Rhino.Commands and Rhino.PlugIns: the bases that the host loads and runs.
namespace Rhino.Commands
{
    public enum Result
    {
        /// <summary>
        /// Only two values here; RhinoCommon's Result also has Nothing and Failure.
        /// </summary>
        Success,
        Cancel
    }

    public enum RunMode
    {
        Interactive,
        Scripted
    }

    public abstract class Command
    {
        public abstract string EnglishName { get; }

        // One for each command, kept while the host runs
        public PersistentSettings Settings { get; } = new PersistentSettings();

        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        // The host runs a command by this
        internal Result Run(RhinoDoc doc, RunMode mode)
        {
            return RunCommand(doc, mode);
        }
    }
}

namespace Rhino.PlugIns
{
    public enum LoadReturnCode
    {
        Success
    }

    public abstract class PlugIn
    {
        protected virtual LoadReturnCode OnLoad(ref string errorMessage)
        {
            return LoadReturnCode.Success;
        }

        // The host loads a plug-in by this
        internal LoadReturnCode Load(out string errorMessage)
        {
            errorMessage = string.Empty;
            return OnLoad(ref errorMessage);
        }
    }
}
