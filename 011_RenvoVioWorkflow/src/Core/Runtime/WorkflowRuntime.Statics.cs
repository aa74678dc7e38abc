using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Reflection;
using RenvoVio.Workflow.Core.License;

namespace RenvoVio.Workflow.Core.Runtime
{
    public sealed partial class WorkflowRuntime
    {
        /// <summary>
        /// Type of the global parameter that holds the code-action bookkeeping values, such as the
        /// time of the last change of the global code actions.
        /// </summary>
        public const string CodeActionsParametersTypeName = "WFE_CodeActionsParameters";

        /// <summary>
        /// Name of the global parameter (of type CodeActionsParametersTypeName) holding the time the
        /// global code actions last changed; runtimes recompile when it is newer than
        /// LastGlobalActionsCompilationTime.
        /// </summary>
        public const string CodeActionsLastChangeParameterName = "LastChange";

        private static ImmutableList<Assembly> _codeActionsAssemblies = ImmutableList<Assembly>.Empty;

        /// <summary>
        /// Assemblies registered by CodeActionsRegisterAssembly, in registration order; the code
        /// action compiler references them.
        /// </summary>
        internal static IReadOnlyList<Assembly> CodeActionsRegisteredAssemblies => _codeActionsAssemblies;

        /// <summary>
        /// Makes the types of the assembly available to code actions compiled afterwards, e.g.
        /// typeof(HttpClient).Assembly. Registering an assembly again has no effect.
        /// </summary>
        public static void CodeActionsRegisterAssembly(Assembly assembly)
        {
            if (assembly == null)
                throw new ArgumentNullException(nameof(assembly));

            ImmutableInterlocked.Update(ref _codeActionsAssemblies,
                list => list.Contains(assembly) ? list : list.Add(assembly));
        }

        /// <summary>
        /// Verifies the licence key and, when it is valid, applies its restrictions to every
        /// runtime of the process. An invalid key throws and the previous licence stays in force.
        /// </summary>
        public static void RegisterLicense(string licenseText)
        {
            Licensing.RegisterLicense(licenseText);
        }

        /// <summary>
        /// Restrictions of the registered licence, or the default (unlicensed) restrictions when
        /// none is registered; never null.
        /// </summary>
        public static IWorkflowEngineNetRestriction GetLicenseRestrictions()
        {
            return Licensing.GetLicenseRestrictions();
        }
    }
}
