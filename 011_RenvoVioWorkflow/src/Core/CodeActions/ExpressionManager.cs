/*
 * Compiles expression text into delegates on first use, caches them by expression text and result
 * type, and invokes them against a process instance. The public method first makes sure a cache
 * entry exists through ExpressionsCompiler, then looks it up and runs it. A cached null marks text
 * the compiler declined to compile, so that text is not compiled again.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Model;

namespace RenvoVio.Workflow.Core.CodeActions;

public sealed class ExpressionManager
{
    /// <summary>
    /// Keyed by text plus result type, so the same text used as bool and as string compiles twice.
    /// Values are boxing wrappers, and a null value is a valid entry.
    /// </summary>
    private readonly ConcurrentDictionary<(string, Type), Func<ProcessInstance, Task<object>>> _expressions = new ConcurrentDictionary<(string, Type), Func<ProcessInstance, Task<object>>>();

    private bool ContainsExpression(string expressionString, Type type)
    {
        return _expressions.ContainsKey((expressionString, type));
    }

    private void RegisterExpression<TResult>(string expressionString, Func<ProcessInstance, Task<TResult>> expression)
    {
        // The wrapper boxes the typed result so every entry fits one dictionary type. The indexer
        // overwrites, so two concurrent first calls may both compile and the last write stays.
        _expressions[(expressionString, typeof(TResult))] = expression == null ? null : (Func<ProcessInstance, Task<object>>)((pr) => expression(pr).ContinueWith(t => (object)t.Result));
    }

    private async Task<TResult> InvokeExpressionAsync<TResult>(string expressionString, ProcessInstance processInstance, bool ignoreNotFoundException)
    {
        Type key = typeof(TResult);
        
        if (_expressions.TryGetValue((expressionString, key), out Func<ProcessInstance, Task<object>> value) && value != null)
        {
            // Unboxes by cast; if the expression's task faults, reading t.Result rethrows its
            // exception wrapped in an AggregateException.
            return await value(processInstance).ContinueWith((t) => (TResult)t.Result).ConfigureAwait(continueOnCapturedContext: false);
        }
        
        // When CompilationEnable is false the compiler returns null, so the cached delegate is
        // null and the call falls through to this branch.
        if (ignoreNotFoundException)
        {
            return default(TResult);
        }

        throw new Exception("Compiled expression \"" + expressionString + "\" with result type " + key.FullName + " is not found");
    }

    private void CompileIfNotContains<TResult>(ProcessInstance processInstance, string expressionString, bool ignoreExceptions, string functionName)
    {
        if (!this.ContainsExpression(expressionString, typeof(TResult)))
        {
            this.RegisterExpression(expressionString, ExpressionsCompiler.CompileExpression<TResult>(processInstance.ProcessScheme, ExpressionsCompiler.PrepareExpression, expressionString, ignoreExceptions, functionName));
        }
    }

    public async Task<TResult> CompileIfNotContainsAndInvokeAsync<TResult>(ProcessInstance processInstance, string expressionString, bool ignoreExceptions, string functionName)
    {
        this.CompileIfNotContains<TResult>(processInstance, expressionString, ignoreExceptions, functionName);
        return await this.InvokeExpressionAsync<TResult>(expressionString, processInstance, ignoreExceptions).ConfigureAwait(continueOnCapturedContext: false);
    }
}
