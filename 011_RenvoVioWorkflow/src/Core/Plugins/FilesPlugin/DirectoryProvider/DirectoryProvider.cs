/*
 * Exposes directory operations to the workflow engine: creating, copying, moving, renaming and
 * deleting directories, listing files or subdirectories into process parameters, and checking
 * whether a directory exists. The constructor fills the inherited lookup tables. Each action or
 * condition enum member is mapped to a handler and to a format method that describes its designer
 * fields. At run time a handler reads its string parameters by enum key, converts flags with
 * Boolean.Parse and calls System.IO or HelperFiles. The two listing actions parse a grouped path
 * list, build one dictionary per group and store it under every parameter name of that group on
 * the process instance; the async tables stay empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RenvoVio.Workflow.Core.Helpers;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Plugins.Other;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.Core.Plugins.FilesPlugin.DirectoryProvider
{
    /// <summary>
    /// Handles directory actions and conditions for workflows and describes the designer fields
    /// they read. Handlers and format methods are protected virtual, so a subclass can change one
    /// operation or its parameter description without re-registering anything.
    /// </summary>
    public class DirectoryProvider : WorkflowActionAndDesignerParameterFormatProvider<ActionsForDirectory, ActionsAsyncForDirectory, ConditionsForDirectory, ConditionsAsyncForDirectory>
    {
        #region Constructors

        /// <summary>
        /// Mask offered by the designer for the subdirectory and file mask fields of the copy and
        /// listing actions. The format methods read it on every call, so a change to this public
        /// field shows in formats built later. The actions never read it; they use whatever mask
        /// their parameters carry.
        /// </summary>
        public string defaultMask = "*";

        /// <summary>
        /// Fills the tables once per instance. Each Initial method uses Dictionary.Add, which
        /// throws on a duplicate key, so running one of them a second time on the same instance
        /// would fail. The action and format tables get the same seven action keys, and the
        /// condition tables the same single key, so every runnable entry also has a parameter
        /// description.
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

        #endregion

        #region Actions Initialization

        /// <summary>
        /// Initialize of actions dictionary
        /// </summary>
        private void InitialActions()
        {
            // The values are method groups of protected virtual handlers bound to this instance,
            // so when a subclass overrides a handler, the override is what the table invokes.
            Actions.Add(ActionsForDirectory.DirectoryCreate, ActionDirectoryCreate);
            Actions.Add(ActionsForDirectory.DirectoryCopy, ActionDirectoryCopy);
            Actions.Add(ActionsForDirectory.DirectoryMove, ActionDirectoryMove);
            Actions.Add(ActionsForDirectory.DirectoryRename, ActionDirectoryRename);
            Actions.Add(ActionsForDirectory.DirectoryDelete, ActionDirectoryDelete);
            Actions.Add(ActionsForDirectory.DirectoryGetFiles, ActionDirectoryGetFiles);
            Actions.Add(ActionsForDirectory.DirectoryGetDirectories, ActionDirectoryGetDirectories);
        }

        /// <summary>
        /// Initialize of async actions dictionary
        /// </summary>
        private void InitialActionsAsync()
        {
            
        }

        #endregion


        #region Actions Implementation

        /// <summary>
        /// Renames by calling Directory.Move, exactly as ActionDirectoryMove does, so NewPath is a
        /// target path rather than a bare name. A NewPath of just "old" resolves against the
        /// process's current directory, not against the parent of Path. Directory.Move throws
        /// IOException when the target already exists.
        /// </summary>
        protected virtual void ActionDirectoryRename(ProcessInstance processInstance,
            WorkflowRuntime runtime, Dictionary<string, string> parameters)
        {
            string path = GetParameter<ParametersForDirectory>(parameters, ParametersForDirectory.Path);
            string newPath = GetParameter<ParametersForDirectory>(parameters, ParametersForDirectory.NewPath);
            Directory.Move(path, newPath);
        }

        /// <summary>
        /// Boolean.Parse accepts "true" or "false" in any letter case and throws FormatException on
        /// anything else, so a blank flag fails before anything is deleted. With false,
        /// Directory.Delete throws IOException if the directory still holds files or
        /// subdirectories; with true the whole tree is removed.
        /// </summary>
        protected virtual void ActionDirectoryDelete(ProcessInstance processInstance,
            WorkflowRuntime runtime, Dictionary<string, string> parameters)
        {
            string path = GetParameter<ParametersForDirectory>(parameters, ParametersForDirectory.Path);
            bool recursive = Boolean.Parse(GetParameter<ParametersForDirectory>(parameters,
                ParametersForDirectory.WithFilesAndSubDirectory));
            Directory.Delete(path, recursive);
        }

        /// <summary>
        /// Moves Path with all its content to NewPath. Directory.Move throws when NewPath already
        /// exists or Path is missing, and leaves the source in place in those cases.
        /// </summary>
        protected virtual void ActionDirectoryMove(ProcessInstance processInstance,
            WorkflowRuntime runtime, Dictionary<string, string> parameters)
        {
            string path = GetParameter<ParametersForDirectory>(parameters, ParametersForDirectory.Path);
            string newPath = GetParameter<ParametersForDirectory>(parameters, ParametersForDirectory.NewPath);
            Directory.Move(path, newPath);
        }

        /// <summary>
        /// All five values are read and the flag parsed before copying, so a malformed SubDirectory
        /// value throws before any file is touched. How the masks and the SubDirectory flag shape
        /// the copy is decided by HelperFiles.CopyDirectory.
        /// </summary>
        protected virtual void ActionDirectoryCopy(ProcessInstance processInstance,
            WorkflowRuntime runtime, Dictionary<string, string> parameters)
        {
            string path = GetParameter<ParametersForDirectory>(parameters, ParametersForDirectory.Path);
            string copyPath = GetParameter<ParametersForDirectory>(parameters, ParametersForDirectory.CopyPath);
            bool subDirectory =
                Boolean.Parse(GetParameter<ParametersForDirectory>(parameters, ParametersForDirectory.SubDirectory));
            string maskSubDirectories = GetParameter<ParametersForDirectory>(parameters,
                ParametersForDirectory.MaskSubDirectories);
            string maskFiles = GetParameter<ParametersForDirectory>(parameters, ParametersForDirectory.MaskFiles);

            HelperFiles.CopyDirectory(path, copyPath, subDirectory, maskSubDirectories, maskFiles);
        }

        /// <summary>
        /// Directory.CreateDirectory also creates every missing parent and does nothing when the
        /// directory already exists, so this action can run again on the same path without failing.
        /// </summary>
        protected virtual void ActionDirectoryCreate(ProcessInstance processInstance,
            WorkflowRuntime runtime, Dictionary<string, string> parameters)
        {
            string path = GetParameter<ParametersForDirectory>(parameters, ParametersForDirectory.Path);

            Directory.CreateDirectory(path);
        }

        /// <summary>
        /// Reads a grouped path list and publishes the matching files as process parameters. As the
        /// designer hint "path 1 =&gt; parameter name 1; path 2, path 3 =&gt; parameter name 2"
        /// shows, each parsed group pairs paths (Item1) with process parameter names (Item2).
        /// Example: with IdentifyByFullName true and the group "C:\in =&gt; Files", parameter Files
        /// receives a dictionary with the single key "C:\in" mapped to the full names of the files
        /// found there.
        /// </summary>
        protected virtual void ActionDirectoryGetFiles(ProcessInstance processInstance,
            WorkflowRuntime runtime, Dictionary<string, string> parameters)
        {
            // The list is stored under the action's own enum member, not a ParametersForDirectory
            // member, matching the first field declared by FormatDirectoryGetFiles.
            string listsParameters = GetParameter<ActionsForDirectory>(parameters, ActionsForDirectory.DirectoryGetFiles);
            var parsedListsParameters = HelperParser.Parse2xNxNList(listsParameters);


            // The flags, purpose and masks are parsed once, before any directory is read, and
            // apply to every group and path below; a bad value fails the action before any
            // parameter is set.
            bool identifyByFullName = Boolean.Parse(GetParameter<ParametersForDirectory>(parameters,
                ParametersForDirectory.IdentifyByFullName));
            // HelperEnum.GetValue turns the stored name back into a ParameterPurpose; the designer
            // offers every purpose except System, with Temporary preselected.
            ParameterPurpose parameterPurpose =
                HelperEnum.GetValue<ParameterPurpose>(
                    GetParameter<ParametersForDirectory>(parameters, ParametersForDirectory.ParameterPurpose));
            bool subDirectory =
                Boolean.Parse(GetParameter<ParametersForDirectory>(parameters, ParametersForDirectory.SubDirectory));
            string maskSubDirectories = GetParameter<ParametersForDirectory>(parameters,
                ParametersForDirectory.MaskSubDirectories);
            string maskFiles = GetParameter<ParametersForDirectory>(parameters, ParametersForDirectory.MaskFiles);

            var viewPath = new Dictionary<string, List<string>>();
            string keyPath;
            // Groups run in order, so an exception while listing a later group stops the action
            // after earlier groups have already been stored.
            foreach (var PnV in parsedListsParameters)
            {
                // Each group gets a fresh dictionary, so values already set for earlier groups
                // stay intact.
                viewPath = new Dictionary<string, List<string>>();

                foreach (var path in PnV.Item1)
                {
                    // With IdentifyByFullName off, the key is the simple name of the listed
                    // path, so two paths with the same name map to the same key and
                    // Dictionary.Add throws an ArgumentException. The same happens when the same
                    // path is listed twice in one group, whatever the flag.
                    keyPath = identifyByFullName ? path : Path.GetFileName(path);
                    // Only FullName strings are kept, so each value is a plain list of full file
                    // paths, while the key comes from the listed root. With IdentifyByFullName off
                    // and a path ending in a separator, such as "C:\in\", Path.GetFileName returns
                    // an empty string, so the key is empty.
                    viewPath.Add(keyPath, HelperFiles.GetAllFiles(path, subDirectory, maskSubDirectories, maskFiles).Select(x => x.FullName).ToList());
                }

                // Every parameter name of the group receives this group's dictionary; a group with
                // no names still lists its paths but stores nothing.
                foreach (var parameter in PnV.Item2)
                    processInstance.SetParameter(parameter, viewPath, parameterPurpose);
            }
        }

        /// <summary>
        /// Works like ActionDirectoryGetFiles but lists subdirectories through
        /// HelperFiles.GetAllDirectories, so it reads no MaskFiles value and its format declares
        /// none. The grouped list is read from the parameter named after DirectoryGetDirectories.
        /// </summary>
        protected virtual void ActionDirectoryGetDirectories(ProcessInstance processInstance,
            WorkflowRuntime runtime, Dictionary<string, string> parameters)
        {
            string listsParameters =
                GetParameter<ActionsForDirectory>(parameters, ActionsForDirectory.DirectoryGetDirectories);
            var parsedListsParameters = HelperParser.Parse2xNxNList(listsParameters);


            // Parsed once here and applied to every group and path below.
            bool identifyByFullName = Boolean.Parse(GetParameter<ParametersForDirectory>(parameters,
                ParametersForDirectory.IdentifyByFullName));
            ParameterPurpose parameterPurpose =
                HelperEnum.GetValue<ParameterPurpose>(
                    GetParameter<ParametersForDirectory>(parameters, ParametersForDirectory.ParameterPurpose));
            // SubDirectory and MaskSubDirectories go unchanged to HelperFiles.GetAllDirectories,
            // which decides how deep to search and which names match.
            bool subDirectory =
                Boolean.Parse(GetParameter<ParametersForDirectory>(parameters, ParametersForDirectory.SubDirectory));
            string maskSubDirectories = GetParameter<ParametersForDirectory>(parameters,
                ParametersForDirectory.MaskSubDirectories);

            var viewPath = new Dictionary<string, List<string>>();
            string keyPath;
            foreach (var PnV in parsedListsParameters)
            {
                // Each group gets a fresh dictionary, so values already set for earlier groups
                // stay intact.
                viewPath = new Dictionary<string, List<string>>();

                foreach (var path in PnV.Item1)
                {
                    // With IdentifyByFullName off, the key is the simple name of the listed
                    // path, so two paths with the same name map to the same key and
                    // Dictionary.Add throws. For "C:\a\b" the key is "b". For a root such as
                    // "C:\", Path.GetFileName returns an empty string.
                    keyPath = identifyByFullName ? path : Path.GetFileName(path);
                    // Values are full directory paths; when GetAllDirectories yields nothing, the
                    // key is still added with an empty list.
                    viewPath.Add(keyPath,
                        HelperFiles.GetAllDirectories(path, subDirectory, maskSubDirectories)
                            .Select(x => x.FullName).ToList());
                }

                // As with files, each named process parameter receives this group's dictionary
                // with the chosen purpose.
                foreach (var parameter in PnV.Item2)
                    processInstance.SetParameter(parameter, viewPath, parameterPurpose);
            }
        }

        #endregion

        #region Conditions Initialization

        /// <summary>
        /// Initialize of conditions dictionary
        /// </summary>
        private void InitialConditions()
        {
            // DirectoryExists is the only condition registered; unlike action handlers, its
            // handler returns a bool.
            Conditions.Add(ConditionsForDirectory.DirectoryExists, ConditionDirectoryExists);
        }

        /// <summary>
        /// Initialize of async conditions dictionary
        /// </summary>
        private void InitialConditionsAsync()
        {
            
        }

        #endregion


        #region Conditions Implementation

        /// <summary>
        /// Directory.Exists returns false instead of throwing for a null, empty or malformed path,
        /// for a path naming a file, and when access is denied, so false does not prove the path is
        /// free.
        /// </summary>
        protected virtual bool ConditionDirectoryExists(ProcessInstance processInstance,
            WorkflowRuntime runtime, Dictionary<string, string> parameters)
        {
            string path = GetParameter<ParametersForDirectory>(parameters, ParametersForDirectory.Path);
            return Directory.Exists(path);
        }

        #endregion

        #region ActionsFormat Initialization

        /// <summary>
        /// Initialize of actions format dictionary
        /// </summary>
        private void InitialFormatsActions()
        {
            // Keys mirror the action table so each registered action has a designer description;
            // the order of these Add calls does not matter.
            ActionsFormats.Add(ActionsForDirectory.DirectoryCreate, FormatDirectoryCreate);
            ActionsFormats.Add(ActionsForDirectory.DirectoryDelete, FormatDirectoryDelete);
            ActionsFormats.Add(ActionsForDirectory.DirectoryMove, FormatDirectoryMove);
            ActionsFormats.Add(ActionsForDirectory.DirectoryRename, FormatDirectoryRename);
            ActionsFormats.Add(ActionsForDirectory.DirectoryCopy, FormatDirectoryCopy);
            ActionsFormats.Add(ActionsForDirectory.DirectoryGetFiles, FormatDirectoryGetFiles);
            ActionsFormats.Add(ActionsForDirectory.DirectoryGetDirectories, FormatDirectoryGetDirectories);
        }

        /// <summary>
        /// Initialize of async actions format dictionary
        /// </summary>
        private void InitialFormatsActionsAsync()
        {
            
        }

        #endregion


        #region Conditions Format Initialization

        /// <summary>
        /// Initialize of conditions format dictionary
        /// </summary>
        private void InitialFormatsConditions()
        {
            // Describes the Path field read by the single condition.
            ConditionsFormats.Add(ConditionsForDirectory.DirectoryExists, FormatDirectoryExists);
        }

        /// <summary>
        /// Initialize of async conditions format dictionary
        /// </summary>
        private void InitialFormatsConditionsAsync()
        {
            
        }

        #endregion


        #region Action Format Implementation

        /// <summary>
        /// Name is the enum member name that the handler passes to GetParameter, and Title is
        /// derived from that same name through CamelCasingToPhrase, so renaming the enum member
        /// changes both the stored key and the label.
        /// </summary>
        protected virtual List<CodeActionParameterDefinition> FormatDirectoryCreate()
        {
            return new List<CodeActionParameterDefinition>
            {
                new CodeActionParameterDefinition
                {
                    Name = HelperEnum.GetName(ParametersForDirectory.Path),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName(ParametersForDirectory.Path)),
                    Type = ParameterType.Text,
                    IsRequired = true
                }
            };
        }

        /// <summary>
        /// The WithFilesAndSubDirectory checkbox defaults to false, so an untouched field makes
        /// ActionDirectoryDelete throw on a directory that is not empty. Its value must stay a
        /// true/false string for Boolean.Parse in the handler.
        /// </summary>
        protected virtual List<CodeActionParameterDefinition> FormatDirectoryDelete()
        {
            return new List<CodeActionParameterDefinition>
            {
                new CodeActionParameterDefinition
                {
                    Name = HelperEnum.GetName(ParametersForDirectory.Path),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName(ParametersForDirectory.Path)),
                    Type = ParameterType.Text,
                    IsRequired = true
                },
                new CodeActionParameterDefinition
                {
                    Name = HelperEnum.GetName(ParametersForDirectory.WithFilesAndSubDirectory),
                    Title =
                        HelperParser.CamelCasingToPhrase(
                            HelperEnum.GetName(ParametersForDirectory.WithFilesAndSubDirectory)),
                    Type = ParameterType.Checkbox,
                    IsRequired = true,
                    DefaultValue = false.ToLowerCaseString()
                }
            };
        }

        /// <summary>
        /// Move and Rename declare the same two required text fields, matching their identical
        /// handlers.
        /// </summary>
        protected virtual List<CodeActionParameterDefinition> FormatDirectoryMove()
        {
            return new List<CodeActionParameterDefinition>
            {
                new CodeActionParameterDefinition
                {
                    Name = HelperEnum.GetName(ParametersForDirectory.Path),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName(ParametersForDirectory.Path)),
                    Type = ParameterType.Text,
                    IsRequired = true
                },
                new CodeActionParameterDefinition
                {
                    Name = HelperEnum.GetName(ParametersForDirectory.NewPath),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName(ParametersForDirectory.NewPath)),
                    Type = ParameterType.Text,
                    IsRequired = true
                }
            };
        }

        protected virtual List<CodeActionParameterDefinition> FormatDirectoryRename()
        {
            return new List<CodeActionParameterDefinition>
            {
                new CodeActionParameterDefinition
                {
                    Name = HelperEnum.GetName(ParametersForDirectory.Path),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName(ParametersForDirectory.Path)),
                    Type = ParameterType.Text,
                    IsRequired = true
                },
                new CodeActionParameterDefinition
                {
                    Name = HelperEnum.GetName(ParametersForDirectory.NewPath),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName(ParametersForDirectory.NewPath)),
                    Type = ParameterType.Text,
                    IsRequired = true
                }
            };
        }

        /// <summary>
        /// Five required fields: source and target paths, a SubDirectory checkbox defaulting to
        /// true, and two masks prefilled from defaultMask. The names match the five GetParameter
        /// calls in ActionDirectoryCopy, so a field dropped here would leave that handler without
        /// its value.
        /// </summary>
        protected virtual List<CodeActionParameterDefinition> FormatDirectoryCopy()
        {
            return new List<CodeActionParameterDefinition>
            {
                new CodeActionParameterDefinition
                {
                    Name = HelperEnum.GetName(ParametersForDirectory.Path),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName(ParametersForDirectory.Path)),
                    Type = ParameterType.Text,
                    IsRequired = true
                },
                new CodeActionParameterDefinition
                {
                    Name = HelperEnum.GetName(ParametersForDirectory.CopyPath),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName(ParametersForDirectory.CopyPath)),
                    Type = ParameterType.Text,
                    IsRequired = true
                },
                new CodeActionParameterDefinition
                {
                    Name = HelperEnum.GetName(ParametersForDirectory.SubDirectory),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName(ParametersForDirectory.SubDirectory)),
                    Type = ParameterType.Checkbox,
                    IsRequired = true,
                    DefaultValue = true.ToLowerCaseString()
                },
                new CodeActionParameterDefinition
                {
                    Name = HelperEnum.GetName(ParametersForDirectory.MaskSubDirectories),
                    Title =
                        HelperParser.CamelCasingToPhrase(
                            HelperEnum.GetName(ParametersForDirectory.MaskSubDirectories)),
                    Type = ParameterType.Text,
                    IsRequired = true,
                    DefaultValue = this.defaultMask
                },
                new CodeActionParameterDefinition
                {
                    Name = HelperEnum.GetName(ParametersForDirectory.MaskFiles),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName(ParametersForDirectory.MaskFiles)),
                    Type = ParameterType.Text,
                    IsRequired = true,
                    DefaultValue = this.defaultMask
                }
            };
        }

        /// <summary>
        /// The first field is named after the action itself and holds the grouped list that
        /// ActionDirectoryGetFiles parses, with the syntax shown in its Comment. The dropdown drops
        /// the System purpose and preselects Temporary. IdentifyByFullName defaults to true, which
        /// keys results by the full listed path and so avoids the duplicate key that two paths
        /// sharing a simple name would cause.
        /// </summary>
        protected virtual List<CodeActionParameterDefinition> FormatDirectoryGetFiles()
        {
            // A new list and new definitions are built on every call, so a caller can change the
            // result without affecting later calls.
            var localParameters = new List<CodeActionParameterDefinition> {
                new CodeActionParameterDefinition
                {
                    Name = HelperEnum.GetName(ActionsForDirectory.DirectoryGetFiles),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName(ActionsForDirectory.DirectoryGetFiles)),
                    Comment = "Example: path 1 => parameter name 1; path 2, path 3, path 4  => parameter name 2",
                    Type = ParameterType.TextArea,
                    IsRequired = true
                }
                ,new CodeActionParameterDefinition
                {
                    Name = HelperEnum.GetName(ParametersForDirectory.ParameterPurpose),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName(ParametersForDirectory.ParameterPurpose)),
                    Type = ParameterType.Dropdown,
                    IsRequired = true,
                    DropdownValues =
                        HelperEnum.ToDropdownList(typeof(ParameterPurpose), false).Where(
                                x => x.Name != HelperEnum.GetName(ParameterPurpose.System))
                            .ToList(),
                    DefaultValue = HelperEnum.GetName(ParameterPurpose.Temporary)
                }
                ,new CodeActionParameterDefinition
                {
                    Name = HelperEnum.GetName(ParametersForDirectory.IdentifyByFullName),
                    Title =
                        HelperParser.CamelCasingToPhrase(
                            HelperEnum.GetName(ParametersForDirectory.IdentifyByFullName)),
                    Type = ParameterType.Checkbox,
                    Comment = "If your files have unique names, off this parameter for get simple names in dictionary",
                    IsRequired = true,
                    DefaultValue = true.ToLowerCaseString()
                }
                ,new CodeActionParameterDefinition
                {
                    Name = HelperEnum.GetName(ParametersForDirectory.SubDirectory),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName(ParametersForDirectory.SubDirectory)),
                    Type = ParameterType.Checkbox,
                    IsRequired = true,
                    DefaultValue = true.ToLowerCaseString()
                }
                ,new CodeActionParameterDefinition
                {
                    Name = HelperEnum.GetName(ParametersForDirectory.MaskSubDirectories),
                    Title =
                        HelperParser.CamelCasingToPhrase(
                            HelperEnum.GetName(ParametersForDirectory.MaskSubDirectories)),
                    Type = ParameterType.Text,
                    IsRequired = true,
                    DefaultValue = this.defaultMask
                }
                ,new CodeActionParameterDefinition
                {
                    Name = HelperEnum.GetName(ParametersForDirectory.MaskFiles),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName(ParametersForDirectory.MaskFiles)),
                    Type = ParameterType.Text,
                    IsRequired = true,
                    DefaultValue = this.defaultMask
                }
            };
            return localParameters;
        }

        /// <summary>
        /// Same fields as FormatDirectoryGetFiles minus MaskFiles, since
        /// ActionDirectoryGetDirectories reads no file mask; the first field is named after
        /// DirectoryGetDirectories.
        /// </summary>
        protected virtual List<CodeActionParameterDefinition> FormatDirectoryGetDirectories()
        {
            var localParameters = new List<CodeActionParameterDefinition> {
                new CodeActionParameterDefinition
                {
                    Name = HelperEnum.GetName(ActionsForDirectory.DirectoryGetDirectories),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName(ActionsForDirectory.DirectoryGetDirectories)),
                    Comment = "Example: path 1 => parameter name 1; path 2, path 3, path 4  => parameter name 2",
                    Type = ParameterType.TextArea,
                    IsRequired = true
                }
                ,new CodeActionParameterDefinition
                {
                    Name = HelperEnum.GetName(ParametersForDirectory.ParameterPurpose),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName(ParametersForDirectory.ParameterPurpose)),
                    Type = ParameterType.Dropdown,
                    IsRequired = true,
                    DropdownValues =
                        HelperEnum.ToDropdownList(typeof(ParameterPurpose), false).Where(
                                x => x.Name != HelperEnum.GetName(ParameterPurpose.System))
                            .ToList(),
                    DefaultValue = HelperEnum.GetName(ParameterPurpose.Temporary)
                }
                ,new CodeActionParameterDefinition
                {
                    Name = HelperEnum.GetName(ParametersForDirectory.IdentifyByFullName),
                    Title =
                        HelperParser.CamelCasingToPhrase(
                            HelperEnum.GetName(ParametersForDirectory.IdentifyByFullName)),
                    Type = ParameterType.Checkbox,
                    Comment = "If your files have unique names, off this parameter for get simple names in dictionary",
                    IsRequired = true,
                    DefaultValue = true.ToLowerCaseString()
                }
                ,new CodeActionParameterDefinition
                {
                    Name = HelperEnum.GetName(ParametersForDirectory.SubDirectory),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName(ParametersForDirectory.SubDirectory)),
                    Type = ParameterType.Checkbox,
                    IsRequired = true,
                    DefaultValue = true.ToLowerCaseString()
                }
                ,new CodeActionParameterDefinition
                {
                    Name = HelperEnum.GetName(ParametersForDirectory.MaskSubDirectories),
                    Title =
                        HelperParser.CamelCasingToPhrase(
                            HelperEnum.GetName(ParametersForDirectory.MaskSubDirectories)),
                    Type = ParameterType.Text,
                    IsRequired = true,
                    DefaultValue = this.defaultMask
                }
            };
            return localParameters;
        }

        #endregion


        #region Conditions Format Implementation

        /// <summary>
        /// The condition needs only the Path that ConditionDirectoryExists reads, declared as
        /// required text.
        /// </summary>
        protected virtual List<CodeActionParameterDefinition> FormatDirectoryExists()
        {
            return new List<CodeActionParameterDefinition>
            {
                new CodeActionParameterDefinition
                {
                    Name = HelperEnum.GetName(ParametersForDirectory.Path),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName(ParametersForDirectory.Path)),
                    Type = ParameterType.Text,
                    IsRequired = true
                }
            };
        }

        #endregion
    }    
}
