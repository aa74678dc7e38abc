using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Text;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Emit;
using Microsoft.CodeAnalysis.Text;
using RenvoVio.Workflow.Core.Fault;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Model.Builder;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.Core.CodeActions
{
    /// <summary>
    /// Compiles the code actions of a scheme, or the global ones, with Roslyn into one assembly and
    /// registers the compiled methods in a CodeActionsInvoker. Each code action becomes one source
    /// file of the partial class {Name}Actions, with its own using directives: the default ones
    /// without its ExcludedUsings, then the scheme's common usings, then its own Usings. The
    /// assembly references the loaded assemblies, the platform ones and those registered through
    /// WorkflowRuntime.CodeActionsRegisterAssembly.
    /// </summary>
    public static class CodeActionsCompiller
    {
        /// <summary>
        /// Namespace of the generated classes; each compilation is its own assembly, so the same
        /// namespace never clashes.
        /// </summary>
        private const string CodeActionsNamespace = "RenvoVioWorkflowCodeActions";

        /// <summary>
        /// Name under which the global code actions are compiled.
        /// </summary>
        public const string GlobalCodeActionsName = "Global";

        private static readonly ConcurrentDictionary<string, MetadataReference> MetadataReferences =
            new ConcurrentDictionary<string, MetadataReference>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Using directives every code action gets unless it lists them in its ExcludedUsings.
        /// </summary>
        public static IReadOnlyList<string> DefaultUsings { get; } = new List<string>
        {
            "System",
            "System.Collections.Generic",
            "System.Linq",
            "System.Threading",
            "System.Threading.Tasks",
            "RenvoVio.Workflow.Core.Model",
            "RenvoVio.Workflow.Core.Runtime",
            "RenvoVio.Workflow.Core.Persistence"
        }.AsReadOnly();

        /// <summary>
        /// Replaces the built-in Roslyn compilation when set; it receives the generated code of
        /// every code action and the reference locations.
        /// </summary>
        public static IExternalCompiler ExternalCompiler { get; set; }

        /// <summary>
        /// Compiles without optimization and loads the assembly with its symbols and embedded
        /// source, so code actions can be stepped through in a debugger.
        /// </summary>
        public static bool DebugMode { get; set; }

        /// <summary>
        /// Compiles the local (not global) code actions of the scheme with its common usings.
        /// Throws CodeActionsCompilationException when any of them does not compile.
        /// </summary>
        public static CodeActionsInvoker CompileCodeActions(ProcessDefinition processDefinition, Guid schemeId)
        {
            if (processDefinition == null)
                throw new ArgumentNullException(nameof(processDefinition));

            var codeActions = (processDefinition.CodeActions ?? new List<CodeActionDefinition>()).Where(ca => !ca.IsGlobal).ToList();
            return CompileCodeActions(processDefinition.CodeActionsCommonUsings, codeActions, $"{processDefinition.Name}_{schemeId:N}");
        }

        /// <summary>
        /// Compiles the code actions under the name; commonUsings are ';'-separated and may be
        /// empty. Throws CodeActionsCompilationException when any of them does not compile.
        /// </summary>
        public static CodeActionsInvoker CompileCodeActions(string commonUsings, List<CodeActionDefinition> codeActions, string name)
        {
            var invoker = CompileCodeActions(commonUsings, codeActions, name, false, out var compileErrors);
            if (invoker == null || compileErrors.Any())
                throw new CodeActionsCompilationException(name, compileErrors);

            return invoker;
        }

        /// <summary>
        /// Compiles the code actions under the name; compileErrors gets the messages by code action
        /// name. With ignoreNotCompilled the code actions that compile are returned and the others
        /// left out; otherwise any error gives null.
        /// </summary>
        public static CodeActionsInvoker CompileCodeActions(string commonUsings, List<CodeActionDefinition> codeActions, string name, bool ignoreNotCompilled,
            out Dictionary<string, string> compileErrors)
        {
            compileErrors = new Dictionary<string, string>(StringComparer.Ordinal);

            var definitions = (codeActions ?? new List<CodeActionDefinition>()).Where(ca => ca != null).ToList();
            if (!definitions.Any())
                return new CodeActionsInvoker();

            var className = GetClassName(name);
            var codeItems = new List<CodeForCompillation>();
            foreach (var duplicates in definitions.GroupBy(ca => (ca.Type, ca.Name)))
            {
                if (string.IsNullOrEmpty(duplicates.Key.Name))
                {
                    AddError(compileErrors, string.Empty, "The name of a code action must be specified.");
                    continue;
                }

                if (duplicates.Count() > 1)
                {
                    AddError(compileErrors, duplicates.Key.Name, $"Code action with name '{duplicates.Key.Name}' and type '{duplicates.Key.Type}' is defined more than once.");
                    continue;
                }

                codeItems.Add(GetCodeForCompillation(duplicates.Single(), commonUsings, className, codeItems.Count));
            }

            if (compileErrors.Any() && !ignoreNotCompilled)
                return null;

            if (!codeItems.Any())
                return new CodeActionsInvoker();

            var referenceLocations = GetReferenceLocations();

            Dictionary<string, string> errors;
            var invoker = ExternalCompiler != null
                ? ExternalCompiler.Compile(codeItems, referenceLocations, DebugMode, ignoreNotCompilled, out errors)
                : Compile(codeItems, referenceLocations, className, DebugMode, ignoreNotCompilled, out errors);

            foreach (var error in errors ?? new Dictionary<string, string>())
            {
                AddError(compileErrors, error.Key, error.Value);
            }

            if (compileErrors.Any() && !ignoreNotCompilled)
                return null;

            return invoker ?? new CodeActionsInvoker();
        }

        /// <summary>
        /// Compiles the global code actions (they have no common usings); compileErrors gets the
        /// messages by code action name. With ignoreNotCompilled the invoker holds the code actions
        /// that compile; otherwise any error gives null.
        /// </summary>
        public static CodeActionsInvoker CompileGlobalCodeActions(List<CodeActionDefinition> codeActions, bool ignoreNotCompilled,
            out Dictionary<string, string> compileErrors)
        {
            return CompileCodeActions(string.Empty, codeActions, GlobalCodeActionsName, ignoreNotCompilled, out compileErrors);
        }

        #region Code generation

        /// <summary>
        /// The code action body starts on the line CodeShift (zero-based), so compiler positions
        /// are shifted back to lines of the ActionCode.
        /// </summary>
        private static CodeForCompillation GetCodeForCompillation(CodeActionDefinition codeAction, string commonUsings, string className, int index)
        {
            var usings = GetUsings(codeAction, commonUsings);

            var code = new StringBuilder();
            foreach (var @using in usings)
            {
                code.Append("using ").Append(@using).AppendLine(";");
            }

            code.AppendLine();
            code.Append("namespace ").AppendLine(CodeActionsNamespace);
            code.AppendLine("{");
            code.Append("    public static partial class ").AppendLine(className);
            code.AppendLine("    {");
            code.Append("        public static ").Append(GetMethodSignature(codeAction, GetMethodName(index))).AppendLine();
            code.AppendLine("        {");

            var codeShift = CountLines(code.ToString());

            code.AppendLine(codeAction.ActionCode ?? string.Empty);
            code.AppendLine("        }");
            code.AppendLine("    }");
            code.AppendLine("}");

            return new CodeForCompillation(code.ToString(), codeShift, codeAction);
        }

        private static List<string> GetUsings(CodeActionDefinition codeAction, string commonUsings)
        {
            var excluded = CodeActionBuilder.DeserializeUsings(codeAction.ExcludedUsings);
            var usings = DefaultUsings.Where(u => !excluded.Contains(u)).ToList();
            foreach (var @using in CodeActionBuilder.DeserializeUsings(commonUsings).Concat(CodeActionBuilder.DeserializeUsings(codeAction.Usings)))
            {
                if (!usings.Contains(@using))
                    usings.Add(@using);
            }

            return usings;
        }

        /// <summary>
        /// Parameter types are fully qualified, so excluded usings never break the signature; the
        /// parameter names are those the code action body uses.
        /// </summary>
        private static string GetMethodSignature(CodeActionDefinition codeAction, string methodName)
        {
            const string processInstance = "global::RenvoVio.Workflow.Core.Model.ProcessInstance processInstance";
            const string runtime = "global::RenvoVio.Workflow.Core.Runtime.WorkflowRuntime runtime";
            const string parameter = "string parameter";
            const string token = "global::System.Threading.CancellationToken token";

            string returnType;
            var parameters = new List<string> { processInstance, runtime };
            switch (codeAction.Type)
            {
                case CodeActionType.Action:
                    returnType = codeAction.IsAsync ? "global::System.Threading.Tasks.Task" : "void";
                    break;
                case CodeActionType.Condition:
                    returnType = codeAction.IsAsync ? "global::System.Threading.Tasks.Task<bool>" : "bool";
                    break;
                case CodeActionType.RuleCheck:
                    returnType = codeAction.IsAsync ? "global::System.Threading.Tasks.Task<bool>" : "bool";
                    parameters.Add("string identityId");
                    break;
                case CodeActionType.RuleGet:
                    returnType = codeAction.IsAsync
                        ? "global::System.Threading.Tasks.Task<global::System.Collections.Generic.IEnumerable<string>>"
                        : "global::System.Collections.Generic.IEnumerable<string>";
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(codeAction), codeAction.Type, null);
            }

            parameters.Add(parameter);
            if (codeAction.IsAsync)
                parameters.Add(token);

            return $"{(codeAction.IsAsync ? "async " : string.Empty)}{returnType} {methodName}({string.Join(", ", parameters)})";
        }

        private static string GetMethodName(int index) => $"CodeAction{index}";

        /// <summary>
        /// "My scheme-1" gives "My_scheme_1Actions"; a name starting with a digit gets a leading
        /// underscore.
        /// </summary>
        private static string GetClassName(string name)
        {
            var identifier = new string((name ?? string.Empty).Select(c => char.IsLetterOrDigit(c) || c == '_' ? c : '_').ToArray());
            if (identifier.Length == 0 || char.IsDigit(identifier[0]))
                identifier = "_" + identifier;

            return identifier + "Actions";
        }

        private static int CountLines(string text) => text.Count(c => c == '\n');

        #endregion

        #region Compilation

        /// <summary>
        /// Loaded assemblies come first, then the registered ones, then the platform assemblies;
        /// an assembly name is referenced once.
        /// </summary>
        private static List<string> GetReferenceLocations()
        {
            var locations = new List<string>();
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            void Add(string location)
            {
                if (string.IsNullOrEmpty(location) || !File.Exists(location))
                    return;

                if (names.Add(Path.GetFileNameWithoutExtension(location)))
                    locations.Add(location);
            }

            Add(typeof(ProcessInstance).Assembly.Location);

            foreach (var assembly in WorkflowRuntime.CodeActionsRegisteredAssemblies)
            {
                if (!assembly.IsDynamic)
                    Add(assembly.Location);
            }

            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (!assembly.IsDynamic)
                    Add(assembly.Location);
            }

            if (AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES") is string trustedAssemblies)
            {
                foreach (var location in trustedAssemblies.Split(Path.PathSeparator))
                {
                    Add(location);
                }
            }

            return locations;
        }

        private static MetadataReference GetMetadataReference(string location)
        {
            return MetadataReferences.GetOrAdd(location, l => MetadataReference.CreateFromFile(l));
        }

        /// <summary>
        /// Errors are taken by source file, so each code action gets its own. With
        /// ignoreNotCompilled the failing files are dropped and the rest compiled again.
        /// </summary>
        private static CodeActionsInvoker Compile(List<CodeForCompillation> codeItems, List<string> referenceLocations, string className, bool isDebug,
            bool ignoreNotCompilled, out Dictionary<string, string> compileErrors)
        {
            compileErrors = new Dictionary<string, string>(StringComparer.Ordinal);

            var parseOptions = CSharpParseOptions.Default.WithLanguageVersion(LanguageVersion.Latest);
            var sources = codeItems.Select((item, index) =>
            {
                var path = $"{className}.{GetMethodName(index)}.cs";
                var text = SourceText.From(item.Code, Encoding.UTF8);
                return (Item: item, Index: index, Text: text, Tree: CSharpSyntaxTree.ParseText(text, parseOptions, path));
            }).ToList();

            var references = referenceLocations.Select(GetMetadataReference).ToList();
            var compilationOptions = new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary,
                    optimizationLevel: isDebug ? OptimizationLevel.Debug : OptimizationLevel.Release,
                    allowUnsafe: false)
                .WithSpecificDiagnosticOptions(new Dictionary<string, ReportDiagnostic>
                {
                    { "CS1701", ReportDiagnostic.Suppress },
                    { "CS1702", ReportDiagnostic.Suppress },
                    { "CS1705", ReportDiagnostic.Suppress }
                });
            var assemblyName = $"{className}_{Guid.NewGuid():N}";

            while (sources.Any())
            {
                var compilation = CSharpCompilation.Create(assemblyName, sources.Select(s => s.Tree), references, compilationOptions);

                using (var peStream = new MemoryStream())
                using (var pdbStream = isDebug ? new MemoryStream() : null)
                {
                    EmitResult result = isDebug
                        ? compilation.Emit(peStream, pdbStream,
                            options: new EmitOptions(debugInformationFormat: DebugInformationFormat.PortablePdb),
                            embeddedTexts: sources.Select(s => EmbeddedText.FromSource(s.Tree.FilePath, s.Text)))
                        : compilation.Emit(peStream);

                    if (result.Success)
                    {
                        peStream.Seek(0, SeekOrigin.Begin);
                        pdbStream?.Seek(0, SeekOrigin.Begin);
                        var assembly = LoadAssembly(assemblyName, peStream, pdbStream);
                        return CreateInvoker(assembly, className, sources.Select(s => (s.Item, s.Index)));
                    }

                    var errors = result.Diagnostics.Where(d => d.Severity == DiagnosticSeverity.Error).ToList();
                    var failed = new HashSet<int>();
                    foreach (var error in errors)
                    {
                        var source = sources.FirstOrDefault(s => s.Tree == error.Location.SourceTree);
                        if (source.Tree == null)
                        {
                            // An error outside the generated files (a broken reference, for
                            // example) fails every code action.
                            foreach (var s in sources)
                            {
                                AddError(compileErrors, s.Item.CodeActionDefinition.Name, FormatError(error, null));
                                failed.Add(s.Index);
                            }

                            continue;
                        }

                        AddError(compileErrors, source.Item.CodeActionDefinition.Name, FormatError(error, source.Item));
                        failed.Add(source.Index);
                    }

                    if (!ignoreNotCompilled)
                        return null;

                    // Errors always belong to some file, so each round drops at least one.
                    if (!failed.Any())
                        failed.UnionWith(sources.Select(s => s.Index));

                    sources = sources.Where(s => !failed.Contains(s.Index)).ToList();
                }
            }

            return new CodeActionsInvoker();
        }

        /// <summary>
        /// The assembly is loaded in its own collectible context, so it is unloaded once the
        /// invoker that holds its methods is gone; dependencies resolve as in the loaded
        /// assemblies.
        /// </summary>
        private static Assembly LoadAssembly(string assemblyName, Stream peStream, Stream pdbStream)
        {
            var context = new AssemblyLoadContext(assemblyName, isCollectible: true);
            context.Resolving += (loadContext, name) => AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => AssemblyName.ReferenceMatchesDefinition(name, a.GetName()));
            return context.LoadFromStream(peStream, pdbStream);
        }

        private static CodeActionsInvoker CreateInvoker(Assembly assembly, string className, IEnumerable<(CodeForCompillation Item, int Index)> compiled)
        {
            var type = assembly.GetType($"{CodeActionsNamespace}.{className}", true);
            var invoker = new CodeActionsInvoker();
            foreach (var (item, index) in compiled)
            {
                var method = type.GetMethod(GetMethodName(index), BindingFlags.Public | BindingFlags.Static);
                var definition = item.CodeActionDefinition;
                invoker.Register(definition.Type, definition.IsAsync, definition.Name, method);
            }

            return invoker;
        }

        /// <summary>
        /// "Line 3, column 5: CS0103 The name 'x' does not exist in the current context", the line
        /// counted within the code action body; errors in the generated lines (a wrong using, for
        /// example) have no position.
        /// </summary>
        private static string FormatError(Diagnostic error, CodeForCompillation? item)
        {
            if (item.HasValue && error.Location.IsInSource)
            {
                var position = error.Location.GetLineSpan().StartLinePosition;
                var line = position.Line - item.Value.CodeShift;
                if (line >= 0)
                    return $"Line {line + 1}, column {position.Character + 1}: {error.Id} {error.GetMessage()}";
            }

            return $"{error.Id} {error.GetMessage()}";
        }

        private static void AddError(Dictionary<string, string> errors, string name, string error)
        {
            name ??= string.Empty;
            errors[name] = errors.TryGetValue(name, out var existing) ? existing + Environment.NewLine + error : error;
        }

        #endregion
    }
}
