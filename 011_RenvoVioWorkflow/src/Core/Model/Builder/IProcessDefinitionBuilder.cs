/*
 * Declares the root of a fluent builder for editing a ProcessDefinition. Each method returns
 * either this builder or a narrower element builder: actor, parameter, command, timer, code
 * action, activity or transition. The timer and transition builders shown here inherit
 * IProcessDefinitionBuilder, so a chain can move into one element and go on with process-level
 * calls without a break. The edited model is exposed through the ProcessDefinition property. The
 * Get methods hand definitions out through out parameters and keep the chain going.
 */
using System;
using System.Globalization;

namespace RenvoVio.Workflow.Core.Model.Builder
{
    public interface IProcessDefinitionBuilder
    {
        /// <summary>
        /// CreateActor takes a rule along with the name, while UpdateActor takes only the name, so
        /// an update identifies the actor by name alone.
        /// </summary>
        IActorBuilder CreateActor(string name, string rule);
        IActorBuilder CreateOrUpdateActor(string name, string rule);
        IActorBuilder UpdateActor(string name);


        IProcessDefinitionBuilder DeleteActor(string name);

        /// <summary>
        /// purpose defaults to ParameterPurpose.Temporary only here; CreateOrUpdateParameter has no
        /// default, so its callers must always pass a purpose.
        /// </summary>
        IParameterBuilder CreateParameter(string name, Type type, ParameterPurpose purpose = ParameterPurpose.Temporary);

        IParameterBuilder
            CreateOrUpdateParameter(string name, Type type, ParameterPurpose purpose);

        IParameterBuilder UpdateParameter(string name);

        IProcessDefinitionBuilder DeleteParameter(string name);

        ICommandBuilder CreateCommand(string name);
        ICommandBuilder CreateOrUpdateCommand(string name);
        ICommandBuilder UpdateCommand(string name);


        IProcessDefinitionBuilder DeleteCommand(string name);

        ITimerBuilder CreateTimer(string name);
        ICodeActionBuilder CreateCodeAction(string name);
        /// <summary>
        /// CreateCodeCondition, CreateCodeRuleGet and CreateCodeRuleCheck return the same
        /// ICodeActionBuilder as CreateCodeAction, so at this level they differ only in which
        /// method is called.
        /// </summary>
        ICodeActionBuilder CreateCodeCondition(string name);

        ICodeActionBuilder CreateCodeRuleGet(string name);

        ICodeActionBuilder CreateCodeRuleCheck(string name);

        /// <summary>
        /// Common usings are handled by four calls: Set, Add and Remove take params arrays, which
        /// may legally be called with no arguments, and Clear takes none.
        /// </summary>
        IProcessDefinitionBuilder SetCommonUsings(params string[] usings);

        IProcessDefinitionBuilder AddCommonUsings(params string[] usings);

        IProcessDefinitionBuilder RemoveCommonUsings(params string[] usings);

        IProcessDefinitionBuilder ClearCommonUsings();

        ITimerBuilder CreateOrUpdateTimer(string name);

        ITimerBuilder UpdateTimer(string name);


        IProcessDefinitionBuilder DeleteTimer(string name);

        IActivityBuilder CreateActivity(string name);

        /// <summary>
        /// AddActivity accepts an ActivityDefinition that has already been built, unlike
        /// CreateActivity, which takes only a name.
        /// </summary>
        IActivityBuilder AddActivity(ActivityDefinition activity);

        /// <summary>
        /// An inline activity needs a scheme code when created and returns IInlineActivityBuilder;
        /// the UpdateInlineActivity overloads take no scheme code.
        /// </summary>
        IInlineActivityBuilder CreateInlineActivity(string name, string schemeCode);

        IActivityBuilder CreateOrUpdateActivity(string name);

        IInlineActivityBuilder CreateOrUpdateInlineActivity(string name, string schemeCode);

        IActivityBuilder UpdateActivity(string name);

        IInlineActivityBuilder UpdateInlineActivity(string name);

        /// <summary>
        /// The overloads taking ActivityDefinition or TransitionDefinition let a caller act on an
        /// object obtained earlier, through GetActivity, GetTransition or a Ref call, instead of by
        /// name.
        /// </summary>
        IActivityBuilder UpdateActivity(ActivityDefinition activity);

        IInlineActivityBuilder UpdateInlineActivity(ActivityDefinition activity);


        IProcessDefinitionBuilder DeleteActivity(string name);

        IProcessDefinitionBuilder DeleteActivity(ActivityDefinition activity);

        /// <summary>
        /// from and to are ActivityDefinition objects, not names, so both activities must be
        /// obtained first, for example through GetActivity.
        /// </summary>
        ITransitionBuilder CreateTransition(string name, ActivityDefinition from, ActivityDefinition to);

        ITransitionBuilder
            CreateOrUpdateTransition(string name, ActivityDefinition from, ActivityDefinition to);

        ITransitionBuilder UpdateTransition(string name);

        ITransitionBuilder UpdateTransition(TransitionDefinition transition);

        IProcessDefinitionBuilder DeleteTransition(string name);

        IProcessDefinitionBuilder DeleteTransition(TransitionDefinition transition);

        /// <summary>
        /// Each callback receives an element's builder, and the method returns the process builder,
        /// so the chain continues after the loop.
        /// </summary>
        IProcessDefinitionBuilder ForEachActivity(Action<IActivityBuilder> action);
        IProcessDefinitionBuilder ForEachTransition(Action<ITransitionBuilder> action);


        /// <summary>
        /// Inlined and NotInlined take no argument and form a toggle pair.
        /// </summary>
        IProcessDefinitionBuilder Inlined();
        IProcessDefinitionBuilder NotInlined();


        IProcessDefinitionBuilder SetTenantId(string tenantId);


        /// <summary>
        /// These getters return the builder instead of the definition and pass the definition
        /// through the out parameter. That lets it feed CreateTransition or the object overloads
        /// later in the same chain.
        /// </summary>
        IProcessDefinitionBuilder GetActivity(string name, out ActivityDefinition activity);
        IProcessDefinitionBuilder GetTransition(string name, out TransitionDefinition transition);

        ProcessDefinition ProcessDefinition { get; }


        /// <summary>
        /// isDefault defaults to false. A localization is keyed by state name and CultureInfo,
        /// which is how DeleteLocalizationForState picks one to remove, while
        /// DeleteAllLocalizationsForState needs only the state name.
        /// </summary>
        IProcessDefinitionBuilder CreateOrUpdateLocalizationForState(
            string stateName,
            CultureInfo culture,
            string value,
            bool isDefault = false
        );

        IProcessDefinitionBuilder DeleteLocalizationForState(string stateName, CultureInfo culture);

        IProcessDefinitionBuilder DeleteAllLocalizationsForState(string stateName);
    }
}
