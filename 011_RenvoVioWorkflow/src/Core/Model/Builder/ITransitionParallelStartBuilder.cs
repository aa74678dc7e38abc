using System.Collections.Generic;

namespace RenvoVio.Workflow.Core.Model.Builder
{
    /// <summary>
    /// Groups three settings: thread mode (SameThread, AnotherThread, TimerQueue), subprocess
    /// naming and parameter copying, and parent process control.
    /// </summary>
    public interface ITransitionParallelStartBuilder : ITransitionBuilder, IProcessDefinitionBuilder
    {
        ITransitionParallelStartBuilder SameThread();

        ITransitionParallelStartBuilder AnotherThread();

        ITransitionParallelStartBuilder TimerQueue();

        ITransitionParallelStartBuilder SubprocessName(string name);

        ITransitionParallelStartBuilder SubprocessId(string id);

        /// <summary>
        /// GUID will be generated automatically. Parameters of subprocess will be named as parameters of parent
        /// </summary>
        ITransitionParallelStartBuilder AutoSubprocessName();

        /// <summary>
        /// Same as SubprocessName, GUID will be generated automatically
        /// </summary>
        ITransitionParallelStartBuilder AutoSubprocessId();

        ITransitionParallelStartBuilder CopyAllParameters();

        /// <summary>
        /// Parameter names are passed as a concrete List&lt;string&gt;, here and in
        /// IgnoreParameters.
        /// </summary>
        ITransitionParallelStartBuilder CopyParameters(List<string> parameters);

        ITransitionParallelStartBuilder IgnoreAllParameters();

        ITransitionParallelStartBuilder IgnoreParameters(List<string> parameters);

        ITransitionParallelStartBuilder DisableParentProcessControl();

        ITransitionParallelStartBuilder EnableParentProcessControl();
    }
}
