/*
 * Turns workflow expression text into async C# delegates taking a process instance, using Roslyn
 * scripting. Text first passes through PrepareExpression, which rewrites word operators and
 * @parameter references into C#. GetFunction then compiles it with the imports gathered in the
 * static constructor and through RegisterAssembly. For a process definition, Compile selects
 * transitions, builds their text, compiles them in parallel and hands a dictionary keyed by
 * transition name to an invoker, while CompileExpression serves single expressions for
 * ExpressionManager.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.Scripting;
using RenvoVio.Workflow.Core.Model;

namespace RenvoVio.Workflow.Core.CodeActions;

public class ExpressionsCompilerOptions
{
    /// <summary>
    /// Sets how many transitions CreateExpressionsInvoker compiles at once; Forced compiles one at
    /// a time and collects garbage after each script.
    /// </summary>
    public int DegreeOfParallelism { get; set; } = Environment.ProcessorCount;
    public static ExpressionsCompilerOptions Default { get; } = new ExpressionsCompilerOptions();
    public static ExpressionsCompilerOptions Forced { get; } = new ExpressionsCompilerOptions { DegreeOfParallelism = 1, ForceGarbageCollection = true };
    public bool ForceGarbageCollection { get; set; }
}

public static class ExpressionsCompiler
{
    /// <summary>
    /// Read at each compile, so a change affects only later compiles.
    /// </summary>
    public static ExpressionsCompilerOptions Options { get; set; } = ExpressionsCompilerOptions.Default;

    
    private static readonly MatchEvaluator _parameterRegexAsyncEvaluator = delegate(Match match) {
        bool flag = !string.IsNullOrEmpty(match.Groups["Format"].Value);
        return flag ? $"((await processInstance.GetParameterAsync<dynamic>(\"{match.Groups["ParameterName"]}\")).ToString(\"{match.Groups["Format"].Value.Replace("\\(", "(").Replace("\\)", ")")}\"))" : $"(await processInstance.GetParameterAsync<dynamic>(\"{match.Groups["ParameterName"]}\"))";
    };    
    
    /// <summary>
    /// These operator patterns need a space or closing bracket before the word and a space, opening
    /// bracket or @ after it, so the = inside == or the or at the start of a word like order is
    /// left alone.
    /// </summary>
    private static readonly Regex _equalRegex = new Regex("(\\s|\\)|\\]|\\})(=)(\\s|\\(|\\[|\\{|@)", RegexOptions.Compiled);

    private static readonly Regex _andRegex = new Regex("(\\s|\\)|\\]|\\})(and)(\\s|\\(|\\[|\\{|@)", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    
    private static readonly Regex _orRegex = new Regex("(\\s|\\)|\\]|\\})(or)(\\s|\\(|\\[|\\{|@)", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private static readonly Regex _notRegex = new Regex("(\\s|^|\\()(not)(\\s|\\(|@)", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private static readonly Regex _notEqualRegex = new Regex("(.)(<>)(.)", RegexOptions.Compiled);

    /// <summary>
    /// Matches the two-character text backslash-n when not preceded by backslash-r;
    /// PrepareExpression turns it into a real line break.
    /// </summary>
    private static readonly Regex _crRegex = new Regex("(?<!\\\\r)\\\\n", RegexOptions.Compiled);

    private static ImmutableList<string> AdditionalNamespaces = ImmutableList<string>.Empty;
    public static bool CompilationEnable { get; set; }

    /// <summary>
    /// Fills the import list with namespaces beginning with System from the core library and LINQ
    /// assemblies, and with RenvoVio from this assembly, scanning types in parallel.
    /// </summary>
    static ExpressionsCompiler()
    {
        CompilationEnable = true;
        Func<Assembly, string, List<string>> func = (System.Func<Assembly, string, List<string>>) ((a, s) => a.GetTypes().AsParallel().WithDegreeOfParallelism(Environment.ProcessorCount).Where((Type t) => t.Namespace?.StartsWith(s) == true).Select<Type, string>((Func<Type, string>) (t => t.Namespace)).Distinct<string>().ToList<string>());
        AdditionalNamespaces = AdditionalNamespaces.AddRange(func(typeof (string).Assembly, "System"));
        AdditionalNamespaces = AdditionalNamespaces.AddRange(func(Assembly.GetExecutingAssembly(), "RenvoVio"));
        AdditionalNamespaces = AdditionalNamespaces.AddRange(func(typeof (Enumerable).Assembly, "System"));
    }

    /// <summary>
    /// Adds the namespaces of all the assembly's types; only scripts compiled afterwards see them,
    /// since GetFunction reads the list at each call.
    /// </summary>
    public static void RegisterAssembly(Assembly assembly)
    {
        AdditionalNamespaces = AdditionalNamespaces.AddRange(assembly.GetTypes().Select<Type, string>((Func<Type, string>) (t => t.Namespace)).Distinct<string>().ToList<string>());
    }

    /// <summary>
    /// Compiles the prepared expression so that a compile error surfaces as an exception; the
    /// delegate itself is discarded.
    /// </summary>
    internal static void TestExpressionCompile<TReturn>(string expression)
    {
        string namespacePostfix = $"Expressions_Test_{Guid.NewGuid():N}";
        Func<ProcessInstance, Task<TReturn>> function = GetFunction<TReturn>(ExpressionsInvoker.FunctionNameStatic, namespacePostfix, PrepareExpression(expression));
    }

    public static ExpressionsInvoker CompileExpressions(ProcessDefinition processDefinition)
    {
        // Conditions compile to bool and any compile failure throws, while subprocess names
        // compile to string and a failure falls back to the text itself.
        return Compile<ExpressionsInvoker, bool>(processDefinition, (TransitionDefinition transition) => transition.Conditions.Any((ConditionDefinition c) => c.Type == ConditionType.Expression), GetExpressionString, false);
    }

    public static SubprocessNameGetterInvoker CompileSubprocessNameGetters(ProcessDefinition processDefinition)
    {
        return Compile<SubprocessNameGetterInvoker, string>(processDefinition, (TransitionDefinition transition) => !string.IsNullOrWhiteSpace(transition.SubprocessName), GetSubprocessNameGetterSting, true);
    }

    private static TInvoker Compile<TInvoker, TResult>(ProcessDefinition processDefinition, Func<TransitionDefinition, bool> transitionSelector, Func<TransitionDefinition, string> functionStringGetter, bool ignoreExceptions) where TInvoker : FunctionInvoker<TResult>, new()
    {
        // With compilation disabled, or when no transition is selected, an empty invoker is
        // returned.
        if (!CompilationEnable)
            return new TInvoker();

        List<TransitionDefinition> list = processDefinition.Transitions.Where(transitionSelector).ToList();
        if (!list.Any())
            return new TInvoker();
        
        string namespacePostfix = $"{"TInvoker"}_{processDefinition.Name}_{processDefinition.Id:N}";
        return CreateExpressionsInvoker<TInvoker, TResult>(namespacePostfix, processDefinition.Name, list, functionStringGetter, ignoreExceptions);
    }

    private static TInvoker CreateExpressionsInvoker<TInvoker, TResult>(string namespacePostfix, string schemeCode, List<TransitionDefinition> transitions, Func<TransitionDefinition, string> functionStringGetter, bool ignoreExceptions) where TInvoker : FunctionInvoker<TResult>, new()
    {
        TInvoker invoker = new TInvoker();
        // Each PLINQ partition adds into its own immutable dictionary from the empty seed, and the
        // partial dictionaries are merged with AddRange. Transition names are the keys, so two
        // selected transitions with the same name make Add or AddRange throw, and PLINQ surfaces
        // exceptions from the delegate inside an AggregateException.
        ImmutableDictionary<string, Func<ProcessInstance, Task<TResult>>> immutableDictionary = transitions.AsParallel().WithDegreeOfParallelism(Options.DegreeOfParallelism).Aggregate(ImmutableDictionary<string, Func<ProcessInstance, Task<TResult>>>.Empty, delegate(ImmutableDictionary<string, Func<ProcessInstance, Task<TResult>>> compiledFunctions, TransitionDefinition transition)
        {
            string functionString = functionStringGetter(transition)?.Trim();
            // Transitions whose text is null or empty after trimming get no function.
            if (string.IsNullOrEmpty(functionString))
            {
                return compiledFunctions;
            }

            Func<ProcessInstance, Task<TResult>> value;
            try
            {
                value = GetFunction<TResult>(invoker.FunctionName, namespacePostfix, functionString, transition.Name, schemeCode);
            }
            catch (Exception innerException)
            {
                if (ignoreExceptions)
                {
                    // Converts the text itself to TResult; a subprocess name that isn't valid C#,
                    // such as plain words, comes back as the prepared text, while converting such
                    // text to bool throws when invoked.
                    value = async (ProcessInstance processInstance) => (TResult)Convert.ChangeType(functionString, typeof(TResult));
                }
                else
                {
                    string message = "Unable to compile " + invoker.FunctionName + (string.IsNullOrEmpty(transition.Name) ? string.Empty : (" in transition " + transition.Name)) + (string.IsNullOrEmpty(schemeCode) ? string.Empty : (" in scheme " + schemeCode)) + ".";
                    throw new Exception(message, innerException);
                }
            }

            return compiledFunctions.Add(transition.Name, value);
        }, (ImmutableDictionary<string, Func<ProcessInstance, Task<TResult>>> compiledFunctions1, ImmutableDictionary<string, Func<ProcessInstance, Task<TResult>>> compiledFunctions2) => compiledFunctions1.AddRange(compiledFunctions2), (ImmutableDictionary<string, Func<ProcessInstance, Task<TResult>>> compiledFunctions) => compiledFunctions);
        invoker.RegisterFunctions(immutableDictionary);
        return invoker;
    }

    internal static Func<ProcessInstance, Task<TResult>> CompileExpression<TResult>(ProcessDefinition processDefinition, Func<string, string> prepareFunction, string expressionString, bool ignoreExceptions, string functionName)
    {
        // This null is what ExpressionManager caches as an entry that was not compiled.
        if (!CompilationEnable)
        {
            return null;
        }

        expressionString = prepareFunction(expressionString).Trim();
        string namespacePostfix = $"{processDefinition.Name}_{processDefinition.Id:N}";
        return GetExpression<TResult>(expressionString, namespacePostfix, processDefinition.Name, functionName, ignoreExceptions);
    }

    internal static Func<ProcessInstance, Task<TResult>> GetExpression<TResult>(string expressionString, string namespacePostfix, string schemeCode, string functionName, bool ignoreExceptions)
    {
        // Text that is empty after trimming also yields null, with no compile attempt.
        string functionString = expressionString.Trim();
        if (string.IsNullOrEmpty(functionString))
        {
            return null;
        }

        try
        {
            return GetFunction<TResult>(functionName, namespacePostfix, functionString, string.Empty, schemeCode);
        }
        catch (Exception innerException)
        {
            if (ignoreExceptions)
            {
                return async (ProcessInstance processInstance) => (TResult)Convert.ChangeType(functionString, typeof(TResult));
            }
            string message = "Unable to compile expression: " + expressionString;
            throw new Exception(message, innerException);
        }
    }

    private static Func<ProcessInstance, Task<TResult>> GetFunction<TResult>(string functionName, string namespacePostfix, string expression, string transitionName = null, string schemeCode = null)
    {
        // References the assembly holding ProcessInstance and imports every collected namespace,
        // so scripts can use those types unqualified.
        ScriptOptions scriptOptions = ScriptOptions.Default.AddReferences(typeof(ProcessInstance).Assembly).AddImports(AdditionalNamespaces.ToArray());
        // The expression becomes the body of an async lambda, so it must be a single C# expression
        // and may use await, as the rewritten parameter calls do.
        string code = "async (processInstance) => " + expression;
        // Evaluating the script yields the lambda itself as a typed delegate; .Result blocks until
        // Roslyn finishes and rethrows a compile error wrapped in AggregateException, which
        // callers catch as Exception.
        Func<ProcessInstance, Task<TResult>> result = CSharpScript.EvaluateAsync<Func<ProcessInstance, Task<TResult>>>(code, scriptOptions).Result;
        if (Options.ForceGarbageCollection)
        {
            GC.Collect();
        }

        return result;
    }

    private static string GetExpressionString(TransitionDefinition transitionDefinition)
    {
        // Only expression conditions with text count. An inverted condition @A > 1 and a condition
        // @B with ResultOnPreExecution set, joined with And, give (!(@A >
        // 1))&&(processInstance.IsPreExecution ? value : (@B)), where value is the stored result.
        List<string> list = transitionDefinition.Conditions.Where(c => c.Type == ConditionType.Expression && !string.IsNullOrEmpty(c.Expression)).Select(delegate(ConditionDefinition c) {
            string text = c.Expression;
            if (c.ConditionInversion)
            {
                text = "!(" + text + ")";
            }

            return (!c.ResultOnPreExecution.HasValue) ? text : ("processInstance.IsPreExecution ? " + c.ResultOnPreExecution.Value.ToLowerCaseString() + " : (" + text + ")");
        }).ToList();
        if (!list.Any())
        {
            return null;
        }

        string text2 = null;
        // A single condition is used as is whatever the concatenation type. Several are each
        // wrapped in parentheses and joined with && or ||, and any other concatenation type leaves
        // null, so the transition gets no function.
        text2 = ((list.Count > 1) ? ((transitionDefinition.ConditionsConcatenationType == ConcatenationType.And) ? ("(" + string.Join(")&&(", list) + ")") : ((transitionDefinition.ConditionsConcatenationType != ConcatenationType.Or) ? text2 : ("(" + string.Join(")||(", list) + ")"))) : list.First());
        if (text2 == null)
        {
            return null;
        }

        return PrepareExpression(text2);
    }

    private static string GetSubprocessNameGetterSting(TransitionDefinition transitionDefinition)
    {
        return PrepareExpression(transitionDefinition.SubprocessName);
    }

    internal static string PrepareExpression(string combinedExpression)
    {
        string input = combinedExpression;
        input = _crRegex.Replace(input, "\r\n");
        input = _equalRegex.Replace(input, "$1==$3");
        input = _andRegex.Replace(input, "$1&&$3");
        input = _orRegex.Replace(input, "$1||$3");
        input = _notRegex.Replace(input, "$1!$3");
        input = _notEqualRegex.Replace(input, "$1!=$3");
        // Parameter references are @Name or @Name.Sub, or @(…) which also allows spaces in the
        // name. A colon not followed by @ starts a format, which ends at the closing bracket, or
        // without brackets at whitespace, a bracket or a quote. A match running past one second
        // throws RegexMatchTimeoutException.
        input = Regex.Replace(input, "(?<FindParameter>(?<MaybeWithBracket>@\\()|(?<WithoutBracket>(?<=[^\\w]|^|\\\\n)@))(?<ParameterName>(?(MaybeWithBracket)[\\w ]+(\\.[\\w ]+)*|\\w+(\\.\\w+)*))((?<MaybeExistsFormat>:(?!\\s*@))|())(?<Format>(?(MaybeExistsFormat)(?(MaybeWithBracket)([^\"'()]|(?<=\\\\)(\\(|\\)|\\\"|'))*|[^\\(\\)\\{\\}\\[\\]\\s\\\"']*)|))(?<EndWithBracketIfExists>(?(MaybeWithBracket)\\)|))", _parameterRegexAsyncEvaluator, RegexOptions.Compiled, TimeSpan.FromSeconds(1.0));
        return input;
    }

}
