/*
 * Forms the abstract base for workflow activities, adding designer metadata to FormBase:
 * description, image, SVG template, base template and annotation-save policy. Both enums are
 * serialized as strings under Newtonsoft.Json and System.Text.Json. Disabled is read from a
 * delegate given to the constructor and cannot be set. The constructor seeds the inherited
 * parameter list with a required Name and an optional State. Two overridable name sets list the
 * ordinary activity parameters and, empty by default, the annotation ones.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using RenvoVio.Workflow.Core.Designer;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.Core;

public abstract class ActivityBase : FormBase
{
    /// <summary>
    /// Set once by the constructor and never null after it, because a missing delegate is replaced
    /// by one that returns false.
    /// </summary>
    private Func<bool> GetDisabled { get; set; }

    public virtual string Description { get; set; }
    
    public virtual string Image { get; set; }
    
    public virtual string SVGTemplate { get; set; }
    
    public virtual string PluginName { get; }

    public virtual bool AllowCycleTransition { get; } = true;

    public virtual bool IsOutgoingTransitionsReadonly { get; }

    [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    [System.Text.Json.Serialization.JsonConverter(typeof(SystemStringEnumConverter<BaseTemplate>))]
    public virtual BaseTemplate BaseTemplate { get; }

   
    [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    [System.Text.Json.Serialization.JsonConverter(typeof(SystemStringEnumConverter<SaveToAnnotationsPolicy>))]
    public virtual SaveToAnnotationsPolicy SaveToAnnotationsPolicy { get; }

    /// <summary>
    /// Each read calls the constructor's delegate, so the value can change between reads. The
    /// setter throws NotImplementedException, so any code that assigns Disabled on an activity
    /// fails.
    /// </summary>
    public override bool Disabled
    {
        get => GetDisabled();
        set => throw new NotImplementedException();
    }
    
    /// <summary>
    /// A fixed set of parameter names; a subclass changes it only by overriding the property.
    /// </summary>
    public virtual ImmutableHashSet<string> OrdinaryActivityParameters { get; } = ImmutableHashSet.Create(new[]
    {
        "Name",
        "State",
        "IsInitial",
        "IsFinal",
        "IsForSetState",
        "Color",
        "IsAutoSchemeUpdate",
        "UserComment",
        "Annotations",
        "ExecutionTimeout",
        "IdleTimeout",
        "ExceptionsHandlers",
        "DisablePersistState",
        "DisablePersistTransitionHistory",
        "DisablePersistParameters",
        "Implementation",
        "PreExecutionImplementation"
    });
    
    public virtual ImmutableHashSet<string> AnnotationActivityParameters { get; } = ImmutableHashSet<string>.Empty;
    
    
    
    public ActivityBase(Func<bool> getDisabled = null)
    {
        GetDisabled = getDisabled ?? (() => false);
        // Replaces the empty default list, so every activity starts with a required Name and an
        // optional State. The base property is set, since subclasses may compute Parameters from it.
        base.Parameters = new List<CodeActionParameterDefinition>
        {
            new()
            {
                Name = "Name",
                Type = ParameterType.Text,
                IsRequired = true
            },
            new()
            {
                Name = "State",
                Type = ParameterType.Text,
            },
        };
    }
}
