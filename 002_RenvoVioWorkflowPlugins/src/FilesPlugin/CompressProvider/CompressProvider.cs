/*
 * Provides compress and uncompress steps to the workflow. The constructor fills the base class's
 * Actions and ActionsFormats tables, keyed by ActionsCompressProvider, with three action methods
 * and three matching parameter-format methods. At run time an action reads its values from the
 * parameters dictionary by ParametersForCompress keys. It then turns the ArchiveType text into
 * HelperSharpZIPLib.ArchiveType, rewrites the archive extension for that type and hands paths and
 * masks to the matching HelperSharpZIPLib call. Both the format lists and the action reads are
 * built from ParametersForCompress members. The condition and asynchronous tables get no entries.
 */
namespace RenvoVio.Workflow.Plugins.FilesPlugin.CompressProvider
{
    using System;
    using System.IO;
    using RenvoVio.Workflow.Core;
    using RenvoVio.Workflow.Core.Helpers;
    using RenvoVio.Workflow.Core.Model;
    using RenvoVio.Workflow.Core.Runtime;
    using RenvoVio.Workflow.Plugins.CustomWorkflowProviders;
    using System.Collections.Generic;

    /// <summary>
    /// Of the four enums passed to the base class, only ActionsCompressProvider declares members
    /// other than NotCorrect, matching the two Initial methods below that add entries.
    /// </summary>
    public class CompressProvider : CustomMixProvider<ActionsCompressProvider, ActionsAsyncCompressProvider, ConditionsCompressProvider, ConditionsAsyncCompressProvider>
    {
        #region Initial

        /// <summary>
        /// Registers the tables once per instance; only InitialActions and InitialFormatsActions
        /// add entries, and the other six calls have empty bodies.
        /// </summary>
        public CompressProvider()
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

        #region Actions

        /// <summary>
        /// Wildcard offered as the default for MaskSubDirectories and MaskFiles; it is read each
        /// time a format method builds its list, so a subclass that changes it changes the defaults
        /// shown.
        /// </summary>
        protected string defaultMask = "*";


        /// <summary>
        /// Each ActionsCompressProvider member other than NotCorrect gets one handler here and one
        /// format in InitialFormatsActions; a new action needs an enum member and an entry in both
        /// places.
        /// </summary>
        private void InitialActions()
        {
            Actions.Add(ActionsCompressProvider.DirectoryCompress, ActionCompressDirectory);
            Actions.Add(ActionsCompressProvider.FilesCompress, ActionCompressFiles);
            Actions.Add(ActionsCompressProvider.FileUncompress, ActionUnCompress);
        }

        private void InitialActionsAsync()
        {
        }

        /// <summary>
        /// Packs a directory: it reads the archive path, source directory, SubDirectory flag and
        /// both masks, rewrites the archive extension for the chosen type, then dispatches on that
        /// type.
        /// </summary>
        public virtual void ActionCompressDirectory(ProcessInstance processInstance, WorkflowRuntime runtime, Dictionary<string, string> parameters)
        {
            var archivePath = GetParameter<ParametersForCompress>(parameters, ParametersForCompress.ArchivePath);

            var directoryPath = GetParameter<ParametersForCompress>(parameters, ParametersForCompress.DirectoryPath);
            // bool.Parse accepts only "true" or "false" in any letter case, ignoring surrounding
            // whitespace; any other text, including an empty value, throws FormatException, and
            // null throws ArgumentNullException.
            var subDirectory = bool.Parse(GetParameter<ParametersForCompress>(parameters, ParametersForCompress.SubDirectory));
            var maskSubDirectories = GetParameter<ParametersForCompress>(parameters, ParametersForCompress.MaskSubDirectories);
            var maskFiles = GetParameter<ParametersForCompress>(parameters, ParametersForCompress.MaskFiles);


            // The type is parsed before the path is touched because the new extension is looked up
            // by this value.
            var archiveType = HelperEnum.GetValue<HelperSharpZIPLib.ArchiveType>(GetParameter<ParametersForCompress>(parameters, ParametersForCompress.ArchiveType),
                true, true);

            // The typed extension is replaced by the one FilesExtensions maps to the type, e.g.
            // "D:\out\backup.dat" with ZIP becomes "D:\out\backup" plus the ZIP entry's extension.
            archivePath = Path.ChangeExtension(HelperFiles.GetFilePathWithoutExtension(archivePath), HelperSharpZIPLib.FilesExtensions[archiveType]);

            // Only ZIP and TarGZ have a case; any other value, including NotCorrect, leaves the
            // switch without creating an archive and without raising an error.
            switch (archiveType)
            {
                case HelperSharpZIPLib.ArchiveType.ZIP:

                    HelperSharpZIPLib.CompressDirectoryToZIP(archivePath, directoryPath, subDirectory, maskSubDirectories, maskFiles);

                    break;
                case HelperSharpZIPLib.ArchiveType.TarGZ:

                    HelperSharpZIPLib.CompressDirectoryToTGZ(archivePath, directoryPath, subDirectory, maskSubDirectories, maskFiles);

                    break;
            }
        }

        /// <summary>
        /// Packs a list of files given as one comma-separated string, using a single file mask,
        /// with the same extension rewrite and type dispatch as ActionCompressDirectory.
        /// </summary>
        public virtual void ActionCompressFiles(ProcessInstance processInstance, WorkflowRuntime runtime, Dictionary<string, string> parameters)
        {
            var archivePath = GetParameter<ParametersForCompress>(parameters, ParametersForCompress.ArchivePath);
            // Splits FilesPaths at every comma, so "a.txt, b.txt" gives two entries; a path that
            // itself contains a comma is split as well.
            var filesPaths = GetParameter<ParametersForCompress>(parameters, ParametersForCompress.FilesPaths).SplitWithTrim(",");
            var maskFiles = GetParameter<ParametersForCompress>(parameters, ParametersForCompress.MaskFiles);

            var archiveType = HelperEnum.GetValue<HelperSharpZIPLib.ArchiveType>(GetParameter<ParametersForCompress>(parameters, ParametersForCompress.ArchiveType),
                true, true);

            archivePath = Path.ChangeExtension(HelperFiles.GetFilePathWithoutExtension(archivePath), HelperSharpZIPLib.FilesExtensions[archiveType]);

            // As in the directory action, a type other than ZIP or TarGZ produces nothing.
            switch (archiveType)
            {
                case HelperSharpZIPLib.ArchiveType.ZIP:

                    HelperSharpZIPLib.CompressFilesToZIP(archivePath, filesPaths, maskFiles);

                    break;
                case HelperSharpZIPLib.ArchiveType.TarGZ:

                    HelperSharpZIPLib.CompressFilesToTGZ(archivePath, filesPaths, maskFiles);

                    break;
            }
        }

        /// <summary>
        /// Unpacks one archive into DirectoryPath; unlike the packing actions, it first tries the
        /// archive path exactly as typed.
        /// </summary>
        public virtual void ActionUnCompress(ProcessInstance processInstance, WorkflowRuntime runtime, Dictionary<string, string> parameters)
        {
            var archivePath = GetParameter<ParametersForCompress>(parameters, ParametersForCompress.ArchivePath);
            var directoryPath = GetParameter<ParametersForCompress>(parameters, ParametersForCompress.DirectoryPath);

            // The type is parsed before the existence check because the fallback path needs its
            // extension, e.g. a missing "in\data" with TarGZ is retried as "in\data" plus the
            // TarGZ extension, while an existing "in\data.bin" is opened as is.
            var archiveType = HelperEnum.GetValue<HelperSharpZIPLib.ArchiveType>(GetParameter<ParametersForCompress>(parameters, ParametersForCompress.ArchiveType),
                true, true);

            // The archive path is renamed the same way as when packing only when no file exists at
            // the path that was typed.
            if (!File.Exists(archivePath))
                archivePath = Path.ChangeExtension(HelperFiles.GetFilePathWithoutExtension(archivePath), HelperSharpZIPLib.FilesExtensions[archiveType]);

            // The format is chosen by the selected type, not by the file's extension, so an
            // existing file is read as whatever format the dropdown names.
            switch (archiveType)
            {
                case HelperSharpZIPLib.ArchiveType.ZIP:

                    HelperSharpZIPLib.UnCompressZIP(archivePath, directoryPath);

                    break;
                case HelperSharpZIPLib.ArchiveType.TarGZ:

                    HelperSharpZIPLib.UnCompressTGZ(archivePath, directoryPath);

                    break;
            }
        }
        #endregion

        #region Conditions

        /// <summary>
        /// Stays empty, matching ConditionsCompressProvider, which declares only NotCorrect.
        /// </summary>
        private void InitialConditions()
        {
        }

        private void InitialConditionsAsync()
        {
        }

        #endregion


        #region FormatsActions

        /// <summary>
        /// The keys mirror InitialActions one to one, and each format lists exactly the parameter
        /// keys its action reads.
        /// </summary>
        private void InitialFormatsActions()
        {
            ActionsFormats.Add(ActionsCompressProvider.DirectoryCompress, FormatDirectoryCompress);
            ActionsFormats.Add(ActionsCompressProvider.FilesCompress, FormatFilesCompress);
            ActionsFormats.Add(ActionsCompressProvider.FileUncompress, FormatFileUnCompress);
        }

        private void InitialFormatsActionsAsync()
        {
        }

        /// <summary>
        /// Lists the six values ActionCompressDirectory reads, all required; SubDirectory is a
        /// checkbox whose default is built from true, which the action's bool.Parse must accept,
        /// and ArchiveType defaults to ZIP.
        /// </summary>
        public virtual List<CodeActionParameterDefinition> FormatDirectoryCompress()
        {
            return new List<CodeActionParameterDefinition>()
            {
                new CodeActionParameterDefinition()
                {
                    // Name and Title both come from the same ParametersForCompress member, so
                    // renaming a member changes Name as well as the label.
                    Name = HelperEnum.GetName<ParametersForCompress>(ParametersForCompress.ArchivePath),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersForCompress>(ParametersForCompress.ArchivePath), true),
                    Type = ParameterType.Text,
                    IsRequired = true
                },
                new CodeActionParameterDefinition()
                {
                    Name = HelperEnum.GetName<ParametersForCompress>(ParametersForCompress.DirectoryPath),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersForCompress>(ParametersForCompress.DirectoryPath), true),
                    Type = ParameterType.Text,
                    IsRequired = true
                },
                new CodeActionParameterDefinition()
                {
                    Name = HelperEnum.GetName<ParametersForCompress>(ParametersForCompress.SubDirectory),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersForCompress>(ParametersForCompress.SubDirectory), true),
                    Type = ParameterType.Checkbox,
                    IsRequired = true,
                    DefaultValue = true.ToLowerCaseString()
                },
                new CodeActionParameterDefinition()
                {
                    Name = HelperEnum.GetName<ParametersForCompress>(ParametersForCompress.MaskSubDirectories),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersForCompress>(ParametersForCompress.MaskSubDirectories), true),
                    Type = ParameterType.Text,
                    IsRequired = true,
                    DefaultValue = defaultMask
                },
                new CodeActionParameterDefinition()
                {
                    Name = HelperEnum.GetName<ParametersForCompress>(ParametersForCompress.MaskFiles),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersForCompress>(ParametersForCompress.MaskFiles), true),
                    Type = ParameterType.Text,
                    IsRequired = true,
                    DefaultValue = defaultMask
                },
                new CodeActionParameterDefinition()
                {
                    Name =HelperEnum.GetName<ParametersForCompress>(ParametersForCompress.ArchiveType),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersForCompress>(ParametersForCompress.ArchiveType), true),
                    Type = ParameterType.Dropdown,
                    IsRequired = true,
                    DropdownValues = HelperEnum.ToDropdownList<HelperSharpZIPLib.ArchiveType>(true, HelperSharpZIPLib.ArchiveType.NotCorrect),
                    DefaultValue =  HelperEnum.GetName(HelperSharpZIPLib.ArchiveType.ZIP)
                }
            };
        }

        /// <summary>
        /// Lists the four values ActionCompressFiles reads; FilesPaths is a text area whose comment
        /// shows the comma-separated form that the action splits.
        /// </summary>
        public virtual List<CodeActionParameterDefinition> FormatFilesCompress()
        {
            return new List<CodeActionParameterDefinition>()
            {
                new CodeActionParameterDefinition()
                {
                    Name = HelperEnum.GetName<ParametersForCompress>(ParametersForCompress.ArchivePath),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersForCompress>(ParametersForCompress.ArchivePath), true),
                    Type = ParameterType.Text,
                    IsRequired = true
                },
                new CodeActionParameterDefinition()
                {
                    Name = HelperEnum.GetName<ParametersForCompress>(ParametersForCompress.FilesPaths),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersForCompress>(ParametersForCompress.FilesPaths), true),
                    Comment = "Example: file path 1, file path 2",
                    Type = ParameterType.TextArea,
                    IsRequired = true
                },
                new CodeActionParameterDefinition()
                {
                    Name = HelperEnum.GetName<ParametersForCompress>(ParametersForCompress.MaskFiles),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersForCompress>(ParametersForCompress.MaskFiles), true),
                    Type = ParameterType.Text,
                    IsRequired = true,
                    DefaultValue = defaultMask
                },
                new CodeActionParameterDefinition()
                {
                    Name = HelperEnum.GetName<ParametersForCompress>(ParametersForCompress.ArchiveType),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersForCompress>(ParametersForCompress.ArchiveType), true),
                    Type = ParameterType.Dropdown,
                    IsRequired = true,
                    DropdownValues = HelperEnum.ToDropdownList<HelperSharpZIPLib.ArchiveType>(true, HelperSharpZIPLib.ArchiveType.NotCorrect),
                    DefaultValue = HelperEnum.GetName(HelperSharpZIPLib.ArchiveType.ZIP)
                }
            };
        }

        /// <summary>
        /// Lists the three values ActionUnCompress reads, with the same ArchiveType dropdown and
        /// ZIP default as the packing formats.
        /// </summary>
        public virtual List<CodeActionParameterDefinition> FormatFileUnCompress()
        {
            return new List<CodeActionParameterDefinition>()
            {
                new CodeActionParameterDefinition()
                {
                    Name = HelperEnum.GetName<ParametersForCompress>(ParametersForCompress.ArchivePath),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersForCompress>(ParametersForCompress.ArchivePath), true),
                    Type = ParameterType.Text,
                    IsRequired = true
                },
                new CodeActionParameterDefinition()
                {
                    Name = HelperEnum.GetName<ParametersForCompress>(ParametersForCompress.DirectoryPath),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersForCompress>(ParametersForCompress.DirectoryPath), true),
                    Type = ParameterType.Text,
                    IsRequired = true
                },
                new CodeActionParameterDefinition()
                {
                    Name =HelperEnum.GetName<ParametersForCompress>(ParametersForCompress.ArchiveType),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersForCompress>(ParametersForCompress.ArchiveType), true),
                    Type = ParameterType.Dropdown,
                    IsRequired = true,
                    DropdownValues = HelperEnum.ToDropdownList<HelperSharpZIPLib.ArchiveType>(true, HelperSharpZIPLib.ArchiveType.NotCorrect),
                    DefaultValue =  HelperEnum.GetName(HelperSharpZIPLib.ArchiveType.ZIP)
                }
            };
        }

        #endregion

        #region FormatsConditions

        /// <summary>
        /// Condition format tables stay empty, matching the empty condition registration.
        /// </summary>
        private void InitialFormatsConditions()
        {
        }

        private void InitialFormatsConditionsAsync()
        {
        }

        #endregion

    }
}
