/*
 * Exposes filesystem directory operations to the workflow runtime as named actions and one
 * condition, each paired with a parameter description used to build its input form. The
 * constructor fills the inherited Actions, Conditions, ActionsFormats and ConditionsFormats
 * tables, keyed by ActionsDirectoryProvider and ConditionsDirectoryProvider values, so a handler
 * and its format are registered under the same key. Each handler reads its string inputs from the
 * parameters dictionary through GetParameter, using the same enum members the format methods
 * publish as field names, converts flags with bool.Parse, and then calls System.IO or the
 * HelperFiles helpers. The two listing actions also write their results back into the process
 * instance as named parameters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RenvoVio.Workflow.Core;
using RenvoVio.Workflow.Core.Helpers;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.Plugins.CustomWorkflowProviders;

namespace RenvoVio.Workflow.Plugins.FilesPlugin.DirectoryProvider
{
    /// <summary>
    /// Supplies the four table types to the generic base; the async action and condition tables get
    /// no entries from this class because their initializers are empty.
    /// </summary>
    public class DirectoryProvider : CustomMixProvider<ActionsDirectoryProvider, ActionsAsyncDirectoryProvider, ConditionsDirectoryProvider, ConditionsAsyncDirectoryProvider>
    {
        /// <summary>
        /// Wildcard given as the default value of every mask field in the format lists below. It is
        /// read each time a format method runs, so changing it after construction affects forms
        /// built later.
        /// </summary>
        public string defaultMask = "*";

        /// <summary>
        /// Runs every registration step once per instance, before the runtime can look anything up;
        /// the action and action-format tables receive the same seven keys, so each action has a
        /// matching form.
        /// </summary>
        public DirectoryProvider()
        {
            InitialActions();
            InitialActionsAsync();
            InitialConditions();
            InitialConditionsAsync();
            InitialFormatsActions();
            InitialFormatsActionsAsync();
            InitialFormatsConditions();
            InitialFormatsConditionsAsync();
        }

        /// <summary>
        /// Maps each action key to its handler; a handler receives the process instance, the
        /// runtime and the step's parameter strings.
        /// </summary>
        private void InitialActions()
        {
            Actions.Add(ActionsDirectoryProvider.DirectoryCreate, ActionDirectoryCreate);
            Actions.Add(ActionsDirectoryProvider.DirectoryCopy, ActionDirectoryCopy);
            Actions.Add(ActionsDirectoryProvider.DirectoryMove, ActionDirectoryMove);
            Actions.Add(ActionsDirectoryProvider.DirectoryRename, ActionDirectoryRename);
            Actions.Add(ActionsDirectoryProvider.DirectoryDelete, ActionDirectoryDelete);
            Actions.Add(ActionsDirectoryProvider.DirectoryGetFiles, ActionDirectoryGetFiles);
            Actions.Add(ActionsDirectoryProvider.DirectoryGetDirectories, ActionDirectoryGetDirectories);
        }

        /// <summary>
        /// Adds nothing, so no async actions are registered; it is static because it touches no
        /// instance table.
        /// </summary>
        private static void InitialActionsAsync()
        {
        }

        #region Actions
        /// <summary>
        /// Makes the same Directory.Move call as ActionDirectoryMove, so a rename is a move whose
        /// NewPath sits in the same parent. Directory.Move throws if NewPath already exists or the
        /// source directory is missing.
        /// </summary>
        public virtual void ActionDirectoryRename(ProcessInstance processInstance, WorkflowRuntime runtime, Dictionary<string, string> parameters)
        {
            Directory.Move(
                                GetParameter<ParametersForDirectory>(parameters, ParametersForDirectory.Path)
                                , GetParameter<ParametersForDirectory>(parameters, ParametersForDirectory.NewPath));
        }

        public virtual void ActionDirectoryDelete(ProcessInstance processInstance, WorkflowRuntime runtime, Dictionary<string, string> parameters)
        {
            // bool.Parse accepts only true or false, ignoring case and surrounding spaces, and
            // throws FormatException on anything else, an empty value included; the delete is then
            // never attempted.
            var withFilesAndSubDirectory = bool.Parse(GetParameter<ParametersForDirectory>(parameters, ParametersForDirectory.WithFilesAndSubDirectory));
            // When the flag is false, Directory.Delete throws IOException if the directory still
            // holds files or subdirectories.
            Directory.Delete(GetParameter<ParametersForDirectory>(parameters, ParametersForDirectory.Path), withFilesAndSubDirectory);
        }

        public virtual void ActionDirectoryMove(ProcessInstance processInstance, WorkflowRuntime runtime, Dictionary<string, string> parameters)
        {
            Directory.Move(
                                GetParameter<ParametersForDirectory>(parameters, ParametersForDirectory.Path)
                                , GetParameter<ParametersForDirectory>(parameters, ParametersForDirectory.NewPath));
        }

        /// <summary>
        /// Reads all five inputs before copying, so a malformed SubDirectory flag fails with
        /// FormatException before anything is written; the masks are handed to
        /// HelperFiles.CopyDirectory unchanged.
        /// </summary>
        public virtual void ActionDirectoryCopy(ProcessInstance processInstance, WorkflowRuntime runtime, Dictionary<string, string> parameters)
        {
            var path = GetParameter<ParametersForDirectory>(parameters, ParametersForDirectory.Path);
            var copyPath = GetParameter<ParametersForDirectory>(parameters, ParametersForDirectory.CopyPath);
            var subDirectory = bool.Parse(GetParameter<ParametersForDirectory>(parameters, ParametersForDirectory.SubDirectory));
            var maskSubDirectories = GetParameter<ParametersForDirectory>(parameters, ParametersForDirectory.MaskSubDirectories);
            var maskFiles = GetParameter<ParametersForDirectory>(parameters, ParametersForDirectory.MaskFiles);
            HelperFiles.CopyDirectory(path, copyPath, subDirectory, maskSubDirectories, maskFiles);
        }

        public virtual void ActionDirectoryCreate(ProcessInstance processInstance, WorkflowRuntime runtime, Dictionary<string, string> parameters)
        {
            // Directory.CreateDirectory also creates missing parent folders and does not fail when
            // the directory already exists, so repeating this step leaves the same result.
            Directory.CreateDirectory(GetParameter<ParametersForDirectory>(parameters, ParametersForDirectory.Path));
        }

        /// <summary>
        /// Lists files under groups of directories and stores each group's result, a dictionary
        /// from directory key to full file paths, under every parameter name of that group. The
        /// group text is read from the parameter named after the action itself, matching the
        /// TextArea field in FormatDirectoryGetFiles.
        /// </summary>
        public virtual void ActionDirectoryGetFiles(ProcessInstance processInstance, WorkflowRuntime runtime, Dictionary<string, string> parameters)
        {
            // As the format's example text shows, groups are split on ';', each group on '=>' into
            // paths and parameter names, and each side on ','. Example: "C:\a, C:\b => Files"
            // gives one group whose Item1 holds the two paths and whose Item2 holds Files.
            var directories = HelperParser.Parse2xNxNList(GetParameter<ActionsDirectoryProvider>(parameters, ActionsDirectoryProvider.DirectoryGetFiles), ";", "=>", ",", "_");
            // When this is false, each path is keyed by its simple folder name rather than by
            // itself. Two paths in one group with the same folder name then produce the same key.
            var identifyByFullName = bool.Parse(GetParameter<ParametersForDirectory>(parameters, ParametersForDirectory.IdentifyByFullName));
            // The purpose parsed here is applied to every parameter this action sets, across all
            // groups.
            var setPurpose = HelperEnum.GetValue<ParameterPurpose>(GetParameter<ParametersForDirectory>(parameters, ParametersForDirectory.ParameterPurpose), true, true);
            // Passed straight to HelperFiles.GetAllFiles together with both masks.
            var subDirectory = bool.Parse(GetParameter<ParametersForDirectory>(parameters, ParametersForDirectory.SubDirectory));
            var maskSubDirectories = GetParameter<ParametersForDirectory>(parameters, ParametersForDirectory.MaskSubDirectories);
            var maskFiles = GetParameter<ParametersForDirectory>(parameters, ParametersForDirectory.MaskFiles);
            var res = new Dictionary<string, List<string>>();
            foreach (var dir in directories)
            {
                // Each group gets a fresh dictionary, so keys from one group never carry into the
                // next.
                res = new Dictionary<string, List<string>>();
                // With IdentifyByFullName true, the example group above yields { "C:\a": [...],
                // "C:\b": [...] }; listing the same path twice in one group makes Dictionary.Add
                // throw ArgumentException and stops the action partway.
                foreach (var path in dir.Item1)
                {
                    // Path.GetFileName returns the simple name, so "C:\data\in" is keyed as
                    // "in". For a root such as "C:\" it returns an empty string.
                    var key = identifyByFullName ? path : Path.GetFileName(path);
                    // Only FullName of each entry is kept, so the lists hold full file paths
                    // whichever key style is chosen.
                    res.Add(key, HelperFiles.GetAllFiles(path, subDirectory, maskSubDirectories, maskFiles).Select(x => x.FullName).ToList());
                }
                // Every name on the right of '=>' is set to this group's dictionary with the same
                // purpose; a group with no names lists its files but stores nothing.
                foreach (var parameter in dir.Item2)
                {
                    processInstance.SetParameter(parameter, res, setPurpose);
                }
            }
        }

        /// <summary>
        /// Works like ActionDirectoryGetFiles but lists subdirectories and reads no file mask; its
        /// group text comes from the parameter named after DirectoryGetDirectories, in the same
        /// "paths =&gt; names; ..." form.
        /// </summary>
        public virtual void ActionDirectoryGetDirectories(ProcessInstance processInstance, WorkflowRuntime runtime, Dictionary<string, string> parameters)
        {
            var directories = HelperParser.Parse2xNxNList(GetParameter<ActionsDirectoryProvider>(parameters, ActionsDirectoryProvider.DirectoryGetDirectories), ";", "=>", ",", "_");
            // Parsed with bool.Parse like the other flags, so a value other than true or false
            // stops the action with FormatException before any listing.
            var identifyByFullName = bool.Parse(GetParameter<ParametersForDirectory>(parameters, ParametersForDirectory.IdentifyByFullName));
            var setPurpose = HelperEnum.GetValue<ParameterPurpose>(GetParameter<ParametersForDirectory>(parameters, ParametersForDirectory.ParameterPurpose), true, true);
            var subDirectory = bool.Parse(GetParameter<ParametersForDirectory>(parameters, ParametersForDirectory.SubDirectory));
            var maskSubDirectories = GetParameter<ParametersForDirectory>(parameters, ParametersForDirectory.MaskSubDirectories);
            var res = new Dictionary<string, List<string>>();
            foreach (var dir in directories)
            {
                // A fresh dictionary for each group so that keys do not leak between groups.
                res = new Dictionary<string, List<string>>();
                // With IdentifyByFullName true the key is the path exactly as the parser returns
                // it, so "C:\a" and "C:\a\" count as different keys under ordinal string
                // comparison.
                foreach (var path in dir.Item1)
                {
                    // Simple-name keys collide when two paths share a folder name, so Add below
                    // throws then.
                    var key = identifyByFullName ? path : Path.GetFileName(path);
                    // GetAllDirectories receives the SubDirectory flag and the subdirectory mask;
                    // the result is reduced to full paths.
                    res.Add(key, HelperFiles.GetAllDirectories(path, subDirectory, maskSubDirectories).Select(x => x.FullName).ToList());
                }
                foreach (var parameter in dir.Item2)
                {
                    processInstance.SetParameter(parameter, res, setPurpose);
                }
            }
        }

        #endregion

        /// <summary>
        /// Registers the only synchronous condition.
        /// </summary>
        private void InitialConditions()
        {
            Conditions.Add(ConditionsDirectoryProvider.DirectoryExists, ConditionDirectoryExists);
        }

        /// <summary>
        /// Adds nothing, so no async conditions are registered.
        /// </summary>
        private void InitialConditionsAsync()
        {
        }

        #region Conditions
        /// <summary>
        /// Directory.Exists returns false rather than throwing for a missing, empty, null or
        /// malformed path, or one the process cannot access, so a bad Path yields false instead of
        /// an error.
        /// </summary>
        public virtual bool ConditionDirectoryExists(ProcessInstance processInstance, WorkflowRuntime runtime, Dictionary<string, string> parameters)
        {
            return Directory.Exists(GetParameter<ParametersForDirectory>(parameters, ParametersForDirectory.Path));
        }
        #endregion

        /// <summary>
        /// Each action key gets the format method that lists the parameters its handler reads; the
        /// keys are the same seven used in InitialActions.
        /// </summary>
        private void InitialFormatsActions()
        {
            ActionsFormats.Add(ActionsDirectoryProvider.DirectoryCreate, FormatDirectoryCreate);
            ActionsFormats.Add(ActionsDirectoryProvider.DirectoryDelete, FormatDirectoryDelete);
            ActionsFormats.Add(ActionsDirectoryProvider.DirectoryMove, FormatDirectoryMove);
            ActionsFormats.Add(ActionsDirectoryProvider.DirectoryRename, FormatDirectoryRename);
            ActionsFormats.Add(ActionsDirectoryProvider.DirectoryCopy, FormatDirectoryCopy);
            ActionsFormats.Add(ActionsDirectoryProvider.DirectoryGetFiles, FormatDirectoryGetFiles);
            ActionsFormats.Add(ActionsDirectoryProvider.DirectoryGetDirectories, FormatDirectoryGetDirectories);
        }

        /// <summary>
        /// Adds nothing, matching the empty async action registration.
        /// </summary>
        private void InitialFormatsActionsAsync()
        {
        }


        /// <summary>
        /// The only condition format, paired with the only registered condition.
        /// </summary>
        private void InitialFormatsConditions()
        {
            ConditionsFormats.Add(ConditionsDirectoryProvider.DirectoryExists, FormatDirectoryExists);
        }

        /// <summary>
        /// Adds nothing, matching the empty async condition registration.
        /// </summary>
        private void InitialFormatsConditionsAsync()
        {
        }

        #region Format

        /// <summary>
        /// Name comes from the enum member the handler reads, and Title is the same name split from
        /// camel case into a readable phrase; every field below is built the same way.
        /// </summary>
        public virtual List<CodeActionParameterDefinition> FormatDirectoryCreate()
        {
            return new List<CodeActionParameterDefinition>
            {
                new CodeActionParameterDefinition
                {
                    Name = HelperEnum.GetName<ParametersForDirectory>(ParametersForDirectory.Path),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersForDirectory>(ParametersForDirectory.Path), true),
                    Type = ParameterType.Text,
                    IsRequired = true
                }
            };
        }

        /// <summary>
        /// The checkbox defaults to false in lower case, which bool.Parse in ActionDirectoryDelete
        /// reads as a non-recursive delete, so a non-empty directory is refused unless the user
        /// ticks it.
        /// </summary>
        public virtual List<CodeActionParameterDefinition> FormatDirectoryDelete()
        {
            return new List<CodeActionParameterDefinition>
            {
                new CodeActionParameterDefinition
                {
                    Name = HelperEnum.GetName<ParametersForDirectory>(ParametersForDirectory.Path),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersForDirectory>(ParametersForDirectory.Path), true),
                    Type = ParameterType.Text,
                    IsRequired = true
                },
                new CodeActionParameterDefinition
                {
                    Name = HelperEnum.GetName<ParametersForDirectory>(ParametersForDirectory.WithFilesAndSubDirectory),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersForDirectory>(ParametersForDirectory.WithFilesAndSubDirectory), true),
                    Type = ParameterType.Checkbox,
                    IsRequired = true,
                    DefaultValue = false.ToLowerCaseString()
                }
            };
        }

        /// <summary>
        /// Both fields are required, matching the two paths ActionDirectoryMove passes to
        /// Directory.Move.
        /// </summary>
        public virtual List<CodeActionParameterDefinition> FormatDirectoryMove()
        {
            return new List<CodeActionParameterDefinition>
            {
                new CodeActionParameterDefinition
                {
                    Name = HelperEnum.GetName<ParametersForDirectory>(ParametersForDirectory.Path),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersForDirectory>(ParametersForDirectory.Path), true),
                    Type = ParameterType.Text,
                    IsRequired = true
                },
                new CodeActionParameterDefinition
                {
                    Name = HelperEnum.GetName<ParametersForDirectory>(ParametersForDirectory.NewPath),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersForDirectory>(ParametersForDirectory.NewPath), true),
                    Type = ParameterType.Text,
                    IsRequired = true
                }
            };
        }

        /// <summary>
        /// Same two fields as FormatDirectoryMove, since the rename handler reads the same inputs.
        /// </summary>
        public virtual List<CodeActionParameterDefinition> FormatDirectoryRename()
        {
            return new List<CodeActionParameterDefinition>
            {
                new CodeActionParameterDefinition
                {
                    Name = HelperEnum.GetName<ParametersForDirectory>(ParametersForDirectory.Path),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersForDirectory>(ParametersForDirectory.Path), true),
                    Type = ParameterType.Text,
                    IsRequired = true
                },
                new CodeActionParameterDefinition
                {
                    Name = HelperEnum.GetName<ParametersForDirectory>(ParametersForDirectory.NewPath),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersForDirectory>(ParametersForDirectory.NewPath), true),
                    Type = ParameterType.Text,
                    IsRequired = true
                }
            };
        }

        /// <summary>
        /// Lists all five inputs of ActionDirectoryCopy; SubDirectory defaults to true, and both
        /// masks default to defaultMask as it stands when this method runs.
        /// </summary>
        public virtual List<CodeActionParameterDefinition> FormatDirectoryCopy()
        {
            return new List<CodeActionParameterDefinition>
            {
                new CodeActionParameterDefinition
                {
                    Name = HelperEnum.GetName<ParametersForDirectory>(ParametersForDirectory.Path),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersForDirectory>(ParametersForDirectory.Path), true),
                    Type = ParameterType.Text,
                    IsRequired = true
                },
                new CodeActionParameterDefinition
                {
                    Name = HelperEnum.GetName<ParametersForDirectory>(ParametersForDirectory.CopyPath),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersForDirectory>(ParametersForDirectory.CopyPath), true),
                    Type = ParameterType.Text,
                    IsRequired = true
                },
                new CodeActionParameterDefinition
                {
                    Name = HelperEnum.GetName<ParametersForDirectory>(ParametersForDirectory.SubDirectory),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersForDirectory>(ParametersForDirectory.SubDirectory), true),
                    Type = ParameterType.Checkbox,
                    IsRequired = true,
                    DefaultValue = true.ToLowerCaseString()
                },
                new CodeActionParameterDefinition
                {
                    Name = HelperEnum.GetName<ParametersForDirectory>(ParametersForDirectory.MaskSubDirectories),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersForDirectory>(ParametersForDirectory.MaskSubDirectories), true),
                    Type = ParameterType.Text,
                    IsRequired = true,
                    DefaultValue = defaultMask
                },
                new CodeActionParameterDefinition
                {
                    Name = HelperEnum.GetName<ParametersForDirectory>(ParametersForDirectory.MaskFiles),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersForDirectory>(ParametersForDirectory.MaskFiles), true),
                    Type = ParameterType.Text,
                    IsRequired = true,
                    DefaultValue = defaultMask
                }
            };
        }

        /// <summary>
        /// Six fields, one for each input ActionDirectoryGetFiles reads.
        /// </summary>
        public virtual List<CodeActionParameterDefinition> FormatDirectoryGetFiles()
        {
            // The purpose dropdown offers every ParameterPurpose except System and defaults to
            // Temporary, so the form presents no System option.
            return new List<CodeActionParameterDefinition>
            {
                new CodeActionParameterDefinition
                {
                    // Named after the action key rather than a ParametersForDirectory member,
                    // because ActionDirectoryGetFiles reads its groups through
                    // GetParameter<ActionsDirectoryProvider>.
                    Name = HelperEnum.GetName<ActionsDirectoryProvider>(ActionsDirectoryProvider.DirectoryGetFiles),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ActionsDirectoryProvider>(ActionsDirectoryProvider.DirectoryGetFiles), true),
                    Comment = "Example: path 1 => parameter name 1; path 2, path 3, path 4  => parameter name 2",
                    Type = ParameterType.TextArea,
                    IsRequired = true,
                },
                new CodeActionParameterDefinition
                {
                    Name = HelperEnum.GetName<ParametersForDirectory>(ParametersForDirectory.ParameterPurpose),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersForDirectory>(ParametersForDirectory.ParameterPurpose), true),
                    Type = ParameterType.Dropdown,
                    IsRequired = true,
                    DropdownValues = HelperEnum.ToDropdownList<ParameterPurpose>(false).Where(x => x.Name != HelperEnum.GetName(ParameterPurpose.System)).ToList(),
                    DefaultValue = HelperEnum.GetName(ParameterPurpose.Temporary),
                },
                new CodeActionParameterDefinition
                {
                    Name = HelperEnum.GetName<ParametersForDirectory>(ParametersForDirectory.IdentifyByFullName),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersForDirectory>(ParametersForDirectory.IdentifyByFullName), true),
                    Type = ParameterType.Checkbox,
                    Comment = "If your files have unique names, off this parameter for get simple names in dictionary",
                    IsRequired = true,
                    DefaultValue = true.ToLowerCaseString()
                },
                new CodeActionParameterDefinition
                {
                    Name = HelperEnum.GetName<ParametersForDirectory>(ParametersForDirectory.SubDirectory),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersForDirectory>(ParametersForDirectory.SubDirectory), true),
                    Type = ParameterType.Checkbox,
                    IsRequired = true,
                    DefaultValue = true.ToLowerCaseString()
                },
                new CodeActionParameterDefinition
                {
                    Name = HelperEnum.GetName<ParametersForDirectory>(ParametersForDirectory.MaskSubDirectories),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersForDirectory>(ParametersForDirectory.MaskSubDirectories), true),
                    Type = ParameterType.Text,
                    IsRequired = true,
                    DefaultValue = defaultMask
                },
                new CodeActionParameterDefinition
                {
                    Name = HelperEnum.GetName<ParametersForDirectory>(ParametersForDirectory.MaskFiles),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersForDirectory>(ParametersForDirectory.MaskFiles), true),
                    Type = ParameterType.Text,
                    IsRequired = true,
                    DefaultValue = defaultMask
                }
            };
        }

        /// <summary>
        /// Mirrors FormatDirectoryGetFiles without the file mask, matching the five inputs
        /// ActionDirectoryGetDirectories reads.
        /// </summary>
        public virtual List<CodeActionParameterDefinition> FormatDirectoryGetDirectories()
        {
            return new List<CodeActionParameterDefinition>
            {
                new CodeActionParameterDefinition
                {
                    // Named after DirectoryGetDirectories, the key under which the handler reads
                    // its group text.
                    Name = HelperEnum.GetName<ActionsDirectoryProvider>(ActionsDirectoryProvider.DirectoryGetDirectories),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ActionsDirectoryProvider>(ActionsDirectoryProvider.DirectoryGetDirectories), true),
                    Comment = "Example: path 1 => parameter name 1; path 2, path 3, path 4  => parameter name 2",
                    Type = ParameterType.TextArea,
                    IsRequired = true,
                },
                new CodeActionParameterDefinition
                {
                    Name = HelperEnum.GetName<ParametersForDirectory>(ParametersForDirectory.ParameterPurpose),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersForDirectory>(ParametersForDirectory.ParameterPurpose), true),
                    Type = ParameterType.Dropdown,
                    IsRequired = true,
                    DropdownValues = HelperEnum.ToDropdownList<ParameterPurpose>(false).Where(x => x.Name != HelperEnum.GetName(ParameterPurpose.System)).ToList(),
                    DefaultValue = HelperEnum.GetName(ParameterPurpose.Temporary),
                },
                new CodeActionParameterDefinition
                {
                    Name = HelperEnum.GetName<ParametersForDirectory>(ParametersForDirectory.IdentifyByFullName),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersForDirectory>(ParametersForDirectory.IdentifyByFullName), true),
                    Type = ParameterType.Checkbox,
                    Comment = "If your files have unique names, off this parameter for get simple names in dictionary",
                    IsRequired = true,
                    DefaultValue = true.ToLowerCaseString()
                },
                new CodeActionParameterDefinition
                {
                    Name = HelperEnum.GetName<ParametersForDirectory>(ParametersForDirectory.SubDirectory),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersForDirectory>(ParametersForDirectory.SubDirectory), true),
                    Type = ParameterType.Checkbox,
                    IsRequired = true,
                    DefaultValue = true.ToLowerCaseString()
                },
                new CodeActionParameterDefinition
                {
                    Name = HelperEnum.GetName<ParametersForDirectory>(ParametersForDirectory.MaskSubDirectories),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersForDirectory>(ParametersForDirectory.MaskSubDirectories), true),
                    Type = ParameterType.Text,
                    IsRequired = true,
                    DefaultValue = defaultMask
                }
            };
        }

        /// <summary>
        /// A single required Path field, read by ConditionDirectoryExists.
        /// </summary>
        public virtual List<CodeActionParameterDefinition> FormatDirectoryExists()
        {
            return new List<CodeActionParameterDefinition>
            {
                new CodeActionParameterDefinition
                {
                    Name = HelperEnum.GetName<ParametersForDirectory>(ParametersForDirectory.Path),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersForDirectory>(ParametersForDirectory.Path), true),
                    Type = ParameterType.Text,
                    IsRequired = true
                }
            };
        }

        #endregion
    }
}
