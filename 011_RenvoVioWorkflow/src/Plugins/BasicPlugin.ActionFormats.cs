/*
 * Builds the parameter definitions that describe each basic plugin action's inputs: their field
 * type, whether they are required, and default values. Each method creates and returns a new list
 * on every call. Every entry's Name is the ParametersBasicPlugin enum name, and its Title is that
 * same name turned into a phrase by CamelCasingToPhrase(true). FormatSendEmail is the only method
 * whose list depends on plugin settings. It passes each mail server field through
 * IfSettingNotSetOrShowSettingsParameters and pre-fills the field with SettingValue.
 */
using RenvoVio.Workflow.Core;
using RenvoVio.Workflow.Core.Helpers;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Plugins.BasicsPlugin;
using RenvoVio.Workflow.Plugins.CustomWorkflowProviders;
using System;
using System.Collections.Generic;

namespace RenvoVio.Workflow.Plugins
{
    public partial class BasicPlugin : WorkflowPluginWithRuleProvider<ActionsBasicPlugin, ActionsAsyncBasicPlugin, ConditionsBasicPlugin,
        ConditionsAsyncBasicPlugin, RulesBasicPlugin, RulesAsyncBasicPlugin>
    {
        /// <summary>
        /// Formats the set activity.
        /// </summary>
        /// <returns>List&lt;CodeActionParameterDefinition&gt;.</returns>
        public virtual List<CodeActionParameterDefinition> FormatSetActivity()
        {
            // Returns a fresh list on each call, so a caller that edits or appends to it does not
            // change the result of later calls. Because the method is virtual, a derived plugin
            // can replace the definitions.
            return new List<CodeActionParameterDefinition>
            {
                new CodeActionParameterDefinition()
                {
                    // The activity name is free text and required. Name and Title both come from
                    // the same enum member, so renaming ParametersBasicPlugin.ActivityName changes
                    // the stored key as well as the displayed label.
                    Type=ParameterType.Text,
                    Name = HelperEnum.GetName<ParametersBasicPlugin>(ParametersBasicPlugin.ActivityName),
                    Title= HelperEnum.GetName<ParametersBasicPlugin>(ParametersBasicPlugin.ActivityName).CamelCasingToPhrase(true),
                    IsRequired = true,
                },
                new CodeActionParameterDefinition
                {
                    Type = ParameterType.Dropdown,
                    DropdownValues =  HelperEnum.ToDropdownList<SetAfter>(true, SetAfter.NotCorrect),
                    DefaultValue = HelperEnum.GetName(SetAfter.AfterAction),
                    Name = HelperEnum.GetName<ParametersBasicPlugin>(ParametersBasicPlugin.SetAfter),
                    Title = HelperEnum.GetName<ParametersBasicPlugin>(ParametersBasicPlugin.SetAfter).CamelCasingToPhrase(true),
                    IsRequired = true
                }
            };
        }

        /// <summary>
        /// Formats the execute command.
        /// </summary>
        /// <returns>List&lt;CodeActionParameterDefinition&gt;.</returns>
        public virtual List<CodeActionParameterDefinition> FormatsExecuteCommand()
        {
            // Defines two entries for executing a command: the command name and the target process
            // id. Both are required here, unlike the optional process id in FormatsSetState.
            return new List<CodeActionParameterDefinition>
            {
                new CodeActionParameterDefinition()
                {
                    // The command name is a required text field keyed by the CommandName enum
                    // member.
                    Type=ParameterType.Text,
                    Name = HelperEnum.GetName<ParametersBasicPlugin>(ParametersBasicPlugin.CommandName),
                    Title= HelperEnum.GetName<ParametersBasicPlugin>(ParametersBasicPlugin.CommandName).CamelCasingToPhrase(true),
                    IsRequired = true,
                },
                new CodeActionParameterDefinition()
                {
                    Type=ParameterType.Text,
                    Name = HelperEnum.GetName<ParametersBasicPlugin>(ParametersBasicPlugin.ProcessId),
                    Title= HelperEnum.GetName<ParametersBasicPlugin>(ParametersBasicPlugin.ProcessId).CamelCasingToPhrase(true),
                    IsRequired = true,
                }
            };
        }

        /// <summary>
        /// Formats the set state.
        /// </summary>
        /// <returns>List&lt;CodeActionParameterDefinition&gt;.</returns>
        public virtual List<CodeActionParameterDefinition> FormatsSetState()
        {
            // Uses the same first two entries as FormatSetActivity, with StateName in place of
            // ActivityName and the same SetAfter dropdown. It then adds an optional process id.
            return new List<CodeActionParameterDefinition>
            {
                new CodeActionParameterDefinition()
                {
                    // The state name is a required text field. The SetAfter dropdown that follows
                    // lists SetAfter values, built by ToDropdownList with SetAfter.NotCorrect
                    // passed in. It defaults to the name of SetAfter.AfterAction, so the default
                    // is stored as the enum name string rather than the enum value.
                    Type=ParameterType.Text,
                    Name = HelperEnum.GetName<ParametersBasicPlugin>(ParametersBasicPlugin.StateName),
                    Title= HelperEnum.GetName<ParametersBasicPlugin>(ParametersBasicPlugin.StateName).CamelCasingToPhrase(true),
                    IsRequired = true,
                },
                new CodeActionParameterDefinition
                {
                    Type = ParameterType.Dropdown,
                    DropdownValues =  HelperEnum.ToDropdownList<SetAfter>(true, SetAfter.NotCorrect),
                    DefaultValue = HelperEnum.GetName(SetAfter.AfterAction),
                    Name = HelperEnum.GetName<ParametersBasicPlugin>(ParametersBasicPlugin.SetAfter),
                    Title = HelperEnum.GetName<ParametersBasicPlugin>(ParametersBasicPlugin.SetAfter).CamelCasingToPhrase(true),
                    IsRequired = true
                },
                new CodeActionParameterDefinition()
                {
                    Type=ParameterType.Text,
                    Name = HelperEnum.GetName<ParametersBasicPlugin>(ParametersBasicPlugin.ProcessId),
                    Title= HelperEnum.GetName<ParametersBasicPlugin>(ParametersBasicPlugin.ProcessId).CamelCasingToPhrase(true),
                    Comment = "If not set will be use current process id",
                    IsRequired = false,
                }
            };
        }

        /// <summary>
        /// Formats the remove parameter.
        /// </summary>
        /// <returns>List&lt;CodeActionParameterDefinition&gt;.</returns>
        public virtual List<CodeActionParameterDefinition> FormatRemoveParameter()
        {
            // Defines two entries for removing a parameter: its name and a required ForRootProcess
            // checkbox. The checkbox default is the string form of false from ToLowerCaseString,
            // not a boolean, because DefaultValue holds text here.
            return new List<CodeActionParameterDefinition>
            {
                new CodeActionParameterDefinition()
                {
                    // The parameter name is required text. FormatSetParameter uses the same key,
                    // so both actions address a parameter the same way.
                    Type=ParameterType.Text,
                    Name = HelperEnum.GetName<ParametersBasicPlugin>(ParametersBasicPlugin.ParameterName),
                    Title= HelperEnum.GetName<ParametersBasicPlugin>(ParametersBasicPlugin.ParameterName).CamelCasingToPhrase(true),
                    IsRequired = true,
                },
                new CodeActionParameterDefinition
                {
                    Type = ParameterType.Checkbox,
                    Name = HelperEnum.GetName<ParametersBasicPlugin>(ParametersBasicPlugin.ForRootProcess),
                    Title = HelperEnum.GetName<ParametersBasicPlugin>(ParametersBasicPlugin.ForRootProcess).CamelCasingToPhrase(true),
                    IsRequired = true,
                    DefaultValue = false.ToLowerCaseString()
                }
            };
        }

        /// <summary>
        /// Formats the set parameter.
        /// </summary>
        /// <returns>List&lt;CodeActionParameterDefinition&gt;.</returns>
        public virtual List<CodeActionParameterDefinition> FormatSetParameter()
        {
            // Has the same shape as FormatRemoveParameter, plus a required Value text field
            // between the name and the ForRootProcess checkbox. The list order is ParameterName,
            // Value, ForRootProcess.
            return new List<CodeActionParameterDefinition>
            {
                new CodeActionParameterDefinition()
                {
                    // The parameter name comes first; the value entry that follows is plain text,
                    // so any typing of the value is left to the code that consumes it.
                    Type=ParameterType.Text,
                    Name = HelperEnum.GetName<ParametersBasicPlugin>(ParametersBasicPlugin.ParameterName),
                    Title= HelperEnum.GetName<ParametersBasicPlugin>(ParametersBasicPlugin.ParameterName).CamelCasingToPhrase(true),
                    IsRequired = true,
                },
                new CodeActionParameterDefinition()
                {
                    Type=ParameterType.Text,
                    Name = HelperEnum.GetName<ParametersBasicPlugin>(ParametersBasicPlugin.Value),
                    Title= HelperEnum.GetName<ParametersBasicPlugin>(ParametersBasicPlugin.Value).CamelCasingToPhrase(true),
                    IsRequired = true,
                },
                new CodeActionParameterDefinition
                {
                    Type = ParameterType.Checkbox,
                    Name = HelperEnum.GetName<ParametersBasicPlugin>(ParametersBasicPlugin.ForRootProcess),
                    Title = HelperEnum.GetName<ParametersBasicPlugin>(ParametersBasicPlugin.ForRootProcess).CamelCasingToPhrase(true),
                    IsRequired = true,
                    DefaultValue = false.ToLowerCaseString()
                }
            };
        }

        /// <summary>
        /// Formats the send email.
        /// </summary>
        /// <returns>List&lt;CodeActionParameterDefinition&gt;.</returns>
        public virtual List<CodeActionParameterDefinition> FormatSendEmail()
        {
            // Unlike the other format methods, this list is built up step by step, because some
            // entries are added only conditionally.
            var formats = new List<CodeActionParameterDefinition>();

            // Each mail server entry is added inside a lambda. The entry is therefore appended
            // only if IfSettingNotSetOrShowSettingsParameters invokes the callback for the given
            // ParametersBasicPlugin member. Its default is pre-filled from SettingValue for that
            // same member.
            IfSettingNotSetOrShowSettingsParameters(()=>formats.Add(new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Text,
                    Name = HelperEnum.GetName<ParametersBasicPlugin>(ParametersBasicPlugin.MailServer),
                    Title = HelperEnum.GetName<ParametersBasicPlugin>(ParametersBasicPlugin.MailServer).CamelCasingToPhrase(true),
                    IsRequired = true,
                    DefaultValue = SettingValue(ParametersBasicPlugin.MailServer)
                }),ParametersBasicPlugin.MailServer);

            // The port entry uses ParameterType.Number, not Text. It is gated and pre-filled from
            // settings in the same way as the server entry.
            IfSettingNotSetOrShowSettingsParameters(() => formats.Add(new CodeActionParameterDefinition()
            {
                Type = ParameterType.Number,
                Name = HelperEnum.GetName<ParametersBasicPlugin>(ParametersBasicPlugin.MailServerPort),
                Title = HelperEnum.GetName<ParametersBasicPlugin>(ParametersBasicPlugin.MailServerPort).CamelCasingToPhrase(true),
                IsRequired = true,
                DefaultValue = SettingValue(ParametersBasicPlugin.MailServerPort)
            }), ParametersBasicPlugin.MailServerPort);

            // The sender address is required whenever it is shown. Its default comes from the
            // matching setting.
            IfSettingNotSetOrShowSettingsParameters(() => formats.Add(new CodeActionParameterDefinition()
            {
                Type = ParameterType.Text,
                Name = HelperEnum.GetName<ParametersBasicPlugin>(ParametersBasicPlugin.MailServerFrom),
                Title = HelperEnum.GetName<ParametersBasicPlugin>(ParametersBasicPlugin.MailServerFrom).CamelCasingToPhrase(true),
                IsRequired = true,
                DefaultValue = SettingValue(ParametersBasicPlugin.MailServerFrom)
            }), ParametersBasicPlugin.MailServerFrom);

            // The login is not required, unlike the server, port, sender and SSL fields, so a send
            // can be configured without credentials.
            IfSettingNotSetOrShowSettingsParameters(() => formats.Add(new CodeActionParameterDefinition()
            {
                Type = ParameterType.Text,
                Name = HelperEnum.GetName<ParametersBasicPlugin>(ParametersBasicPlugin.MailServerLogin),
                Title = HelperEnum.GetName<ParametersBasicPlugin>(ParametersBasicPlugin.MailServerLogin).CamelCasingToPhrase(true),
                IsRequired = false,
                DefaultValue = SettingValue(ParametersBasicPlugin.MailServerLogin)
            }), ParametersBasicPlugin.MailServerLogin);

            // The password is also optional. Its DefaultValue is taken from SettingValue, like the
            // other server fields.
            IfSettingNotSetOrShowSettingsParameters(() => formats.Add(new CodeActionParameterDefinition()
            {
                Type = ParameterType.Text,
                Name = HelperEnum.GetName<ParametersBasicPlugin>(ParametersBasicPlugin.MailServerPass),
                Title = HelperEnum.GetName<ParametersBasicPlugin>(ParametersBasicPlugin.MailServerPass).CamelCasingToPhrase(true),
                IsRequired = false,
                DefaultValue = SettingValue(ParametersBasicPlugin.MailServerPass)
            }), ParametersBasicPlugin.MailServerPass);

            // The SSL checkbox takes its default from SettingValue. By contrast, the other
            // checkboxes in this file use false.ToLowerCaseString().
            IfSettingNotSetOrShowSettingsParameters(() => formats.Add(new CodeActionParameterDefinition()
            {
                Type = ParameterType.Checkbox,
                Name = HelperEnum.GetName<ParametersBasicPlugin>(ParametersBasicPlugin.MailServerSsl),
                Title = HelperEnum.GetName<ParametersBasicPlugin>(ParametersBasicPlugin.MailServerSsl).CamelCasingToPhrase(true),
                IsRequired = true,
                DefaultValue = SettingValue(ParametersBasicPlugin.MailServerSsl)
            }), ParametersBasicPlugin.MailServerSsl);


            // These message entries are always appended after whichever server entries were added,
            // so they follow the server fields in the list. Only To is required. The CC, BCC and
            // reply-to lists are Json fields, Body is a TextArea, and IsHTML defaults to the
            // string form of false.
            formats.AddRange(new []{
                new CodeActionParameterDefinition()
                {
                    // The recipient is a required text field, while the extra recipient lists
                    // below are optional and typed as Json.
                    Type = ParameterType.Text,
                    Name = HelperEnum.GetName<ParametersBasicPlugin>(ParametersBasicPlugin.To),
                    Title = HelperEnum.GetName<ParametersBasicPlugin>(ParametersBasicPlugin.To).CamelCasingToPhrase(true),
                    IsRequired = true,
                },
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Json,
                    Name = HelperEnum.GetName<ParametersBasicPlugin>(ParametersBasicPlugin.CcList),
                    Title = HelperEnum.GetName<ParametersBasicPlugin>(ParametersBasicPlugin.CcList).CamelCasingToPhrase(true),
                    IsRequired = false,
                },
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Json,
                    Name = HelperEnum.GetName<ParametersBasicPlugin>(ParametersBasicPlugin.BccList),
                    Title = HelperEnum.GetName<ParametersBasicPlugin>(ParametersBasicPlugin.BccList).CamelCasingToPhrase(true),
                    IsRequired = false,
                },
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Json,
                    Name = HelperEnum.GetName<ParametersBasicPlugin>(ParametersBasicPlugin.ReplyToList),
                    Title = HelperEnum.GetName<ParametersBasicPlugin>(ParametersBasicPlugin.ReplyToList).CamelCasingToPhrase(true),
                    IsRequired = false,
                },
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Text,
                    Name = HelperEnum.GetName<ParametersBasicPlugin>(ParametersBasicPlugin.Subject),
                    Title = HelperEnum.GetName<ParametersBasicPlugin>(ParametersBasicPlugin.Subject).CamelCasingToPhrase(true),
                    IsRequired = false,
                },
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Checkbox,
                    Name = HelperEnum.GetName<ParametersBasicPlugin>(ParametersBasicPlugin.IsHTML),
                    Title = HelperEnum.GetName<ParametersBasicPlugin>(ParametersBasicPlugin.IsHTML).CamelCasingToPhrase(true),
                    DefaultValue = false.ToLowerCaseString(),
                    IsRequired = false,
                },
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.TextArea,
                    Name = HelperEnum.GetName<ParametersBasicPlugin>(ParametersBasicPlugin.Body),
                    Title = HelperEnum.GetName<ParametersBasicPlugin>(ParametersBasicPlugin.Body).CamelCasingToPhrase(true),
                    IsRequired = false,
                }});

            // The result can have between seven and thirteen entries, depending on how many of the
            // six gated server fields were added.
            return formats;
        }

        /// <summary>
        /// Formats the create process.
        /// </summary>
        /// <returns>List&lt;CodeActionParameterDefinition&gt;.</returns>
        public virtual List<CodeActionParameterDefinition> FormatCreateProcess()
        {
            // Defines three entries for creating a process: a required scheme, an optional process
            // id, and optional creation parameters. Titles for the last two are built with
            // HelperEnum.Name rather than GetName.
            return new List<CodeActionParameterDefinition>
            {
                new CodeActionParameterDefinition()
                {
                    // The scheme is the only required input here. The process id that follows
                    // carries a comment saying it is generated when left empty.
                    Type=ParameterType.Text,
                    Name = HelperEnum.GetName<ParametersBasicPlugin>(ParametersBasicPlugin.Scheme),
                    Title= HelperEnum.GetName<ParametersBasicPlugin>(ParametersBasicPlugin.Scheme).CamelCasingToPhrase(true),
                    IsRequired = true,
                },
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Text,
                    Name = HelperEnum.GetName<ParametersBasicPlugin>(ParametersBasicPlugin.ProcessId),
                    Title = HelperEnum.Name(ParametersBasicPlugin.ProcessId).CamelCasingToPhrase(true),
                    IsRequired = false,
                    Comment = "If not set will be generate"           
                },
                new CodeActionParameterDefinition()
                {
                    Type=ParameterType.Text,
                    Name = HelperEnum.GetName<ParametersBasicPlugin>(ParametersBasicPlugin.ProcessCreationParameters),
                    Title= HelperEnum.Name(ParametersBasicPlugin.ProcessCreationParameters).CamelCasingToPhrase(true),
                    IsRequired = false,       
                }
            };
        }
    }
}
