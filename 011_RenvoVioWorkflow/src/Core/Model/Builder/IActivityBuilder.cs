/*
 * Declares the fluent interface for editing one activity of a process definition. It covers name
 * and state, initial and final flags, persistence switches, annotations, idle and execution
 * timeouts, exception handlers, implementation and pre-execution actions, commentary and designer
 * position. Most calls return IActivityBuilder so they can be chained. Timeout, handler and
 * implementation calls return narrower builders, which complete that setting and then give the
 * chain back.
 */
using System;
using RenvoVio.Workflow.Core.Execution;

namespace RenvoVio.Workflow.Core.Model.Builder
{
    public interface IActivityBuilder : IBaseActivityBuilder
    {
        /// <summary>
        /// The new modifier hides an inherited Name, so the chain keeps the activity builder type.
        /// </summary>
        new IActivityBuilder Name(string name);
        IActivityBuilder State(string state);
        IActivityBuilder NotState();
        IActivityBuilder DisableSetState();
        IActivityBuilder EnableSetState();
        IActivityBuilder Initial();
        IActivityBuilder Final();
        IActivityBuilder Basic();
        IActivityBuilder EnableAutoSchemeUpdate();
        IActivityBuilder DisableAutoSchemeUpdate();
        IActivityBuilder CreateOrUpdateAnnotation(string name, string value);
        IActivityBuilder CreateOrUpdateAnnotation(string name, object value);
        IActivityBuilder DeleteAnnotation(string name);
        IActivityBuilder DisablePersistence();
        IActivityBuilder EnablePersistence();
        IActivityBuilder DisableTransitionHistoryPersistence();
        IActivityBuilder EnableTransitionHistoryPersistence();
        IActivityBuilder DisableParametersPersistence();
        IActivityBuilder EnableParametersPersistence();
        IActivityBuilder DisableStatePersistence();
        IActivityBuilder EnableStatePersistence();
        /// <summary>
        /// IIdleTimeoutBuilder offers only SetActivity and SetState, so the chain cannot continue
        /// until a target is chosen.
        /// </summary>
        IIdleTimeoutBuilder IdleTimeout(TimeSpan timeout);
        IIdleTimeoutBuilder IdleTimeout(int timeout);
        IActivityBuilder DeleteIdleTimeout();
        IIdleTimeoutBuilder UpdateIdleTimeout();
        /// <summary>
        /// Unlike an idle timeout, IExecutionTimeoutBuilder extends IActivityBuilder, so choosing a
        /// reaction is optional before the chain goes on.
        /// </summary>
        IExecutionTimeoutBuilder ExecutionTimeout(TimeSpan timeout);
        IExecutionTimeoutBuilder ExecutionTimeout(int timeout);
        IExecutionTimeoutBuilder UpdateExecutionTimeout();
        IActivityBuilder DeleteExecutionTimeout();
        IActivityExceptionHandlerBuilder CreateOrUpdateExceptionHandler(params string[] exceptions);
        IActivityExceptionHandlerBuilder CreateOrUpdateExceptionHandler(params Type[] exceptions);
        IActivityBuilder DeleteExceptionHandler(params string[] exceptions);
        IActivityBuilder DeleteExceptionHandler(params Type[] exceptions);
        IActivityBuilder DeleteExceptionHandlers();
        IActivityBuilder DeleteImplementation(string? actionName = null);
        IActivityImplementationBuilder UpdateImplementation(string actionName);
        /// <summary>
        /// The Begin, End, Before and After variants set where the action goes; Before and After
        /// position it against targetActionName.
        /// </summary>
        IActivityImplementationBuilder CreateImplementationAtBegin(string actionName);
        IActivityImplementationBuilder CreateImplementationAtEnd(string actionName);
        IActivityImplementationBuilder CreateImplementationBefore(string actionName, string targetActionName);
        IActivityImplementationBuilder CreateImplementationAfter(string actionName, string targetActionName);
        IActivityBuilder DeletePreExecution(string? actionName = null);
        IActivityImplementationBuilder UpdatePreExecution(string actionName);
        IActivityImplementationBuilder CreatePreExecutionAtBegin(string actionName);
        IActivityImplementationBuilder CreatePreExecutionAtEnd(string actionName);
        IActivityImplementationBuilder CreatePreExecutionBefore(string actionName, string targetActionName);
        IActivityImplementationBuilder CreatePreExecutionAfter(string actionName, string targetActionName);
        IActivityBuilder CreateCommentary(string comment);
        IActivityBuilder AppendCommentary(string comment);
        IActivityBuilder DeleteCommentary();
        /// <summary>
        /// Coordinates are nullable, so a position can be left unset.
        /// </summary>
        IActivityBuilder SetX(int? x);
        IActivityBuilder SetY(int? y);
        IActivityBuilder CustomType(string customType);
        /// <summary>
        /// Ref hands out the edited ActivityDefinition in the middle of a chain, for example to
        /// pass to a later SetActivity on a timeout or handler builder.
        /// </summary>
        IActivityBuilder Ref(out ActivityDefinition activityDefinition);
    }
}
