/*
 * Builds the parameter definitions that tell a designer form which inputs each condition of the
 * basic plugin accepts, what kind of control each input uses and what defaults it starts with.
 * Each Format method returns a newly created list of CodeActionParameterDefinition objects and
 * reads only enum members and literals, so the methods share no state and can be called in any
 * order. Every entry's Name comes from a ParametersBasicPlugin member, and its Title is that same
 * name passed through CamelCasingToPhrase. Dropdown options come either from fixed strings built
 * from TransitionClassifier names or from enums listed by HelperEnum. The methods are virtual, so
 * a subclass can replace any single format.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RenvoVio.Workflow.Core;
using RenvoVio.Workflow.Core.Helpers;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Plugins.BasicsPlugin;
using RenvoVio.Workflow.Plugins.CustomWorkflowProviders;

namespace RenvoVio.Workflow.Plugins
{
    /// <summary>
    /// The plugin provide actions, conditions and rules. Actions: 
    /// GetVar variable - returns the instance variable
    /// SetVar value variable type - set the value for instance variable. Type not supported!
    /// GetState - returns current state
    /// GetTransitionClassifier - returns the current direction of transition
    /// ApprovedByUsers - returns only users who has approved within the current transition
    /// IsApprovedByUsers - returns true if instance was approved by all participants of transition with specified classifier. Params: users separator classifier (Direct, NotSpecified, Reverse, All all supported)
    /// CheckApproversExist - not recommended. Bad performance
    /// IsApprovedByRoles - returns true if instance was approved by all roles. Params: roles, separator
    /// IsProcessFinish - returns true if instance finish state
    /// IsApproveComplete - returns true if instance was approved by all approvers
    /// Subprocess params(name, parameters splitted by ';', stages splitted by ';')
    /// CheckAllSubprocessesCompleted - returns true if all subprocesses of type start or subSQL both completed. Params: Mode (number) of checking 0 for all subprocesses, 1 for only with type SQL, 2 for only with start
    /// Exception message
    /// </summary>
    public partial class BasicPlugin : WorkflowPluginWithRuleProvider<ActionsBasicPlugin, ActionsAsyncBasicPlugin, ConditionsBasicPlugin, ConditionsAsyncBasicPlugin, RulesBasicPlugin, RulesAsyncBasicPlugin>
    {
        /// <summary>
        /// Format checkApproversExist action
        /// </summary>
        public virtual List<CodeActionParameterDefinition> FormatCheckApproversExist()
        {
            // Returns three entries in this order: a required classifier dropdown, an optional
            // BeginningWithRoot checkbox and an optional ActivityName text field. The combined
            // dropdown options hold several classifier names joined by ", ". For example, the
            // "All" option's value is the Direct, NotSpecified and Reverse names in that order.
            // Any code that reads the stored value therefore has to split on that separator rather
            // than expect a single name.
            return new List<CodeActionParameterDefinition>
                   {
                       new CodeActionParameterDefinition()
                       {
                           // Each combined DropdownValue takes two arguments: the label first,
                           // such as "All" or "Direct and NotSpecified", then the joined names.
                           // The three single-classifier options use the same name for both
                           // arguments. DefaultValue is built with the same interpolation as the
                           // "Direct and NotSpecified" option's value, so the two strings match
                           // exactly. Reordering the names in either place would leave the default
                           // matching no option.
                           Type = ParameterType.Dropdown,
                           Name = ParametersBasicPlugin.TransitionClassifier.GetName(),
                           Title = ParametersBasicPlugin.TransitionClassifier.GetName().CamelCasingToPhrase(),

                           DropdownValues = new List<DropdownValue>
                                            {
                                                new DropdownValue("All", $"{TransitionClassifier.Direct.GetName()}, {TransitionClassifier.NotSpecified.GetName()}, {TransitionClassifier.Reverse.GetName()}"), 
                                                new DropdownValue("Direct and NotSpecified", $"{TransitionClassifier.Direct.GetName()}, {TransitionClassifier.NotSpecified.GetName()}"), 
                                                new DropdownValue(TransitionClassifier.Direct.GetName(), TransitionClassifier.Direct.GetName()), 
                                                new DropdownValue(TransitionClassifier.NotSpecified.GetName(), TransitionClassifier.NotSpecified.GetName()), 
                                                new DropdownValue(TransitionClassifier.Reverse.GetName(), TransitionClassifier.Reverse.GetName()),
                                            },
                           DefaultValue = $"{TransitionClassifier.Direct.GetName()}, {TransitionClassifier.NotSpecified.GetName()}",
                           IsRequired = true
                       },
                       new CodeActionParameterDefinition()
                       {
                           Type = ParameterType.Checkbox,
                           Name = ParametersBasicPlugin.BeginningWithRoot.GetName(),
                           Title = ParametersBasicPlugin.BeginningWithRoot.GetName().CamelCasingToPhrase(),
                           DefaultValue = false.ToLowerCaseString(),
                           IsRequired = false
                       },
                       new CodeActionParameterDefinition()
                       {
                           Type = ParameterType.Text,
                           Name = ParametersBasicPlugin.ActivityName.GetName(),
                           Title = ParametersBasicPlugin.ActivityName.GetName().CamelCasingToPhrase(),
                           DefaultValue = null,
                           IsRequired = false
                       }
                   };
        }

        /// <summary>
        /// Format checkHTTPRequest action
        /// </summary>
        public virtual List<CodeActionParameterDefinition> FormatCheckHTTPRequest()
        {
            // Returns fourteen entries, grouped by the inline comments: connection data (Url,
            // Username, Password), the Post checkbox, how to store the response, how to compare
            // the result, and extra data for POST requests. Checkbox defaults are strings made by
            // ToLowerCaseString rather than booleans. ParameterName defaults to the HTTPRequest
            // async action's name with "_Result" appended. ResultFieldValue defaults to the
            // lowercase text of true and CompareType defaults to Equal. Together these make the
            // unconfigured condition compare the request result with that text. Separator,
            // AddProcessInstanceParameters and ContentType are marked required but each has a
            // default, so the form already holds a value for them.
            return new List<CodeActionParameterDefinition>
                   {
                       // Common
                       new CodeActionParameterDefinition
                       {
                           // Only Url is required in the connection group. Username and Password
                           // are optional plain Text fields with no default, so a request can be
                           // configured without credentials.
                           Type = ParameterType.Text,
                           Name = ParametersBasicPlugin.Url.GetName(),
                           Title = ParametersBasicPlugin.Url.GetName().CamelCasingToPhrase(),
                           IsRequired = true
                       },
                       new CodeActionParameterDefinition
                       {
                           Type = ParameterType.Text,
                           Name = ParametersBasicPlugin.Username.GetName(),
                           Title = ParametersBasicPlugin.Username.GetName().CamelCasingToPhrase(),
                           IsRequired = false
                       },
                       new CodeActionParameterDefinition
                       {
                           Type = ParameterType.Text,
                           Name = ParametersBasicPlugin.Password.GetName(),
                           Title = ParametersBasicPlugin.Password.GetName().CamelCasingToPhrase(),
                           IsRequired = false
                       },

                       // POST request
                       new CodeActionParameterDefinition
                       {
                           Type = ParameterType.Checkbox,
                           Name = ParametersBasicPlugin.Post.GetName(),
                           Title = ParametersBasicPlugin.Post.GetName().CamelCasingToPhrase(),
                           DefaultValue = false.ToLowerCaseString(),
                           IsRequired = false
                       },

                       // Save result
                       new CodeActionParameterDefinition
                       {
                           Type = ParameterType.Checkbox,
                           Name = ParametersBasicPlugin.StoreResponse.GetName(),
                           Title = ParametersBasicPlugin.StoreResponse.GetName().CamelCasingToPhrase(),
                           DefaultValue = false.ToLowerCaseString(),
                           IsRequired = false
                       },
                       new CodeActionParameterDefinition
                       {
                           Type = ParameterType.Text,
                           Name = ParametersBasicPlugin.ParameterName.GetName(),
                           Title = ParametersBasicPlugin.ParameterName.GetName().CamelCasingToPhrase(),
                           Comment = "Parameter name for store",
                           DefaultValue = $"{ActionsAsyncBasicPlugin.HTTPRequest.Name()}_Result",
                           IsRequired = false
                       },
                       new CodeActionParameterDefinition
                       {
                           Type = ParameterType.Dropdown,
                           DropdownValues = HelperEnum.ToDropdownList(true, ParameterPurpose.System),
                           DefaultValue = ParameterPurpose.Temporary.GetName(),
                           Name = ParametersBasicPlugin.ParameterPurpose.Name(),
                           Title = ParametersBasicPlugin.ParameterPurpose.Name().CamelCasingToPhrase(),
                           Comment = "ParameterPurpose for store",
                           IsRequired = true
                       },

                       //Compare result
                       new CodeActionParameterDefinition
                       {
                           Type = ParameterType.Text,
                           Name = ParametersBasicPlugin.ResultFieldName.GetName(),
                           Title = ParametersBasicPlugin.ResultFieldName.GetName().CamelCasingToPhrase(),
                           Comment = "Selector for json. If not set - value will be compare with all result",
                           IsRequired = false
                       },
                       new CodeActionParameterDefinition
                       {
                           Type = ParameterType.Dropdown,
                           DropdownValues = HelperEnum.GetValuesWithoutDefault(true, CompareType.NotCorrect).Select(x => new DropdownValue(x.Name())).ToList(),
                           DefaultValue = CompareType.Equal.GetName(),
                           Name = ParametersBasicPlugin.CompareType.GetName(),
                           Title = ParametersBasicPlugin.CompareType.GetName().CamelCasingToPhrase(),
                           Comment = "Compare format: request result - operator - value from form",
                           IsRequired = true
                       },
                       new CodeActionParameterDefinition
                       {
                           Type = ParameterType.TextArea,
                           Name = ParametersBasicPlugin.ResultFieldValue.GetName(),
                           Title = ParametersBasicPlugin.ResultFieldValue.GetName().CamelCasingToPhrase(),
                           DefaultValue = true.ToLowerCaseString(),
                           Comment = "For In/NotIn type compare set values with separator. Example: value1, value2, value3",
                           IsRequired = true
                       },
                       new CodeActionParameterDefinition
                       {
                           Type = ParameterType.Text,
                           Name = ParametersBasicPlugin.Separator.GetName(),
                           Title = ParametersBasicPlugin.Separator.GetName().CamelCasingToPhrase(),
                           DefaultValue = ",",
                           Comment = "Only for In/NotIn type compare",
                           IsRequired = true
                       },

                       // Post parameters
                       new CodeActionParameterDefinition
                       {
                           Type = ParameterType.Checkbox,
                           Name = ParametersBasicPlugin.AddProcessInstanceParameters.GetName(),
                           Title = "Add process Id and scheme in parameters",
                           Comment = "Only for post request",
                           DefaultValue = true.ToLowerCaseString(),
                           IsRequired = true
                       },
                       new CodeActionParameterDefinition
                       {
                           Type = ParameterType.Dropdown,
                           DropdownValues = HelperEnum.GetValuesWithoutDefault(true, ContentTypeHeaderHTTP.NotCorrect).Select(x => new DropdownValue(x.Description(), x.Name())).ToList(),
                           DefaultValue = ContentTypeHeaderHTTP.Json.GetName(),
                           Name = ParametersBasicPlugin.ContentType.GetName(),
                           Title = ParametersBasicPlugin.ContentType.GetName().CamelCasingToPhrase(),
                           Comment = "Only for post request",
                           IsRequired = true
                       },
                       new CodeActionParameterDefinition
                       {
                           Type = ParameterType.TextArea,
                           Name = ParametersBasicPlugin.Headers.GetName(),
                           Title = ParametersBasicPlugin.Headers.GetName().CamelCasingToPhrase(),
                           Comment = "Example: header1 = value1; header2 = value2;",
                           IsRequired = false
                       },
                       new CodeActionParameterDefinition
                       {
                           Type = ParameterType.TextArea,
                           Name = ParametersBasicPlugin.Parameters.GetName(),
                           Title = ParametersBasicPlugin.Parameters.GetName().CamelCasingToPhrase(),
                           Comment = "Only for post request",
                           IsRequired = false
                       },
                   };
        }

        /// <summary>
        /// Format isApprovedByUsers action
        /// </summary>
        public virtual List<CodeActionParameterDefinition> FormatIsApprovedByUsers()
        {
            // Returns two entries: a required Users text area and a required Separator with a
            // default of ",". The separator is stored as its own value and is not combined with
            // the user list here. Whatever splits the list is expected to read both values.
            return new List<CodeActionParameterDefinition>
                   {
                       new CodeActionParameterDefinition
                       {
                           // A TextArea is used so a long list of names fits. The comment gives
                           // the expected format, with names separated by the value of the
                           // Separator entry that follows.
                           Type = ParameterType.TextArea,
                           Name = ParametersBasicPlugin.Users.GetName(),
                           Title = ParametersBasicPlugin.Users.GetName().CamelCasingToPhrase(),
                           Comment = "Example: User1, User2",
                           IsRequired = true
                       },
                       new CodeActionParameterDefinition
                       {
                           Type = ParameterType.Text,
                           Name = ParametersBasicPlugin.Separator.GetName(),
                           Title = ParametersBasicPlugin.Separator.GetName().CamelCasingToPhrase(),
                           DefaultValue = ",",
                           IsRequired = true
                       }
                   };
        }

        /// <summary>
        /// Format isApprovedByRoles action
        /// </summary>
        public virtual List<CodeActionParameterDefinition> FormatIsApprovedByRoles()
        {
            // Has the same two-entry shape as FormatIsApprovedByUsers, with Roles in place of
            // Users and the same "," default separator. A change to how one list is split would
            // likely need matching in the other.
            return new List<CodeActionParameterDefinition>
                   {
                       new CodeActionParameterDefinition
                       {
                           // A required TextArea that holds the role names. The example shows them
                           // joined by a comma and a space.
                           Type = ParameterType.TextArea,
                           Name = ParametersBasicPlugin.Roles.GetName(),
                           Title = ParametersBasicPlugin.Roles.GetName().CamelCasingToPhrase(),
                           Comment = "Example: Role1, Role2",
                           IsRequired = true
                       },
                       new CodeActionParameterDefinition
                       {
                           Type = ParameterType.Text,
                           Name = ParametersBasicPlugin.Separator.GetName(),
                           Title = ParametersBasicPlugin.Separator.GetName().CamelCasingToPhrase(),
                           DefaultValue = ",",
                           IsRequired = true
                       }
                   };
        }

        /// <summary>
        /// Format isApproveComplete action
        /// </summary>
        public virtual List<CodeActionParameterDefinition> FormatIsApproveComplete()
        {
            // IsApproveComplete takes no parameters, so an empty list is returned rather than
            // null. A caller can enumerate the result without a null check.
            return new List<CodeActionParameterDefinition>();
        }

        /// <summary>
        /// Format isProcessFinish action
        /// </summary>
        public virtual List<CodeActionParameterDefinition> FormatIsProcessFinish()
        {
            // Returns one optional entry, ProcessId, so the condition can also test an instance
            // other than the current one. According to its Comment, leaving the field empty means
            // the current process is used.
            return new List<CodeActionParameterDefinition>
                   {
                       new CodeActionParameterDefinition
                       {
                           // A free Text field with no default. The list itself does not check the
                           // format of the id.
                           Type = ParameterType.Text,
                           Name = ParametersBasicPlugin.ProcessId.GetName(),
                           Title = ParametersBasicPlugin.ProcessId.GetName().CamelCasingToPhrase(),
                           Comment = "If not set will be use id for current process",
                           IsRequired = false
                       }
                   };
        }

        /// <summary>
        /// Format checkAllSubprocessesCompleted action
        /// </summary>
        public virtual List<CodeActionParameterDefinition> FormatCheckAllSubprocessesCompleted()
        {
            // Returns one required Mode dropdown whose options are CheckMode member names, not
            // numbers. Its default is the AllSubprocesses name.
            return new List<CodeActionParameterDefinition>
                   {
                       new CodeActionParameterDefinition
                       {
                           // GetValuesWithoutDefault receives CheckMode.NotCorrect, and each
                           // resulting value becomes a DropdownValue built from its name alone.
                           // This differs from the ContentType list, which passes both a
                           // description and a name.
                           Type = ParameterType.Dropdown,
                           DropdownValues = HelperEnum.GetValuesWithoutDefault(true, CheckMode.NotCorrect).Select(x => new DropdownValue(x.Name())).ToList(),
                           DefaultValue = CheckMode.AllSubprocesses.GetName(),
                           Name = ParametersBasicPlugin.Mode.GetName(),
                           Title = ParametersBasicPlugin.Mode.GetName().CamelCasingToPhrase(),
                           IsRequired = true
                       }
                   };
        }
    }
}
