/*
 * Supplies the shared base for fluent sub-builders that edit one element of a process definition
 * while still exposing the whole process-level builder API. Every IProcessDefinitionBuilder member
 * is forwarded unchanged to a builder given at construction, so a chain can step from editing one
 * element back to process-level calls. Subclasses keep the element being edited in Current, which
 * their owner assigns before handing them out. They read it through GetCurrent, which throws when
 * nothing has been assigned.
 */
using System;
using System.Globalization;

namespace RenvoVio.Workflow.Core.Model.Builder
{
    /// <summary>
    /// T is the type of the element being edited. The only state held is that element and the
    /// wrapped builder, so wrappers built over the same builder all read and change one process
    /// definition.
    /// </summary>
    internal abstract class ProcessDefinitionBuilderWrapper<T> : IProcessDefinitionBuilder
    {
        /// <summary>
        /// Public and settable so that owning builders can assign it when they hand a sub-builder
        /// out; for example, TransitionBuilder points its command sub-builder at the transition it
        /// is editing. A reused wrapper therefore works on whichever element was assigned last.
        /// </summary>
        public T Current { get; set; }

        /// <summary>
        /// The target of every forwarded process-level call. It is private, so a subclass that
        /// needs the same object keeps its own reference, as TransitionBuilderWrapper does.
        /// </summary>
        private IProcessDefinitionBuilder Builder { get; }

        /// <summary>
        /// Protected, so a wrapper only exists as a subclass; TimerBuilder and TransitionBuilder
        /// pass a ProcessDefinitionBuilder here.
        /// </summary>
        protected ProcessDefinitionBuilderWrapper(IProcessDefinitionBuilder builder)
        {
            Builder = builder;
        }

        /// <summary>
        /// Each member from here on returns exactly what the wrapped builder returns, not this
        /// wrapper. After a call such as CreateActor, the chain continues on whatever builder that
        /// call hands back, and the element in Current is no longer the target of further calls.
        /// </summary>
        public IActorBuilder CreateActor(string name, string rule)
        {
            return Builder.CreateActor(name, rule);
        }

        public IActorBuilder CreateOrUpdateActor(string name, string rule)
        {
            return Builder.CreateOrUpdateActor(name, rule);
        }

        public IActorBuilder UpdateActor(string name)
        {
            return Builder.UpdateActor(name);
        }

        public IProcessDefinitionBuilder DeleteActor(string name)
        {
            return Builder.DeleteActor(name);
        }

        /// <summary>
        /// Only this Create overload defaults purpose to ParameterPurpose.Temporary.
        /// CreateOrUpdateParameter has no default, so callers must always pick a purpose there.
        /// </summary>
        public IParameterBuilder CreateParameter(string name, Type type, ParameterPurpose purpose = ParameterPurpose.Temporary)
        {
            return Builder.CreateParameter(name, type, purpose);
        }

        public IParameterBuilder CreateOrUpdateParameter(string name, Type type, ParameterPurpose purpose)
        {
            return Builder.CreateOrUpdateParameter(name, type, purpose);
        }

        public IParameterBuilder UpdateParameter(string name)
        {
            return Builder.UpdateParameter(name);
        }

        public IProcessDefinitionBuilder DeleteParameter(string name)
        {
            return Builder.DeleteParameter(name);
        }

        public ICommandBuilder CreateCommand(string name)
        {
            return Builder.CreateCommand(name);
        }

        public ICommandBuilder CreateOrUpdateCommand(string name)
        {
            return Builder.CreateOrUpdateCommand(name);
        }

        public ICommandBuilder UpdateCommand(string name)
        {
            return Builder.UpdateCommand(name);
        }

        public IProcessDefinitionBuilder DeleteCommand(string name)
        {
            return Builder.DeleteCommand(name);
        }

        public ITimerBuilder CreateTimer(string name)
        {
            return Builder.CreateTimer(name);
        }

        public ICodeActionBuilder CreateCodeAction(string name)
        {
            return Builder.CreateCodeAction(name);
        }

        public ICodeActionBuilder CreateCodeCondition(string name)
        {
            return Builder.CreateCodeCondition(name);
        }

        public ICodeActionBuilder CreateCodeRuleGet(string name)
        {
            return Builder.CreateCodeRuleGet(name);
        }

        public ICodeActionBuilder CreateCodeRuleCheck(string name)
        {
            return Builder.CreateCodeRuleCheck(name);
        }

        /// <summary>
        /// The params array is passed through as is. A call with no arguments passes an empty array
        /// rather than null, and the Add and Remove variants behave the same way.
        /// </summary>
        public IProcessDefinitionBuilder SetCommonUsings(params string[] usings)
        {
            return Builder.SetCommonUsings(usings);
        }

        public IProcessDefinitionBuilder AddCommonUsings(params string[] usings)
        {
            return Builder.AddCommonUsings(usings);
        }

        public IProcessDefinitionBuilder RemoveCommonUsings(params string[] usings)
        {
            return Builder.RemoveCommonUsings(usings);
        }

        public IProcessDefinitionBuilder ClearCommonUsings()
        {
            return Builder.ClearCommonUsings();
        }

        public ITimerBuilder CreateOrUpdateTimer(string name)
        {
            return Builder.CreateOrUpdateTimer(name);
        }

        public ITimerBuilder UpdateTimer(string name)
        {
            return Builder.UpdateTimer(name);
        }

        public IProcessDefinitionBuilder DeleteTimer(string name)
        {
            return Builder.DeleteTimer(name);
        }

        public IActivityBuilder CreateActivity(string name)
        {
            return Builder.CreateActivity(name);
        }

        /// <summary>
        /// Takes an existing ActivityDefinition object, whereas CreateActivity takes only a name.
        /// </summary>
        public IActivityBuilder AddActivity(ActivityDefinition activity)
        {
            return Builder.AddActivity(activity);
        }

        public IInlineActivityBuilder CreateInlineActivity(string name, string schemeCode)
        {
            return Builder.CreateInlineActivity(name, schemeCode);
        }

        public IActivityBuilder CreateOrUpdateActivity(string name)
        {
            return Builder.CreateOrUpdateActivity(name);
        }

        public IInlineActivityBuilder CreateOrUpdateInlineActivity(string name, string schemeCode)
        {
            return Builder.CreateOrUpdateInlineActivity(name, schemeCode);
        }

        public IActivityBuilder UpdateActivity(string name)
        {
            return Builder.UpdateActivity(name);
        }

        public IInlineActivityBuilder UpdateInlineActivity(string name)
        {
            return Builder.UpdateInlineActivity(name);
        }

        public IActivityBuilder UpdateActivity(ActivityDefinition activity)
        {
            return Builder.UpdateActivity(activity);
        }

        public IInlineActivityBuilder UpdateInlineActivity(ActivityDefinition activity)
        {
            return Builder.UpdateInlineActivity(activity);
        }

        public IProcessDefinitionBuilder DeleteActivity(string name)
        {
            return Builder.DeleteActivity(name);
        }

        public IProcessDefinitionBuilder DeleteActivity(ActivityDefinition activity)
        {
            return Builder.DeleteActivity(activity);
        }

        public ITransitionBuilder CreateTransition(string name, ActivityDefinition from, ActivityDefinition to)
        {
            return Builder.CreateTransition(name, from, to);
        }

        public ITransitionBuilder CreateOrUpdateTransition(string name, ActivityDefinition from, ActivityDefinition to)
        {
            return Builder.CreateOrUpdateTransition(name, from, to);
        }

        public ITransitionBuilder UpdateTransition(string name)
        {
            return Builder.UpdateTransition(name);
        }

        public ITransitionBuilder UpdateTransition(TransitionDefinition transition)
        {
            return Builder.UpdateTransition(transition);
        }

        public IProcessDefinitionBuilder DeleteTransition(string name)
        {
            return Builder.DeleteTransition(name);
        }

        public IProcessDefinitionBuilder DeleteTransition(TransitionDefinition transition)
        {
            return Builder.DeleteTransition(transition);
        }

        public IProcessDefinitionBuilder ForEachActivity(Action<IActivityBuilder> action)
        {
            return Builder.ForEachActivity(action);
        }

        public IProcessDefinitionBuilder ForEachTransition(Action<ITransitionBuilder> action)
        {
            return Builder.ForEachTransition(action);
        }

        public IProcessDefinitionBuilder Inlined()
        {
            return Builder.Inlined();
        }

        public IProcessDefinitionBuilder NotInlined()
        {
            return Builder.NotInlined();
        }

        public IProcessDefinitionBuilder SetTenantId(string tenantId)
        {
            return Builder.SetTenantId(tenantId);
        }

        /// <summary>
        /// The lookup result comes back through an out parameter so the method can still return a
        /// builder and keep the chain going. GetTransition and the sub-builders' Ref methods use
        /// the same pattern.
        /// </summary>
        public IProcessDefinitionBuilder GetActivity(string name, out ActivityDefinition activity)
        {
            return Builder.GetActivity(name, out activity);
        }

        public IProcessDefinitionBuilder GetTransition(string name, out TransitionDefinition transition)
        {
            return Builder.GetTransition(name, out transition);
        }

        public IProcessDefinitionBuilder CreateOrUpdateLocalizationForState(string stateName, CultureInfo culture,
            string value, bool isDefault = false)
        {
            return Builder.CreateOrUpdateLocalizationForState(stateName, culture, value, isDefault);
        }

        public IProcessDefinitionBuilder DeleteLocalizationForState(string stateName, CultureInfo culture)
        {
            return Builder.DeleteLocalizationForState(stateName, culture);
        }

        public IProcessDefinitionBuilder DeleteAllLocalizationsForState(string stateName)
        {
            return Builder.DeleteAllLocalizationsForState(stateName);
        }

        /// <summary>
        /// Read through on every access rather than cached, so it reflects the definition the
        /// wrapped builder holds at that moment.
        /// </summary>
        public ProcessDefinition ProcessDefinition => Builder.ProcessDefinition;

        /// <summary>
        /// Subclasses call this instead of reading Current directly. An edit attempted before an
        /// owner has assigned Current then fails immediately with an InvalidOperationException,
        /// rather than with a NullReferenceException deeper in.
        /// </summary>
        protected T GetCurrent()
        {
            if (Current == null)
            {
                // The message uses the type argument's short name; for example, a TimerBuilder
                // with no timer assigned reports "TimerDefinition is not initialized".
                throw new InvalidOperationException(typeof(T).Name + " is not initialized");
            }

            return Current;
        }
    }
}
