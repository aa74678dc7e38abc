/*
 * Edits one activity definition in place through a fluent, chainable API. Each public method of
 * ActivityBuilder fetches the activity with GetCurrent, changes some of its fields and returns a
 * builder so calls can chain. Timeouts, exception handlers and implementation steps are edited
 * through sub-builders that are created once per ActivityBuilder and reused; every call that hands
 * one out first sets that sub-builder's Current to the object it should edit. The
 * exception-handler builder derives from ActivityBuilderWrapper, which forwards every
 * activity-level method back to the same ActivityBuilder, so a chain can move from a handler
 * setting straight on to activity settings. The implementation and pre-execution lists share
 * private helpers that keep list position and each reference's Order number moving together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RenvoVio.Workflow.Core;
using RenvoVio.Workflow.Core.Fault;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.Core.Model.Builder
{
	/// <summary>
	/// Fluent editor for the activity that GetCurrent returns. No method caches the activity, so
	/// each call acts on whatever GetCurrent yields at that moment.
	/// </summary>
	internal class ActivityBuilder : BaseActivityBuilder, IActivityBuilder
	{
		/// <summary>
		/// Each sub-builder is a single shared instance. A sub-builder returned earlier is
		/// retargeted when a later call assigns its Current to a different object.
		/// </summary>
		private readonly ActivityTimeoutBuilder _activityTimeoutBuilder;
		private readonly IdleTimeoutBuilder _idleTimeoutBuilder;
		private readonly ActivityExceptionHandlerBuilder _activityExceptionHandlerBuilder;
		private readonly ActivityImplementationBuilder _activityImplementationBuilder;

		public ActivityBuilder(ProcessDefinitionBuilder processBuilder) : base(processBuilder)
		{
			// Passing this lets the sub-builders send activity-level calls back to this builder
			// and its current activity.
			_activityTimeoutBuilder = new ActivityTimeoutBuilder(this);
			_idleTimeoutBuilder = new IdleTimeoutBuilder(this);
			_activityExceptionHandlerBuilder = new ActivityExceptionHandlerBuilder(this);
			_activityImplementationBuilder = new ActivityImplementationBuilder(this);
		}

		public IActivityBuilder Name(string name)
		{
			var activity = GetCurrent();

			activity.Name = name;

			return this;
		}

		public IActivityBuilder State(string state)
		{
			var activity = GetCurrent();

			activity.State = state;

			return this;
		}

		/// <summary>
		/// Unlike DisableSetState, this also clears State, so the activity loses both the flag and
		/// the state name.
		/// </summary>
		public IActivityBuilder NotState()
		{
			var activity = GetCurrent();

			activity.IsForSetState = false;
			activity.State = null;

			return this;
		}

		/// <summary>
		/// Initial, Final and Basic each set both IsInitial and IsFinal. The last of them called
		/// decides the kind, and both flags are never left true.
		/// </summary>
		public IActivityBuilder Initial()
		{
			var activity = GetCurrent();

			activity.IsInitial = true;
			activity.IsFinal = false;

			return this;
		}

		/// <summary>
		/// Only toggles the flag and leaves State as it is.
		/// </summary>
		public IActivityBuilder EnableSetState()
		{
			var activity = GetCurrent();
			activity.IsForSetState = true;
			return this;
		}

		public IActivityBuilder DisableSetState()
		{
			var activity = GetCurrent();
			activity.IsForSetState = false;
			return this;
		}


		public IActivityBuilder Final()
		{
			var activity = GetCurrent();

			activity.IsInitial = false;
			activity.IsFinal = true;

			return this;
		}

		public IActivityBuilder Basic()
		{
			var activity = GetCurrent();

			activity.IsInitial = false;
			activity.IsFinal = false;

			return this;
		}

		public IActivityBuilder EnableAutoSchemeUpdate()
		{
			var activity=GetCurrent();
			activity.IsAutoSchemeUpdate = true;
			return this;
		}

		public IActivityBuilder DisableAutoSchemeUpdate()
		{
			var activity = GetCurrent();
			activity.IsAutoSchemeUpdate = false;
			return this;
		}

		/// <summary>
		/// Upsert keyed on exact annotation name. The list is created on first use. If a matching
		/// annotation exists, its value is replaced; otherwise a new one is appended. The string is
		/// stored as JsonValue exactly as passed.
		/// </summary>
		public IActivityBuilder CreateOrUpdateAnnotation(string name, string value)
		{
			var activity = GetCurrent();

			activity.Annotations = activity.Annotations ?? new List<Annotation>();
			// FirstOrDefault updates only the first annotation with this name, should the list
			// ever hold duplicates.
			Annotation annotation = activity.Annotations.FirstOrDefault(a => a.Name == name);

			if (annotation != null)
			{
				annotation.JsonValue = value;
			}
			else
			{
				activity.Annotations.Add(new Annotation
				{
					Name = name,
					JsonValue = value
				});
			}

			return this;
		}

		/// <summary>
		/// Serializes the value with ParametersSerializer, then goes through the string overload,
		/// so the stored JsonValue is the serialized form.
		/// </summary>
		public IActivityBuilder CreateOrUpdateAnnotation(string name, object value)
		{
			return CreateOrUpdateAnnotation(name, ParametersSerializer.Serialize(value));
		}

		public IActivityBuilder DeleteAnnotation(string name)
		{
			var activity = GetCurrent();

			// With no list there is nothing to remove. Otherwise every annotation with this name
			// is removed, not just the first.
			activity.Annotations?.RemoveAll(a => a.Name == name);

			return this;
		}

		/// <summary>
		/// Sets all three persistence flags at once. The per-kind methods below each toggle exactly
		/// one of them, so a later single-flag call can partly undo this.
		/// </summary>
		public IActivityBuilder DisablePersistence()
		{
			var activity = GetCurrent();

			activity.DisablePersistParameters = true;
			activity.DisablePersistState = true;
			activity.DisablePersistTransitionHistory = true;

			return this;
		}

		public IActivityBuilder EnablePersistence()
		{
			var activity = GetCurrent();

			activity.DisablePersistParameters = false;
			activity.DisablePersistState = false;
			activity.DisablePersistTransitionHistory = false;

			return this;
		}

		public IActivityBuilder DisableTransitionHistoryPersistence()
		{
			var activity = GetCurrent();

			activity.DisablePersistTransitionHistory = true;

			return this;
		}

		public IActivityBuilder EnableTransitionHistoryPersistence()
		{
			var activity = GetCurrent();

			activity.DisablePersistTransitionHistory = false;

			return this;
		}

		public IActivityBuilder DisableParametersPersistence()
		{
			var activity = GetCurrent();

			activity.DisablePersistParameters = true;

			return this;
		}

		public IActivityBuilder EnableParametersPersistence()
		{
			var activity = GetCurrent();

			activity.DisablePersistParameters = false;

			return this;
		}

		public IActivityBuilder DisableStatePersistence()
		{
			var activity = GetCurrent();

			activity.DisablePersistState = true;

			return this;
		}

		public IActivityBuilder EnableStatePersistence()
		{
			var activity = GetCurrent();

			activity.DisablePersistState = false;

			return this;
		}

		/// <summary>
		/// Reuses an existing idle timeout object, so settings already made on it through the
		/// sub-builder survive; only Timer is overwritten, with the engine's interval string for
		/// the TimeSpan.
		/// </summary>
		public IIdleTimeoutBuilder IdleTimeout(TimeSpan timeout)
		{
			var activity = GetCurrent();
			// An existing timeout object is kept, so only Timer is replaced here.
			activity.IdleTimeout = activity.IdleTimeout ?? new ActivityTimeout();
			activity.IdleTimeout.Timer = timeout.ToWorkflowEngineInterval();
			_idleTimeoutBuilder.Current = activity.IdleTimeout;
			return _idleTimeoutBuilder;
		}

		public IIdleTimeoutBuilder IdleTimeout(int timeout)
		{
			// Zero is allowed; only negative values are rejected, before the activity is touched.
			if (timeout < 0)
				throw new ArgumentException("Timeout should be greater than or equal to 0");

			var activity = GetCurrent();
			activity.IdleTimeout = activity.IdleTimeout ?? new ActivityTimeout();
			// The number is stored as its decimal string, e.g. 1500 becomes "1500".
			activity.IdleTimeout.Timer = timeout.ToString();
			_idleTimeoutBuilder.Current = activity.IdleTimeout;
			return _idleTimeoutBuilder;
		}

		/// <summary>
		/// Reopens an existing idle timeout without changing its timer. Throws when the timeout
		/// object is missing or its Timer is null or empty.
		/// </summary>
		public IIdleTimeoutBuilder UpdateIdleTimeout()
		{
			var activity = GetCurrent();

			if (activity.IdleTimeout == null || String.IsNullOrEmpty(activity.IdleTimeout.Timer))
				throw new InvalidOperationException("Idle timeout is not set");

			_idleTimeoutBuilder.Current = activity.IdleTimeout;

			return _idleTimeoutBuilder;
		}

		public IActivityBuilder DeleteIdleTimeout()
		{
			var activity = GetCurrent();

			// Drops the whole timeout object, so the next IdleTimeout call starts from a fresh
			// ActivityTimeout.
			activity.IdleTimeout = null;

			return this;
		}

		/// <summary>
		/// Same pattern as IdleTimeout, applied to ExecutionTimeout and handing out the
		/// execution-timeout sub-builder.
		/// </summary>
		public IExecutionTimeoutBuilder ExecutionTimeout(TimeSpan timeout)
		{
			var activity = GetCurrent();
			activity.ExecutionTimeout = activity.ExecutionTimeout ?? new ActivityTimeout();
			activity.ExecutionTimeout.Timer = timeout.ToWorkflowEngineInterval();
			_activityTimeoutBuilder.Current = activity.ExecutionTimeout;
			return _activityTimeoutBuilder;
		}

		public IExecutionTimeoutBuilder ExecutionTimeout(int timeout)
		{
			// Negative values are rejected before the activity is modified; zero passes.
			if (timeout < 0)
				throw new ArgumentException("Timeout should be greater than or equal to 0");

			var activity = GetCurrent();
			activity.ExecutionTimeout = activity.ExecutionTimeout ?? new ActivityTimeout();
			activity.ExecutionTimeout.Timer = timeout.ToString();
			_activityTimeoutBuilder.Current = activity.ExecutionTimeout;

			return _activityTimeoutBuilder;
		}

		/// <summary>
		/// Throws unless an execution timeout with a non-empty Timer is already set.
		/// </summary>
		public IExecutionTimeoutBuilder UpdateExecutionTimeout()
		{
			var activity = GetCurrent();

			if (activity.ExecutionTimeout == null || String.IsNullOrEmpty(activity.ExecutionTimeout.Timer))
				throw new InvalidOperationException("Execution timeout is not set");

			_activityTimeoutBuilder.Current = activity.ExecutionTimeout;

			return _activityTimeoutBuilder;
		}

		public IActivityBuilder DeleteExecutionTimeout()
		{
			var activity = GetCurrent();

			activity.ExecutionTimeout = null;

			return this;
		}

		/// <summary>
		/// Finds the handler whose exception list equals the arguments element by element and in
		/// the same order, so ("A","B") and ("B","A") are two different handlers. A new handler
		/// copies the names and defaults to Ignore until a handler-builder method changes it.
		/// </summary>
		public IActivityExceptionHandlerBuilder CreateOrUpdateExceptionHandler(params string[] exceptions)
		{
			var activity = GetCurrent();

			activity.ExceptionsHandlers = activity.ExceptionsHandlers ?? new List<ActivityExceptionsHandler>();
			ActivityExceptionsHandler exceptionsHandler = activity.ExceptionsHandlers.FirstOrDefault(h => h.Exceptions.SequenceEqual(exceptions));

			if (exceptionsHandler == null)
			{
				exceptionsHandler = new ActivityExceptionsHandler
				{
					Exceptions = exceptions.ToList(),
					Type = ActivityExceptionsHandlerType.Ignore
				};
				activity.ExceptionsHandlers.Add(exceptionsHandler);
			}

			_activityExceptionHandlerBuilder.Current = exceptionsHandler;

			return _activityExceptionHandlerBuilder;
		}

		public IActivityExceptionHandlerBuilder CreateOrUpdateExceptionHandler(params Type[] exceptions)
		{
			// Maps each type to its FullName, e.g. typeof(TimeoutException) becomes
			// "System.TimeoutException", and then matches by name like the string overload.
			return CreateOrUpdateExceptionHandler(exceptions.Select(e => e.FullName).ToArray());
		}

		public IActivityBuilder DeleteExceptionHandler(params string[] exceptions)
		{
			var activity = GetCurrent();

			// Uses the same order-sensitive sequence match as CreateOrUpdateExceptionHandler and
			// removes every handler that matches.
			activity.ExceptionsHandlers?.RemoveAll(h=>h.Exceptions.SequenceEqual(exceptions));


			return this;
		}

		public IActivityBuilder DeleteExceptionHandler(params Type[] exceptions)
		{
			return DeleteExceptionHandler(exceptions.Select(e => e.FullName).ToArray());
		}

		public IActivityBuilder DeleteExceptionHandlers()
		{
			var activity = GetCurrent();

			// Sets the list to null rather than emptying it; CreateOrUpdateExceptionHandler
			// recreates it on demand.
			activity.ExceptionsHandlers = null;

			return this;
		}

		/// <summary>
		/// A null actionName removes all implementation references; a name removes every reference
		/// carrying it.
		/// </summary>
		public IActivityBuilder DeleteImplementation(string actionName = null)
		{
			var activity = GetCurrent();

			return DeleteImplementation(actionName, activity.Implementation);
		}

		/// <summary>
		/// Looks up an existing reference by action name and throws ActionNotFoundException when
		/// none matches.
		/// </summary>
		public IActivityImplementationBuilder UpdateImplementation(string actionName)
		{
			var activity = GetCurrent();

			return UpdateImplementation(actionName, activity.Implementation);
		}

		public IActivityImplementationBuilder CreateImplementationAtBegin(string actionName)
		{
			var activity = GetCurrent();

			// The Create methods make sure the list exists first, because the shared helpers
			// insert into the list object they receive.
			activity.Implementation = activity.Implementation ?? new List<ActionDefinitionReference>();

			return CreateImplementationAtBegin(actionName, activity.Implementation);
		}

		public IActivityImplementationBuilder CreateImplementationAtEnd(string actionName)
		{
			var activity = GetCurrent();

			activity.Implementation = activity.Implementation ?? new List<ActionDefinitionReference>();

			return CreateImplementationAtEnd(actionName, activity.Implementation);
		}

		public IActivityImplementationBuilder CreateImplementationBefore(string actionName, string targetActionName)
		{
			var activity = GetCurrent();

			activity.Implementation = activity.Implementation ?? new List<ActionDefinitionReference>();

			return CreateImplementationBefore(actionName, targetActionName, activity.Implementation);
		}

		public IActivityImplementationBuilder CreateImplementationAfter(string actionName, string targetActionName)
		{
			var activity = GetCurrent();

			activity.Implementation = activity.Implementation ?? new List<ActionDefinitionReference>();

			return CreateImplementationAfter(actionName, targetActionName, activity.Implementation);
		}

		/// <summary>
		/// The PreExecution methods mirror the Implementation ones exactly but work on
		/// PreExecutionImplementation.
		/// </summary>
		public IActivityBuilder DeletePreExecution(string actionName = null)
		{
			var activity = GetCurrent();

			return DeleteImplementation(actionName, activity.PreExecutionImplementation);
		}

		public IActivityImplementationBuilder UpdatePreExecution(string actionName)
		{
			var activity = GetCurrent();

			return UpdateImplementation(actionName, activity.PreExecutionImplementation);
		}

		public IActivityImplementationBuilder CreatePreExecutionAtBegin(string actionName)
		{
			var activity = GetCurrent();

			activity.PreExecutionImplementation = activity.PreExecutionImplementation ?? new List<ActionDefinitionReference>();

			return CreateImplementationAtBegin(actionName, activity.PreExecutionImplementation);
		}

		public IActivityImplementationBuilder CreatePreExecutionAtEnd(string actionName)
		{
			var activity = GetCurrent();

			activity.PreExecutionImplementation = activity.PreExecutionImplementation ?? new List<ActionDefinitionReference>();

			return CreateImplementationAtEnd(actionName, activity.PreExecutionImplementation);
		}

		public IActivityImplementationBuilder CreatePreExecutionBefore(string actionName, string targetActionName)
		{
			var activity = GetCurrent();

			activity.PreExecutionImplementation = activity.PreExecutionImplementation ?? new List<ActionDefinitionReference>();

			return CreateImplementationBefore(actionName, targetActionName, activity.PreExecutionImplementation);
		}

		public IActivityImplementationBuilder CreatePreExecutionAfter(string actionName, string targetActionName)
		{
			var activity = GetCurrent();

			activity.PreExecutionImplementation = activity.PreExecutionImplementation ?? new List<ActionDefinitionReference>();

			return CreateImplementationAfter(actionName, targetActionName, activity.PreExecutionImplementation);
		}

		/// <summary>
		/// Shared by the implementation and pre-execution delete methods. Removing references
		/// leaves gaps in the remaining Order values; nothing renumbers them.
		/// </summary>
		private IActivityBuilder DeleteImplementation(string actionName, List<ActionDefinitionReference> implementations)
		{
			if (actionName == null)
				implementations.Clear();
			else
				implementations.RemoveAll(i => i.ActionName == actionName);

			return this;
		}

		private IActivityImplementationBuilder UpdateImplementation(string actionName,
			List<ActionDefinitionReference> implementations)
		{
			// Only the first reference with this name is handed out for editing.
			var implementation = implementations.FirstOrDefault(i => i.ActionName == actionName);

			if (implementation == null)
				throw new ActionNotFoundException(actionName, GetCurrent().Name, ProcessDefinition.Name);

			_activityImplementationBuilder.Current = implementation;

			return _activityImplementationBuilder;
		}

		/// <summary>
		/// Shifts every existing Order up by one and inserts the new reference at index 0 with
		/// Order 0. Example: orders 0,1,2 become 1,2,3 and the new reference takes 0.
		/// </summary>
		private IActivityImplementationBuilder CreateImplementationAtBegin(string actionName,
			List<ActionDefinitionReference> implementations)
		{
			implementations.ForEach(i => i.Order++);

			var reference = new ActionDefinitionReference
			{
				ActionName = actionName,
				Order = 0
			};

			implementations.Insert(0, reference);

			_activityImplementationBuilder.Current = reference;

			return _activityImplementationBuilder;
		}

		private IActivityImplementationBuilder CreateImplementationAtEnd(string actionName,
			List<ActionDefinitionReference> implementations)
		{
			// The new reference gets one more than the largest Order, so gaps are tolerated.
			// Example: orders 0 and 3 give 4; an empty list gives 1, not 0.
			int maxOrder = implementations.Count > 0 ? implementations.Max(i => i.Order) : 0;

			var reference = new ActionDefinitionReference
			{
				ActionName = actionName,
				Order = maxOrder + 1
			};

			implementations.Add(reference);

			_activityImplementationBuilder.Current = reference;

			return _activityImplementationBuilder;
		}

		private IActivityImplementationBuilder CreateImplementationBefore(string actionName, string targetActionName,
			List<ActionDefinitionReference> implementations)
		{
			// The target is the first reference with targetActionName; if none exists, the list is
			// left unchanged and an exception is thrown.
			var targetImplReference = implementations.FirstOrDefault(i => i.ActionName == targetActionName);

			if (targetImplReference == null)
				throw new ActionNotFoundException(targetActionName, GetCurrent().Name, ProcessDefinition.Name);

			int targetOrder = targetImplReference.Order;
			int targetIndex = implementations.IndexOf(targetImplReference);

			// Every reference at or after the target's Order moves up by one. The items are
			// materialized with ToList before the changes. Example: A0,B1,C2 with a new step
			// before B gives B2 and C3, and the new step takes 1.
			implementations
				.Where(i => i.Order >= targetOrder)
				.ToList()
				.ForEach(i => i.Order++);

			var reference = new ActionDefinitionReference
			{
				ActionName = actionName,
				Order = targetOrder
			};

			// Inserting at the target's list index keeps list position in step with Order, as long
			// as the list was already sorted by Order.
			implementations.Insert(targetIndex, reference);

			_activityImplementationBuilder.Current = reference;

			return _activityImplementationBuilder;
		}

		private IActivityImplementationBuilder CreateImplementationAfter(string actionName, string targetActionName,
			List<ActionDefinitionReference> implementations)
		{
			var targetImplReference = implementations.FirstOrDefault(i => i.ActionName == targetActionName);

			if (targetImplReference == null)
				throw new ActionNotFoundException(targetActionName, GetCurrent().Name, ProcessDefinition.Name);

			int targetOrder = targetImplReference.Order;
			int targetIndex = implementations.IndexOf(targetImplReference);

			// Strictly greater than the target, so the target keeps its Order. Example: A0,B1,C2
			// with a new step after B gives C3, and the new step takes 2 at index 2.
			implementations
				.Where(i => i.Order > targetOrder)
				.ToList()
				.ForEach(i => i.Order++);

			var reference = new ActionDefinitionReference
			{
				ActionName = actionName,
				Order = targetOrder + 1
			};

			implementations.Insert(targetIndex + 1, reference);

			_activityImplementationBuilder.Current = reference;

			return _activityImplementationBuilder;
		}

		/// <summary>
		/// Replaces any existing comment outright.
		/// </summary>
		public IActivityBuilder CreateCommentary(string comment)
		{
			var activity = GetCurrent();
			activity.UserComment = comment;
			return this;
		}

		/// <summary>
		/// Joins comments with a newline only when a comment already exists. Example: null plus "x"
		/// gives "x"; "a" plus "b" gives "a\nb".
		/// </summary>
		public IActivityBuilder AppendCommentary(string comment)
		{
			var activity = GetCurrent();
			// The check is made before the null-to-empty step, so an empty existing comment also
			// gets no leading newline.
			var already = !string.IsNullOrEmpty(activity.UserComment);
			activity.UserComment ??= string.Empty;
			if (already)
			{
				activity.UserComment += "\n";
			}

			activity.UserComment += comment;
			return this;
		}

		public IActivityBuilder DeleteCommentary()
		{
			var activity = GetCurrent();
			activity.UserComment = null;
			return this;
		}

		/// <summary>
		/// The designer stores coordinates as strings. Passing null clears the value instead of
		/// writing "0".
		/// </summary>
		public IActivityBuilder SetX(int? x)
		{
			var activity = GetCurrent();

			activity.DesignerSettings.X = x.HasValue ? x.ToString() : null;

			return this;
		}

		/// <summary>
		/// Same as SetX for the Y coordinate.
		/// </summary>
		public IActivityBuilder SetY(int? y)
		{
			var activity = GetCurrent();

			activity.DesignerSettings.Y = y.HasValue ? y.ToString() : null;

			return this;
		}

		/// <summary>
		/// The custom type lives as an annotation under FormBase.CustomTypeAnnotationName. It goes
		/// through the string overload, so the text is stored as given, not serialized.
		/// </summary>
		public IActivityBuilder CustomType(string customType)
		{
			return CreateOrUpdateAnnotation(FormBase.CustomTypeAnnotationName, customType);
		}
		
		/// <summary>
		/// Hands out the activity object itself, so later calls in the chain change what the
		/// caller's variable sees.
		/// </summary>
		public IActivityBuilder Ref(out ActivityDefinition activityDefinition)
		{
			activityDefinition = GetCurrent();
			return this;
		}
	}

	/// <summary>
	/// Base for sub-builders that edit an item of type T belonging to an activity. Every
	/// IActivityBuilder member forwards to the one ActivityBuilder, so a sub-builder can be used as
	/// an activity builder in the middle of a chain.
	/// </summary>
	internal class ActivityBuilderWrapper<T> : ProcessDefinitionBuilderWrapper<T>, IActivityBuilder
	{
		protected ActivityBuilder Builder { get; }

		/// <summary>
		/// Protected, so only derived sub-builders such as ActivityExceptionHandlerBuilder create
		/// it, passing the ActivityBuilder that owns them.
		/// </summary>
		protected ActivityBuilderWrapper(ActivityBuilder builder) : base(builder)
		{
			Builder = builder;
		}

		public IActivityBuilder Name(string name)
		{
			return Builder.Name(name);
		}

		public IActivityBuilder State(string state)
		{
			return Builder.State(state);
		}

		public IActivityBuilder NotState()
		{
			return Builder.NotState();
		}

		public IActivityBuilder DisableSetState()
		{
			return Builder.DisableSetState();
		}

		public IActivityBuilder EnableSetState()
		{
			return Builder.EnableSetState();
		}

		public IActivityBuilder Initial()
		{
			return Builder.Initial();
		}

		public IActivityBuilder Final()
		{
			return Builder.Final();
		}

		public IActivityBuilder Basic()
		{
			return Builder.Basic();
		}

		public IActivityBuilder EnableAutoSchemeUpdate()
		{
			return Builder.EnableAutoSchemeUpdate();
		}

		public IActivityBuilder DisableAutoSchemeUpdate()
		{
			return Builder.DisableAutoSchemeUpdate();
		}

		public IActivityBuilder CreateOrUpdateAnnotation(string name, string value)
		{
			return Builder.CreateOrUpdateAnnotation(name, value);
		}

		public IActivityBuilder CreateOrUpdateAnnotation(string name, object value)
		{
			return Builder.CreateOrUpdateAnnotation(name, value);
		}

		public IActivityBuilder DeleteAnnotation(string name)
		{
			return Builder.DeleteAnnotation(name);
		}

		public IActivityBuilder DisablePersistence()
		{
			return Builder.DisablePersistence();
		}

		public IActivityBuilder EnablePersistence()
		{
			return Builder.EnablePersistence();
		}

		public IActivityBuilder DisableTransitionHistoryPersistence()
		{
			return Builder.DisableTransitionHistoryPersistence();
		}

		public IActivityBuilder EnableTransitionHistoryPersistence()
		{
			return Builder.EnableTransitionHistoryPersistence();
		}

		public IActivityBuilder DisableParametersPersistence()
		{
			return Builder.DisableParametersPersistence();
		}

		public IActivityBuilder EnableParametersPersistence()
		{
			return Builder.EnableParametersPersistence();
		}

		public IActivityBuilder DisableStatePersistence()
		{
			return Builder.DisableStatePersistence();
		}

		public IActivityBuilder EnableStatePersistence()
		{
			return Builder.EnableStatePersistence();
		}

		public IIdleTimeoutBuilder IdleTimeout(TimeSpan timeout)
		{
			return Builder.IdleTimeout(timeout);
		}

		public IIdleTimeoutBuilder IdleTimeout(int timeout)
		{
			return Builder.IdleTimeout(timeout);
		}

		public IIdleTimeoutBuilder UpdateIdleTimeout()
		{
			return Builder.UpdateIdleTimeout();
		}

		public IActivityBuilder DeleteIdleTimeout()
		{
			return Builder.DeleteIdleTimeout();
		}

		public IExecutionTimeoutBuilder ExecutionTimeout(TimeSpan timeout)
		{
			return Builder.ExecutionTimeout(timeout);
		}

		public IExecutionTimeoutBuilder ExecutionTimeout(int timeout)
		{
			return Builder.ExecutionTimeout(timeout);
		}

		public IExecutionTimeoutBuilder UpdateExecutionTimeout()
		{
			return Builder.UpdateExecutionTimeout();
		}

		public IActivityBuilder DeleteExecutionTimeout()
		{
			return Builder.DeleteExecutionTimeout();
		}

		public IActivityExceptionHandlerBuilder CreateOrUpdateExceptionHandler(params string[] exceptions)
		{
			return Builder.CreateOrUpdateExceptionHandler(exceptions);
		}

		public IActivityExceptionHandlerBuilder CreateOrUpdateExceptionHandler(params Type[] exceptions)
		{
			return Builder.CreateOrUpdateExceptionHandler(exceptions);
		}

		public IActivityBuilder DeleteExceptionHandler(params string[] exceptions)
		{
			return Builder.DeleteExceptionHandler(exceptions);
		}

		public IActivityBuilder DeleteExceptionHandler(params Type[] exceptions)
		{
			return Builder.DeleteExceptionHandler(exceptions);
		}

		public IActivityBuilder DeleteExceptionHandlers()
		{
			return Builder.DeleteExceptionHandlers();
		}

		public IActivityBuilder DeleteImplementation(string actionName = null)
		{
			return Builder.DeleteImplementation(actionName);
		}

		public IActivityImplementationBuilder UpdateImplementation(string actionName)
		{
			return Builder.UpdateImplementation(actionName);
		}

		public IActivityImplementationBuilder CreateImplementationAtBegin(string actionName)
		{
			return Builder.CreateImplementationAtBegin(actionName);
		}

		public IActivityImplementationBuilder CreateImplementationAtEnd(string actionName)
		{
			return Builder.CreateImplementationAtEnd(actionName);
		}

		public IActivityImplementationBuilder CreateImplementationBefore(string actionName, string targetActionName)
		{
			return Builder.CreateImplementationBefore(actionName, targetActionName);
		}

		public IActivityImplementationBuilder CreateImplementationAfter(string actionName, string targetActionName)
		{
			return Builder.CreateImplementationAfter(actionName, targetActionName);
		}

		public IActivityBuilder DeletePreExecution(string actionName = null)
		{
			return Builder.DeletePreExecution(actionName);
		}

		public IActivityImplementationBuilder UpdatePreExecution(string actionName)
		{
			return Builder.UpdatePreExecution(actionName);
		}

		public IActivityImplementationBuilder CreatePreExecutionAtBegin(string actionName)
		{
			return Builder.CreatePreExecutionAtBegin(actionName);
		}

		public IActivityImplementationBuilder CreatePreExecutionAtEnd(string actionName)
		{
			return Builder.CreatePreExecutionAtEnd(actionName);
		}

		public IActivityImplementationBuilder CreatePreExecutionBefore(string actionName, string targetActionName)
		{
			return Builder.CreatePreExecutionBefore(actionName, targetActionName);
		}

		public IActivityImplementationBuilder CreatePreExecutionAfter(string actionName, string targetActionName)
		{
			return Builder.CreatePreExecutionAfter(actionName, targetActionName);
		}

		public IActivityBuilder CreateCommentary(string comment)
		{
			return Builder.CreateCommentary(comment);
		}

		public IActivityBuilder AppendCommentary(string comment)
		{
			return Builder.AppendCommentary(comment);
		}

		public IActivityBuilder DeleteCommentary()
		{
			return Builder.DeleteCommentary();
		}

		public IActivityBuilder SetX(int? x)
		{
			return Builder.SetX(x);
		}

		public IActivityBuilder SetY(int? y)
		{
			return Builder.SetY(y);
		}

		public IActivityBuilder CustomType(string customType)
		{
			return Builder.CustomType(customType);
		}

		public IActivityBuilder Ref(out ActivityDefinition activityDefinition)
		{
			return Builder.Ref(out activityDefinition);
		}

		/// <summary>
		/// These members are read from the wrapped ActivityBuilder rather than computed here.
		/// </summary>
		public IEnumerable<TransitionDefinition> IncomingTransitions => Builder.IncomingTransitions;

		public IEnumerable<TransitionDefinition> OutgoingTransitions => Builder.OutgoingTransitions;

		public ActivityDefinition Activity => Builder.Activity;
	}

	/// <summary>
	/// Sets how one exception handler reacts. Its GetCurrent yields the handler that
	/// CreateOrUpdateExceptionHandler assigned to Current. Each method sets Type, clears the fields
	/// used by the other types and returns this as an activity builder.
	/// </summary>
	internal class ActivityExceptionHandlerBuilder : ActivityBuilderWrapper<ActivityExceptionsHandler>,
		IActivityExceptionHandlerBuilder
	{
		public ActivityExceptionHandlerBuilder(ActivityBuilder builder) : base(builder)
		{
		}

		public IActivityBuilder Retry(int retryCount)
		{
			// Zero and negative counts are rejected, so a Retry handler always has a RetryCount of
			// at least 1.
			if (retryCount <= 0)
				throw new ArgumentException("Retry count should be greater than 0");

			var handler = GetCurrent();

			handler.Type = ActivityExceptionsHandlerType.Retry;
			handler.NameForSet = null;
			handler.RetryCount = retryCount;

			return this;
		}

		public IActivityBuilder SetActivity(ActivityDefinition activity)
		{
			var handler = GetCurrent();

			handler.Type = ActivityExceptionsHandlerType.SetActivity;
			handler.RetryCount = 0;
			// Only the activity's name is stored, read at the moment of this call.
			handler.NameForSet = activity.Name;

			return this;
		}

		public IActivityBuilder SetState(string stateName)
		{
			var handler = GetCurrent();

			handler.Type = ActivityExceptionsHandlerType.SetState;
			handler.RetryCount = 0;
			// The state name is stored as given; no check here that such a state exists.
			handler.NameForSet = stateName;

			return this;
		}

		public IActivityBuilder Ignore()
		{
			var handler = GetCurrent();

			// Ignore is also the type a newly created handler starts with, so calling this
			// restores that default and clears NameForSet and RetryCount.
			handler.Type = ActivityExceptionsHandlerType.Ignore;
			handler.NameForSet = null;
			handler.RetryCount = 0;

			return this;
		}
	}
}
