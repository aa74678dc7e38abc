/*
 * Workflow plugin provider with three file-compression actions. The constructor registers each
 * action delegate in the inherited Actions collection and its designer parameter builder in
 * ActionsFormats, keyed by ActionsForCompress; async actions and both kinds of conditions are left
 * empty. At run time each action reads its string parameters, resolves ArchiveType, resets the
 * archive path's extension to match that type and hands the work to HelperSharpZIPLib. The format
 * methods build parameter definitions from the same ParametersForCompress members that the actions
 * read, so designer names and run-time keys stay in step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using RenvoVio.Workflow.Core.Helpers;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Plugins.Other;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.Core.Plugins.FilesPlugin.CompressProvider
{
    public class CompressProvider : WorkflowActionAndDesignerParameterFormatProvider<ActionsForCompress, ActionsAsyncForCompress, ConditionsForCompress, ConditionsAsyncForCompress>
    {
        /// <summary>
        /// The format methods read this value each time they run, not once at construction, so a
        /// change applies to definitions built afterwards.
        /// </summary>
        public string defaultMask = "*";

        /// <summary>
        /// Only action delegates and action formats are filled in; the condition and async
        /// initialisers have empty bodies.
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

        #region Initial Actions and Conditions

        private void InitialActions()
        {
            // Each ActionsForCompress member used here also gets a format in
            // InitialFormatsActions, so the designer can list its parameters.
            Actions.Add(ActionsForCompress.DirectoryCompress, new Other.Action(ActionCompressDirectory));
            Actions.Add(ActionsForCompress.FilesCompress, new Other.Action(ActionCompressFiles));
            Actions.Add(ActionsForCompress.FileUnсompress, new Other.Action(ActionUnCompress));
        }

        private void InitialActionsAsync()
        {
        }

        #endregion

        #region Actions

        /// <summary>
        /// Compresses one folder tree into a ZIP or tar.gz archive, choosing the format from the
        /// ArchiveType parameter.
        /// </summary>
        protected virtual void ActionCompressDirectory(ProcessInstance processInstance, WorkflowRuntime runtime, Dictionary<string, string> parameters)
        {
            string archivePath = GetParameter<ParametersForCompress>(parameters, ParametersForCompress.ArchivePath);
            string directoryPath = GetParameter<ParametersForCompress>(parameters, ParametersForCompress.DirectoryPath);
            // Boolean.Parse accepts "true" or "false" in any case and throws on anything else,
            // including a missing value; the designer default "true" parses.
            bool subDirectory = Boolean.Parse(GetParameter<ParametersForCompress>(parameters, ParametersForCompress.SubDirectory));
            string maskSubDirectories = GetParameter<ParametersForCompress>(parameters, ParametersForCompress.MaskSubDirectories);
            string maskFiles = GetParameter<ParametersForCompress>(parameters, ParametersForCompress.MaskFiles);
            HelperSharpZIPLib.ArchiveType archiveType = HelperEnum.GetValue<HelperSharpZIPLib.ArchiveType>(GetParameter<ParametersForCompress>(parameters, ParametersForCompress.ArchiveType), true, true);

            // Example: "C:\out\backup.rar" with ZIP becomes "C:\out\backup" and then
            // "C:\out\backup.zip"; "C:\out\backup.tar.gz" with TarGZ loses only ".gz" and then
            // gets "tar.gz" back, so it stays "C:\out\backup.tar.gz".
            archivePath = Path.ChangeExtension(HelperFiles.GetFilePathWithoutExtension(archivePath), HelperSharpZIPLib.FilesExtensions[archiveType]);
            // When the type is NotCorrect, neither branch runs and the action finishes without
            // writing anything.
            if (archiveType == HelperSharpZIPLib.ArchiveType.ZIP)
            {
                HelperSharpZIPLib.CompressDirectoryToZIP(
                    archivePath,
                    directoryPath,
                    subDirectory,
                    maskSubDirectories,
                    maskFiles);
            }
            else if (archiveType == HelperSharpZIPLib.ArchiveType.TarGZ)
            {
                HelperSharpZIPLib.CompressDirectoryToTGZ(
                    archivePath,
                    directoryPath,
                    subDirectory,
                    maskSubDirectories,
                    maskFiles);
            }
        }

        /// <summary>
        /// Compresses a comma-separated list of files into one flat archive of the chosen type.
        /// </summary>
        protected virtual void ActionCompressFiles(ProcessInstance processInstance, WorkflowRuntime runtime, Dictionary<string, string> parameters)
        {
            string archivePath = GetParameter<ParametersForCompress>(parameters, ParametersForCompress.ArchivePath);
            // The list is split on "," with trimming, which matches the "file path 1, file path 2"
            // hint in FormatFilesCompress; a path that contains a comma would be split in two.
            List<string> filesPaths = HelperParser.SplitWithTrim(GetParameter<ParametersForCompress>(parameters, ParametersForCompress.FilesPaths), ",");
            string maskFiles = GetParameter<ParametersForCompress>(parameters, ParametersForCompress.MaskFiles);
            HelperSharpZIPLib.ArchiveType archiveType = HelperEnum.GetValue<HelperSharpZIPLib.ArchiveType>(GetParameter<ParametersForCompress>(parameters, ParametersForCompress.ArchiveType), true, true);

            // The extension is normalised the same way as in ActionCompressDirectory.
            archivePath = Path.ChangeExtension(HelperFiles.GetFilePathWithoutExtension(archivePath), HelperSharpZIPLib.FilesExtensions[archiveType]);
            if (archiveType == HelperSharpZIPLib.ArchiveType.ZIP)
            {
                HelperSharpZIPLib.CompressFilesToZIP(
                    archivePath,
                    filesPaths,
                    maskFiles);
            }
            else if (archiveType == HelperSharpZIPLib.ArchiveType.TarGZ)
            {
                HelperSharpZIPLib.CompressFilesToTGZ(
                    archivePath,
                    filesPaths,
                    maskFiles);
            }
        }

        /// <summary>
        /// Extracts the archive into DirectoryPath with the extractor chosen by the ArchiveType
        /// parameter, whatever the file's actual content is.
        /// </summary>
        protected virtual void ActionUnCompress(ProcessInstance processInstance, WorkflowRuntime runtime, Dictionary<string, string> parameters)
        {
            string archivePath = GetParameter<ParametersForCompress>(parameters, ParametersForCompress.ArchivePath);
            string directoryPath = GetParameter<ParametersForCompress>(parameters, ParametersForCompress.DirectoryPath);
            HelperSharpZIPLib.ArchiveType archiveType = HelperEnum.GetValue<HelperSharpZIPLib.ArchiveType>(GetParameter<ParametersForCompress>(parameters, ParametersForCompress.ArchiveType), true, true);

            // The archive path is rewritten to the extension of the chosen type only when no file
            // exists at the path the user typed.
            if (!File.Exists(archivePath))
                archivePath = Path.ChangeExtension(HelperFiles.GetFilePathWithoutExtension(archivePath), HelperSharpZIPLib.FilesExtensions[archiveType]);
            // Example: if "in\data" does not exist and the type is TarGZ, the path becomes
            // "in\data.tar.gz"; an existing "in\data.tgz" is used as typed and goes to the tar
            // extractor.
            if (archiveType == HelperSharpZIPLib.ArchiveType.ZIP)
            {
                HelperSharpZIPLib.UnCompressZIP(
                    archivePath,
                    directoryPath);
            }
            else if (archiveType == HelperSharpZIPLib.ArchiveType.TarGZ)
            {
                HelperSharpZIPLib.UnCompressTGZ(
                    archivePath,
                    directoryPath);
            }
        }

        #endregion

        #region Initial Conditions

        private void InitialConditions()
        {
        }

        private void InitialConditionsAsync()
        {
        }

        #endregion

        #region Initial Formats for Actions and Conditions

        /// <summary>
        /// The format methods are registered as delegates, so each parameter list is built again
        /// every time it is requested.
        /// </summary>
        private void InitialFormatsActions()
        {
            ActionsFormats.Add(ActionsForCompress.DirectoryCompress, FormatDirectoryCompress);
            ActionsFormats.Add(ActionsForCompress.FilesCompress, FormatFilesCompress);
            ActionsFormats.Add(ActionsForCompress.FileUnсompress, FormatFileUnсompress);
        }

        private void InitialFormatsActionsAsync()
        {
        }

        private void InitialFormatsConditions()
        {
        }

        private void InitialFormatsConditionsAsync()
        {
        }

        #endregion

        #region Formats

        /// <summary>
        /// Builds the designer parameters for DirectoryCompress, one for each value that
        /// ActionCompressDirectory reads.
        /// </summary>
        protected virtual List<CodeActionParameterDefinition> FormatDirectoryCompress()
        {
            List<CodeActionParameterDefinition> listParameter = new List<CodeActionParameterDefinition>();

            // Name and parameter key come from the same enum member; Title is that name turned
            // from camel case into a phrase.
            listParameter.Add(new CodeActionParameterDefinition
            {
                Name = HelperEnum.GetName<ParametersForCompress>(ParametersForCompress.ArchivePath),
                Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersForCompress>(ParametersForCompress.ArchivePath)),
                Type = ParameterType.Text,
                IsRequired = true
            });
            listParameter.Add(new CodeActionParameterDefinition
            {
                Name = HelperEnum.GetName<ParametersForCompress>(ParametersForCompress.DirectoryPath),
                Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersForCompress>(ParametersForCompress.DirectoryPath)),
                Type = ParameterType.Text,
                IsRequired = true
            });
            // The checkbox default is the lowercase string "true", which Boolean.Parse in
            // ActionCompressDirectory accepts.
            listParameter.Add(new CodeActionParameterDefinition
            {
                Name = HelperEnum.GetName<ParametersForCompress>(ParametersForCompress.SubDirectory),
                Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersForCompress>(ParametersForCompress.SubDirectory)),
                Type = ParameterType.Checkbox,
                IsRequired = true,
                DefaultValue = true.ToLowerCaseString()
            });
            listParameter.Add(new CodeActionParameterDefinition
            {
                Name = HelperEnum.GetName<ParametersForCompress>(ParametersForCompress.MaskSubDirectories),
                Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersForCompress>(ParametersForCompress.MaskSubDirectories)),
                Type = ParameterType.Text,
                IsRequired = true,
                DefaultValue = defaultMask
            });
            listParameter.Add(new CodeActionParameterDefinition
            {
                Name = HelperEnum.GetName<ParametersForCompress>(ParametersForCompress.MaskFiles),
                Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersForCompress>(ParametersForCompress.MaskFiles)),
                Type = ParameterType.Text,
                IsRequired = true,
                DefaultValue = defaultMask
            });
            // The dropdown lists ArchiveType members and defaults to ZIP; how NotCorrect is shown
            // depends on the flag passed to ToDropdownList.
            listParameter.Add(new CodeActionParameterDefinition
            {
                Name = HelperEnum.GetName<ParametersForCompress>(ParametersForCompress.ArchiveType),
                Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersForCompress>(ParametersForCompress.ArchiveType)),
                Type = ParameterType.Dropdown,
                IsRequired = true,
                DropdownValues = HelperEnum.ToDropdownList(typeof(HelperSharpZIPLib.ArchiveType), true),
                DefaultValue = HelperEnum.GetName<HelperSharpZIPLib.ArchiveType>(HelperSharpZIPLib.ArchiveType.ZIP)
            });

            return listParameter;
        }

        /// <summary>
        /// Builds the designer parameters for FilesCompress; no subfolder options are included,
        /// since ActionCompressFiles works on a flat list.
        /// </summary>
        protected virtual List<CodeActionParameterDefinition> FormatFilesCompress()
        {
            List<CodeActionParameterDefinition> listParameter = new List<CodeActionParameterDefinition>();

            listParameter.Add(new CodeActionParameterDefinition
            {
                Name = HelperEnum.GetName<ParametersForCompress>(ParametersForCompress.ArchivePath),
                Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersForCompress>(ParametersForCompress.ArchivePath)),
                Type = ParameterType.Text,
                IsRequired = true
            });
            // A text area holds the comma-separated list that ActionCompressFiles splits on ",".
            listParameter.Add(new CodeActionParameterDefinition
            {
                Name = HelperEnum.GetName<ParametersForCompress>(ParametersForCompress.FilesPaths),
                Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersForCompress>(ParametersForCompress.FilesPaths)),
                Comment = "Example: file path 1, file path 2",
                Type = ParameterType.TextArea,
                IsRequired = true
            });
            listParameter.Add(new CodeActionParameterDefinition
            {
                Name = HelperEnum.GetName<ParametersForCompress>(ParametersForCompress.MaskFiles),
                Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersForCompress>(ParametersForCompress.MaskFiles)),
                Type = ParameterType.Text,
                IsRequired = true,
                DefaultValue = defaultMask
            });
            listParameter.Add(new CodeActionParameterDefinition
            {
                Name = HelperEnum.GetName<ParametersForCompress>(ParametersForCompress.ArchiveType),
                Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersForCompress>(ParametersForCompress.ArchiveType)),
                Type = ParameterType.Dropdown,
                IsRequired = true,
                DropdownValues = HelperEnum.ToDropdownList(typeof(HelperSharpZIPLib.ArchiveType), true),
                DefaultValue = HelperEnum.GetName<HelperSharpZIPLib.ArchiveType>(HelperSharpZIPLib.ArchiveType.ZIP)
            });

            return listParameter;
        }

        /// <summary>
        /// Builds the designer parameters for FileUnсompress: only the archive path, target folder
        /// and type, the three values ActionUnCompress reads.
        /// </summary>
        protected virtual List<CodeActionParameterDefinition> FormatFileUnсompress()
        {
            List<CodeActionParameterDefinition> listParameter = new List<CodeActionParameterDefinition>();

            listParameter.Add(new CodeActionParameterDefinition
            {
                Name = HelperEnum.GetName<ParametersForCompress>(ParametersForCompress.ArchivePath),
                Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersForCompress>(ParametersForCompress.ArchivePath)),
                Type = ParameterType.Text,
                IsRequired = true
            });
            listParameter.Add(new CodeActionParameterDefinition
            {
                Name = HelperEnum.GetName<ParametersForCompress>(ParametersForCompress.DirectoryPath),
                Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersForCompress>(ParametersForCompress.DirectoryPath)),
                Type = ParameterType.Text,
                IsRequired = true
            });
            listParameter.Add(new CodeActionParameterDefinition
            {
                Name = HelperEnum.GetName<ParametersForCompress>(ParametersForCompress.ArchiveType),
                Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersForCompress>(ParametersForCompress.ArchiveType)),
                Type = ParameterType.Dropdown,
                IsRequired = true,
                DropdownValues = HelperEnum.ToDropdownList(typeof(HelperSharpZIPLib.ArchiveType), true),
                DefaultValue = HelperEnum.GetName<HelperSharpZIPLib.ArchiveType>(HelperSharpZIPLib.ArchiveType.ZIP)
            });

            return listParameter;
        }

        #endregion
    }
}
