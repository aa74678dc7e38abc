/*
 * Builds the parameter-form definitions that the plugin exposes for its actions: an HTTP request,
 * filling approvers from users, filling approvers from roles, and checking a parameter. Each
 * method returns a new list of CodeActionParameterDefinition entries, and the list order is the
 * order of the fields. Field names come from ParametersBasicPlugin values, and most titles are
 * those names passed through CamelCasingToPhrase. The only state read is ApproversInStageAsync,
 * which changes which fields the user-approver form offers and which of them are required. The
 * methods are virtual, so a subclass can change any form.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using RenvoVio.Workflow.Core;
using RenvoVio.Workflow.Core.Builder;
using RenvoVio.Workflow.Core.Helpers;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.Plugins.BasicsPlugin;
using RenvoVio.Workflow.Plugins.CustomWorkflowProviders;
using RenvoVio.Workflow.Plugins.Default.IdentityDataProvider;

namespace RenvoVio.Workflow.Plugins
{
    public partial class BasicPlugin : WorkflowPluginWithRuleProvider<ActionsBasicPlugin, ActionsAsyncBasicPlugin,
        ConditionsBasicPlugin,
        ConditionsAsyncBasicPlugin, RulesBasicPlugin, RulesAsyncBasicPlugin>
    {
        /// <summary>
        /// Returns eleven field definitions. Only Url, ParameterPurpose, ContentType and
        /// AddProcessInstanceParameters are required; the other seven may be left empty.
        /// </summary>
        public virtual List<CodeActionParameterDefinition> FormatHTTPRequest()
        {
            // A new list is built on every call, so a caller can change the returned definitions
            // without affecting later calls.
            return new List<CodeActionParameterDefinition>()
            {
                new CodeActionParameterDefinition()
                {
                    // Url is the only required text field; Username and Password are optional. The
                    // Post and StoreResponse checkboxes default to false. The ParameterName
                    // default appends "_Result" to the HTTPRequest action's Name(), so a name of X
                    // gives "X_Result". The ParameterPurpose dropdown passes
                    // ParameterPurpose.System to ToDropdownList, and its field name and title use
                    // Name() rather than GetName(). ContentType options skip NotCorrect, each made
                    // from the value's Description() and Name(), with Json as the default.
                    // AddProcessInstanceParameters is the one field with a fixed title rather than
                    // a derived one.
                    Type = ParameterType.Text,
                    Name = ParametersBasicPlugin.Url.GetName(),
                    Title = ParametersBasicPlugin.Url.GetName().CamelCasingToPhrase(),
                    IsRequired = true
                },

                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Text,
                    Name = ParametersBasicPlugin.Username.GetName(),
                    Title = ParametersBasicPlugin.Username.GetName().CamelCasingToPhrase(),
                    IsRequired = false
                },

                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Text,
                    Name = ParametersBasicPlugin.Password.GetName(),
                    Title = ParametersBasicPlugin.Password.GetName().CamelCasingToPhrase(),
                    IsRequired = false
                },

                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Checkbox,
                    Name = ParametersBasicPlugin.Post.GetName(),
                    Title = ParametersBasicPlugin.Post.GetName().CamelCasingToPhrase(),
                    DefaultValue = false.ToLowerCaseString(),
                    IsRequired = false
                },

                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Checkbox,
                    Name = ParametersBasicPlugin.StoreResponse.GetName(),
                    Title = ParametersBasicPlugin.StoreResponse.GetName().CamelCasingToPhrase(),
                    DefaultValue = false.ToLowerCaseString(),
                    IsRequired = false
                },

                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Text,
                    Name = ParametersBasicPlugin.ParameterName.GetName(),
                    Comment = "Parameter name for store",
                    Title = ParametersBasicPlugin.ParameterName.GetName().CamelCasingToPhrase(),
                    DefaultValue = ActionsAsyncBasicPlugin.HTTPRequest.Name() + "_Result",
                    IsRequired = false
                },

                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Dropdown,
                    DropdownValues = HelperEnum.ToDropdownList<ParameterPurpose>(true, ParameterPurpose.System),
                    DefaultValue = ParameterPurpose.Temporary.GetName(),
                    Name = ParametersBasicPlugin.ParameterPurpose.Name(),
                    Title = ParametersBasicPlugin.ParameterPurpose.Name().CamelCasingToPhrase(),
                    Comment = "ParameterPurpose for store",
                    IsRequired = true
                },

                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Dropdown,
                    DropdownValues = HelperEnum.GetValuesWithoutDefault<ContentTypeHeaderHTTP>(true, ContentTypeHeaderHTTP.NotCorrect)
                                                     .Select(x => new DropdownValue(x.Description(), x.Name())).ToList(),
                    DefaultValue = ContentTypeHeaderHTTP.Json.GetName(),
                    Name = ParametersBasicPlugin.ContentType.GetName(),
                    Title = ParametersBasicPlugin.ContentType.GetName().CamelCasingToPhrase(),
                    Comment = "Only for post request",
                    IsRequired = true
                },

                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Checkbox,
                    Name = ParametersBasicPlugin.AddProcessInstanceParameters.GetName(),
                    Title = "Add process Id and scheme in parameters",
                    Comment = "Only for post request",
                    DefaultValue = true.ToLowerCaseString(),
                    IsRequired = true
                },

                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.TextArea,
                    Name = ParametersBasicPlugin.Headers.GetName(),
                    Title = ParametersBasicPlugin.Headers.GetName().CamelCasingToPhrase(),
                    Comment = "Example: header1 = value1; header2 = value2;",
                    IsRequired = false
                },


                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.TextArea,
                    Name = ParametersBasicPlugin.Parameters.GetName(),
                    Title = ParametersBasicPlugin.Parameters.GetName().CamelCasingToPhrase(),

                    Comment = "Only for post request",
                    IsRequired = false
                }
            };
        }

        /// <summary>
        /// Returns three fields when ApproversInStageAsync is null and five when it is set. With
        /// the delegate present, Users and Separator stop being required, and GetUsersFrom and
        /// StageName are added so users can come from the delegate instead of typed names.
        /// </summary>
        public virtual List<CodeActionParameterDefinition> FormatFillApproversUsers()
        {
            // The list is filled step by step because both its length and the required flags
            // depend on the branch taken.
            var result = new List<CodeActionParameterDefinition>();
            // With no delegate, typed names are the only source of approvers, so Users and
            // Separator must be filled in this branch.
            if (ApproversInStageAsync == null)
            {
                // Users holds the approver names, and the Separator field below splits them.
                result.Add(new CodeActionParameterDefinition()
                {
                    Type = ParameterType.TextArea,
                    Name = ParametersBasicPlugin.Users.GetName(),
                    Title = ParametersBasicPlugin.Users.GetName().CamelCasingToPhrase(),
                    Comment = "Example: User1, User2",
                    IsRequired = true
                });

                // Separator defaults to a comma, which matches the "User1, User2" example on
                // Users.
                result.Add(new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Text,
                    Name = ParametersBasicPlugin.Separator.GetName(),
                    Title = ParametersBasicPlugin.Separator.GetName().CamelCasingToPhrase(),
                    DefaultValue = ",",
                    IsRequired = true
                });

                // RequiredApprovalsNumber is a Number field, but its default is the string "0",
                // because DefaultValue holds text. It is optional in both branches.
                result.Add(new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Number,
                    Name = ParametersBasicPlugin.RequiredApprovalsNumber.GetName(),
                    Title = ParametersBasicPlugin.RequiredApprovalsNumber.GetName().CamelCasingToPhrase(),
                    DefaultValue = "0",
                    IsRequired = false
                });
            }
            else
            {
                // Same Users field as the null branch, but optional, because GetUsersFrom can pick
                // the delegate as the source and leave this field unused.
                result.Add(new CodeActionParameterDefinition()
                {
                    Type = ParameterType.TextArea,
                    Name = ParametersBasicPlugin.Users.GetName(),
                    Title = ParametersBasicPlugin.Users.GetName().CamelCasingToPhrase(),
                    Comment = "Example: User1, User2",
                    IsRequired = false
                });

                // Separator is optional here for the same reason, since it only matters when Users
                // is read.
                result.Add(new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Text,
                    Name = ParametersBasicPlugin.Separator.GetName(),
                    Title = ParametersBasicPlugin.Separator.GetName().CamelCasingToPhrase(),
                    DefaultValue = ",",
                    IsRequired = false
                });

                // Identical to the null-branch definition; it is repeated so the field order stays
                // Users, Separator, RequiredApprovalsNumber in both forms.
                result.Add(new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Number,
                    Name = ParametersBasicPlugin.RequiredApprovalsNumber.GetName(),
                    Title = ParametersBasicPlugin.RequiredApprovalsNumber.GetName().CamelCasingToPhrase(),
                    DefaultValue = "0",
                    IsRequired = false
                });


                // The source selector passes GetUsersFrom.NotCorrect to ToDropdownList and
                // defaults to FromParameters, so a new form reads the Users field until the user
                // changes it. It is required, so a source is always chosen.
                result.Add(new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Dropdown,
                    Name = ParametersBasicPlugin.GetUsersFrom.GetName(),
                    Title = ParametersBasicPlugin.GetUsersFrom.GetName().CamelCasingToPhrase(),
                    DropdownValues = HelperEnum.ToDropdownList<GetUsersFrom>(true, GetUsersFrom.NotCorrect),
                    DefaultValue = GetUsersFrom.FromParameters.GetName(),
                    Comment = "If fill from delegate, parameter \"Users\" value ignore",
                    IsRequired = true
                });

                // StageName is optional, so it may be left blank even when the delegate is chosen.
                result.Add(new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Text,
                    Name = ParametersBasicPlugin.StageName.GetName(),
                    Title = ParametersBasicPlugin.StageName.GetName().CamelCasingToPhrase(),
                    Comment = "Use for getting Users from delegate",
                    IsRequired = false
                });
            }

            // The caller gets either the three-entry or the five-entry form, depending on whether
            // ApproversInStageAsync was null when this ran.
            return result;
        }

        /// <summary>
        /// Returns the same three-field shape as the no-delegate user form, with Roles in place of
        /// Users. It does not check ApproversInStageAsync, so it always returns these three
        /// entries.
        /// </summary>
        public virtual List<CodeActionParameterDefinition> FormatFillApproversRoles()
        {
            // Roles and Separator are required, and Separator defaults to a comma.
            // RequiredApprovalsNumber is optional with default "0".
            return new List<CodeActionParameterDefinition>()
            {
                new CodeActionParameterDefinition()
                {
                    // Roles is a TextArea so that a long, separated list can be entered.
                    Type = ParameterType.TextArea,
                    Name = ParametersBasicPlugin.Roles.GetName(),
                    Title = ParametersBasicPlugin.Roles.GetName().CamelCasingToPhrase(),
                    Comment = "Example: Role1, Role2",
                    IsRequired = true
                },

                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Text,
                    Name = ParametersBasicPlugin.Separator.GetName(),
                    Title = ParametersBasicPlugin.Separator.GetName().CamelCasingToPhrase(),
                    DefaultValue = ",",
                    IsRequired = true
                },

                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Number,
                    Name = ParametersBasicPlugin.RequiredApprovalsNumber.GetName(),
                    Title = ParametersBasicPlugin.RequiredApprovalsNumber.GetName().CamelCasingToPhrase(),
                    DefaultValue = "0",
                    IsRequired = false
                }
            };
        }

        /// <summary>
        /// Returns five fields for comparing a stored parameter with a value from the form.
        /// ParameterName, CompareType, Separator and ForRootProcess are required; Value is not, so
        /// an empty comparison value can be submitted.
        /// </summary>
        public virtual List<CodeActionParameterDefinition> FormatCheckParameter()
        {
            // Separator is required with a comma default even though it only applies to In/NotIn
            // compares, so the field always has a value whatever the compare type.
            return new List<CodeActionParameterDefinition>()
            {
                new CodeActionParameterDefinition()
                {
                    // ParameterName is plain text and required. CompareType options skip
                    // NotCorrect, each built from Name() alone, so the shown text and the stored
                    // value are the same string. Equal is the default. ForRootProcess is a
                    // required checkbox that defaults to false.
                    Type = ParameterType.Text,
                    Name = ParametersBasicPlugin.ParameterName.GetName(),
                    Title = ParametersBasicPlugin.ParameterName.GetName().CamelCasingToPhrase(),
                    IsRequired = true
                },

                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Dropdown,
                    DropdownValues = HelperEnum.GetValuesWithoutDefault<CompareType>(true, CompareType.NotCorrect)
                                                     .Select(x => new DropdownValue(x.Name())).ToList(),
                    DefaultValue = CompareType.Equal.GetName(),
                    Name = ParametersBasicPlugin.CompareType.GetName(),
                    Title = ParametersBasicPlugin.CompareType.GetName().CamelCasingToPhrase(),
                    Comment = "Compare format: parameter - operator - value from form",
                    IsRequired = true
                },

                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.TextArea,
                    Name = ParametersBasicPlugin.Value.GetName(),
                    Title = ParametersBasicPlugin.Value.GetName().CamelCasingToPhrase(),
                    IsRequired = false,
                    Comment = "For In/NotIn type compare set values with separator. Example: value1, value2, value3"
                },

                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Text,
                    Name = ParametersBasicPlugin.Separator.GetName(),
                    Title = ParametersBasicPlugin.Separator.GetName().CamelCasingToPhrase(),
                    DefaultValue = ",",
                    Comment = "Only for In/NotIn type compare",
                    IsRequired = true
                },

                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Checkbox,
                    Name = ParametersBasicPlugin.ForRootProcess.GetName(),
                    Title = ParametersBasicPlugin.ForRootProcess.GetName().CamelCasingToPhrase(),
                    IsRequired = true,
                    DefaultValue = false.ToLowerCaseString()
                }
            };
        }
    }
}
