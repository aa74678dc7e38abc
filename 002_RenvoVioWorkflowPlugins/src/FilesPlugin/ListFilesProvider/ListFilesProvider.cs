/*
 * Registers a set of workflow actions and one condition that work on lists of file paths given as
 * text parameters: delete, move, copy, rename, an asynchronous read into process parameters, and
 * an existence check. The constructor fills the base provider's handler tables, so that an enum
 * value maps to its handler, and a matching format table, so that the same value maps to the form
 * fields a designer fills in. At run time each handler reads its text with GetParameter under the
 * same enum name its format method declares, splits or parses it, and then calls System.IO once
 * per entry. No state is shared between calls except the registered tables and the BufferSize
 * constant.
 */
using RenvoVio.Workflow.Core;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.Core.Model;
using System.Collections.Generic;
using System;
using RenvoVio.Workflow.Plugins.CustomWorkflowProviders;
using System.Text;
using System.Linq;
using RenvoVio.Workflow.Core.Helpers;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace RenvoVio.Workflow.Plugins.FilesPlugin.ListFilesProvider
{
    /// <summary>
    /// Provider for actions and conditions that take lists of file paths, generic over the four
    /// enums whose values key its sync and async actions and conditions.
    /// </summary>
    public class ListFilesProvider : CustomMixProvider<
            ActionsListFilesProvider, ActionsAsyncListFilesProvider,
            ConditionsListFilesProvider, ConditionsAsyncListFilesProvider>
    {
        /// <summary>
        /// Fills every handler table and its format table in one pass, so each key added to
        /// Actions, ActionsAsync or Conditions also gets a form definition under the same enum
        /// value.
        /// </summary>
        public ListFilesProvider()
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

        private void InitialActions()
        {
            Actions.Add(ActionsListFilesProvider.FilesListDelete, ActionListFilesDelete);
            Actions.Add(ActionsListFilesProvider.FilesListMove, ActionListFilesMove);
            Actions.Add(ActionsListFilesProvider.FilesListCopy, ActionListFilesCopy);
            Actions.Add(ActionsListFilesProvider.FilesListRename, ActionListFilesRename);
        }

        private void InitialActionsAsync()
        {
            ActionsAsync.Add(ActionsAsyncListFilesProvider.FilesListRead, ListFilesReadAsync);
        }

        /// <summary>
        /// Deletes each comma-separated path in turn, with entries trimmed by SplitWithTrim.
        /// File.Delete does not throw for a file that is already gone, but any other failure stops
        /// the loop and leaves earlier deletions in place.
        /// </summary>
        public virtual void ActionListFilesDelete(ProcessInstance processInstance, WorkflowRuntime runtime, Dictionary<string, string> parameters)
        {
            var filePaths = GetParameter<ActionsListFilesProvider>(parameters, ActionsListFilesProvider.FilesListDelete)
                .SplitWithTrim();

            foreach (var path in filePaths)
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// Moves files given as "source =&gt; target" pairs separated by commas, as parsed by
        /// Parse2xNList. The two-argument File.Move throws when the target already exists, and
        /// pairs processed before a failure stay moved.
        /// </summary>
        public virtual void ActionListFilesMove(ProcessInstance processInstance, WorkflowRuntime runtime, Dictionary<string, string> parameters)
        {
            var participants = HelperParser.Parse2xNList(GetParameter<ActionsListFilesProvider>(parameters, ActionsListFilesProvider.FilesListMove), ",", "=>");

            foreach (var (FileName, NewLocation) in participants)
            {
                File.Move(FileName, NewLocation);
            }
        }

        /// <summary>
        /// Copies files from "source =&gt; target" pairs, passing overwrite true so an existing
        /// target is replaced rather than causing an exception.
        /// </summary>
        public virtual void ActionListFilesCopy(ProcessInstance processInstance, WorkflowRuntime runtime, Dictionary<string, string> parameters)
        {
            var participants = HelperParser.Parse2xNList(GetParameter<ActionsListFilesProvider>(parameters, ActionsListFilesProvider.FilesListCopy), ",", "=>");

            foreach (var (FileName, NewLocation) in participants)
            {
                File.Copy(FileName, NewLocation, true);
            }
        }

        /// <summary>
        /// Takes the same pair format and performs the same File.Move as the move action, so a
        /// rename is a move whose target may sit in the same folder.
        /// </summary>
        public virtual void ActionListFilesRename(ProcessInstance processInstance, WorkflowRuntime runtime, Dictionary<string, string> parameters)
        {
            var participants = HelperParser.Parse2xNList(GetParameter<ActionsListFilesProvider>(parameters, ActionsListFilesProvider.FilesListRename), ",", "=>");

            foreach (var (FileName, NewLocation) in participants)
            {
                File.Move(FileName, NewLocation);
            }
        }

        /// <summary>
        /// Reads groups of files and stores their contents in process parameters. The text is split
        /// by Parse2xNxNList into groups on ";", and each group splits on "=&gt;" into
        /// comma-separated paths and parameter names. For example, "a.txt =&gt; p1; b.txt, c.txt
        /// =&gt; p2" gives p1 the content of a.txt and p2 the contents of b.txt and c.txt. All
        /// settings are read before any file is opened.
        /// </summary>
        public virtual async Task ListFilesReadAsync(ProcessInstance processInstance, WorkflowRuntime runtime, Dictionary<string, string> parameters, CancellationToken token)
        {
            var pairs = HelperParser.Parse2xNxNList(GetParameter<ActionsAsyncListFilesProvider>(parameters, ActionsAsyncListFilesProvider.FilesListRead), ";", "=>", ",", "_");


            // bool.Parse accepts only "true" or "false", ignoring case. The form's checkbox
            // default is produced by true.ToLowerCaseString().
            bool identifyByFullName = bool.Parse(GetParameter<ParametersListFilesProvider>(parameters, ParametersListFilesProvider.IdentifyByFullName));

            WriteFilesContentAs writeFilesContentAs = GetParameter<ParametersListFilesProvider>(parameters, ParametersListFilesProvider.WriteFilesContentAs).GetValue<WriteFilesContentAs>(true);

            // Falls back to "," only when the Separator parameter is absent. The designer form
            // itself pre-fills "|".
            string separator = GetParameterOrDefault<ParametersListFilesProvider>(parameters, ParametersListFilesProvider.Separator, ",");

            ParameterPurpose parameterPurpose = GetParameter<ParametersListFilesProvider>(parameters, ParametersListFilesProvider.ParameterPurpose)
                .GetValue<ParameterPurpose>(true);

            // Selects between raw bytes and UTF-8 text. It also decides which of the two
            // dictionaries below gets filled.
            FilesListTypeForRead readFileType = GetParameter<ParametersListFilesProvider>(parameters, ParametersListFilesProvider.ParameterType)
               .GetValue<FilesListTypeForRead>(true);

            // FileMode, FileAccess and FileShare are parsed from their enum names and passed
            // unchanged to every FileStream opened below. The form defaults are Open, Read and
            // None.
            FileMode fileMode = GetParameter<ParametersListFilesProvider>(parameters, ParametersListFilesProvider.ListFilesMode)
                .GetValue<FileMode>(true);

            FileAccess fileAccess = GetParameter<ParametersListFilesProvider>(parameters, ParametersListFilesProvider.ListFilesAccess)
                .GetValue<FileAccess>(true);

            FileShare fileShare = GetParameter<ParametersListFilesProvider>(parameters, ParametersListFilesProvider.ListFilesShare)
                .GetValue<FileShare>(true);

            // int.Parse throws on text that is not a whole number. FileStream also rejects a
            // buffer size of zero or less.
            int bufferSize = int.Parse(GetParameter<ParametersListFilesProvider>(parameters, ParametersListFilesProvider.BufferSize));


            foreach (var (FilePathes, ParametersNames) in pairs)
            {
                // Fresh dictionaries for each group, so a group's parameters receive only that
                // group's files.
                Dictionary<string, string> filesString = new Dictionary<string, string>();
                Dictionary<string, byte[]> filesByte = new Dictionary<string, byte[]>();

                foreach (var path in FilePathes)
                {
                    // The final true opens the stream for asynchronous I/O. The using block closes
                    // the file before the next path is opened.
                    using (FileStream fileStream = new FileStream(path, fileMode, fileAccess, fileShare, bufferSize, true))
                    {
                        // The buffer is sized to the whole file, so each file is held in memory in
                        // full before it is stored.
                        var buffer = new byte[fileStream.Length];
                        await fileStream.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false);

                        // Keys the content by the full path, or by the bare file name without
                        // folder or extension. With the short form, "a/report.txt" and
                        // "b/report.csv" both become "report", and the second Add throws
                        // ArgumentException. A path repeated within one group throws the same way
                        // in either mode.
                        string name = identifyByFullName ? path : Path.GetFileNameWithoutExtension(path);

                        switch (readFileType)
                        {
                            case FilesListTypeForRead.Byte:
                                filesByte.Add(name, buffer);
                                break;

                            // Any type other than Byte decodes the bytes as UTF-8 text.
                            default:
                                filesString.Add(name, Encoding.UTF8.GetString(buffer));
                                break;
                        }
                    }
                }

                // Every name listed for the group receives the same value, so one group can fill
                // several parameters.
                foreach (var parameterName in ParametersNames)
                {
                    switch (readFileType)
                    {
                        // Byte content is always stored as the dictionary of name to byte array;
                        // WriteFilesContentAs has no effect here.
                        case FilesListTypeForRead.Byte:
                            await processInstance.SetParameterAsync(parameterName, filesByte, parameterPurpose).ConfigureAwait(false);
                            break;
                        case FilesListTypeForRead.String:

                            switch (writeFilesContentAs)
                            {
                                case WriteFilesContentAs.Dictionary:

                                    await processInstance.SetParameterAsync(parameterName, filesString, parameterPurpose).ConfigureAwait(false);
                                    break;

                                // Any format other than Dictionary joins only the contents,
                                // dropping the names. For example, contents "A" and "B" with
                                // separator "|" give "A|B", in the order the dictionary enumerates
                                // its values.
                                default:

                                    await processInstance.SetParameterAsync(parameterName, string.Join(separator, filesString.Values), parameterPurpose).ConfigureAwait(false);
                                    break;
                            }
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Default buffer size in bytes offered by the read action's form. The handler uses
        /// whatever number the parameter holds.
        /// </summary>
        public const int BufferSize = 1024;

        private void InitialConditions()
        {
            Conditions.Add(ConditionsListFilesProvider.FilesListExists, ConditionListFilesExists);
        }

        private void InitialConditionsAsync()
        {
        }

        /// <summary>
        /// Checks whether listed files exist, combining the results with And or Or.
        /// </summary>
        public virtual bool ConditionListFilesExists(ProcessInstance processInstance, WorkflowRuntime runtime, Dictionary<string, string> parameters)
        {
            var filePathes = GetParameter<ConditionsListFilesProvider>(parameters, ConditionsListFilesProvider.FilesListExists)
                .SplitWithTrim();

            ConcatenationType conditionConcatenation = GetParameter<ParametersListFilesProvider>(parameters, ParametersListFilesProvider.Concatenation).GetValue<ConcatenationType>(true);

            // Seeds the fold with the identity of the chosen operator: true for And, false for Or.
            // An empty list therefore yields true under And and false under Or, and any other
            // ConcatenationType leaves false.
            bool result = conditionConcatenation == ConcatenationType.And;

            foreach (var path in filePathes)
            {
                switch (conditionConcatenation)
                {
                    case ConcatenationType.And:
                        // Short-circuiting means File.Exists is not called again once a path is
                        // missing. For example, with paths [present, missing, present] the result
                        // goes true, then false, then stays false.
                        result = result && File.Exists(path);
                        break;

                    case ConcatenationType.Or:
                        // Once one path exists the result stays true, and the remaining paths are
                        // not checked.
                        result = result || File.Exists(path);
                        break;
                }
            }

            return result;
        }

        /// <summary>
        /// Format tables are keyed by the same enum values as the handler tables, so each action's
        /// form and handler share one key.
        /// </summary>
        private void InitialFormatsActions()
        {
            ActionsFormats.Add(ActionsListFilesProvider.FilesListDelete, FormatFilesListDelete);
            ActionsFormats.Add(ActionsListFilesProvider.FilesListMove, FormatFilesListMove);
            ActionsFormats.Add(ActionsListFilesProvider.FilesListCopy, FormatFilesListCopy);
            ActionsFormats.Add(ActionsListFilesProvider.FilesListRename, FormatFilesListRename);
        }

        private void InitialFormatsActionsAsync()
        {
            ActionsAsyncFormats.Add(ActionsAsyncListFilesProvider.FilesListRead, FormatFilesListRead);
        }

        private void InitialFormatsConditions()
        {
            ConditionsFormats.Add(ConditionsListFilesProvider.FilesListExists, FormatFilesListExists);
        }

        private void InitialFormatsConditionsAsync()
        {
        }

        /// <summary>
        /// Single required text area whose name comes from HelperEnum.GetName of the action's enum
        /// value. This is the name GetParameter reads back in the delete handler.
        /// </summary>
        public virtual List<CodeActionParameterDefinition> FormatFilesListDelete()
        {
            return new List<CodeActionParameterDefinition>() {
                new CodeActionParameterDefinition() {
                    Name = HelperEnum.GetName(ActionsListFilesProvider.FilesListDelete),
                    Comment = "Example: file path 1, file path 2",
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName(ActionsListFilesProvider.FilesListDelete)),
                    Type = ParameterType.TextArea,
                    IsRequired = true
                },
            };
        }

        /// <summary>
        /// The "=&gt;" in the example matches the separator passed to Parse2xNList in the move
        /// handler.
        /// </summary>
        public virtual List<CodeActionParameterDefinition> FormatFilesListMove()
        {
            return new List<CodeActionParameterDefinition>() {
                new CodeActionParameterDefinition() {
                    Name = HelperEnum.GetName(ActionsListFilesProvider.FilesListMove),
                    Comment = "Example: file path 1 => path for move 1, file path 2 => path for move 2",
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName(ActionsListFilesProvider.FilesListMove)),
                    Type = ParameterType.TextArea,
                    IsRequired = true
                },
            };
        }

        /// <summary>
        /// Same pair format as the move form; the handler copies with overwrite enabled.
        /// </summary>
        public virtual List<CodeActionParameterDefinition> FormatFilesListCopy()
        {
            return new List<CodeActionParameterDefinition>() {
                new CodeActionParameterDefinition() {
                    Name = HelperEnum.GetName(ActionsListFilesProvider.FilesListCopy),
                    Comment = "Example: file path 1 => path for copy 1, filePath2 => path for copy 2",
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName(ActionsListFilesProvider.FilesListCopy)),
                    Type = ParameterType.TextArea,
                    IsRequired = true
                },
            };
        }

        /// <summary>
        /// Same pair format as the move form, since the rename handler also calls File.Move.
        /// </summary>
        public virtual List<CodeActionParameterDefinition> FormatFilesListRename()
        {
            return new List<CodeActionParameterDefinition>() {
                new CodeActionParameterDefinition() {
                    Name = HelperEnum.GetName(ActionsListFilesProvider.FilesListRename),
                    Comment = "Example: file path 1 => file new path 1, file path 2 => file new path 2",
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName(ActionsListFilesProvider.FilesListRename)),
                    Type = ParameterType.TextArea,
                    IsRequired = true
                },
            };
        }

        /// <summary>
        /// Builds the form for the read action: the group text plus one field for each setting the
        /// handler parses. Each field's Name must equal the name that the handler's GetParameter or
        /// GetParameterOrDefault call reads. The ParameterPurpose dropdown leaves out System, so a
        /// designer cannot pick it from this form. Defaults mirror common reading: text content
        /// stored as a dictionary keyed by full path, opened with FileMode.Open, FileAccess.Read
        /// and FileShare.None, with the BufferSize constant as the buffer length.
        /// </summary>
        public virtual List<CodeActionParameterDefinition> FormatFilesListRead()
        {
            return new List<CodeActionParameterDefinition>() {
                new CodeActionParameterDefinition() {
                    Name = HelperEnum.GetName(ActionsAsyncListFilesProvider.FilesListRead),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName(ActionsAsyncListFilesProvider.FilesListRead)),
                    Comment = "Example: file path 1 => parameter name 1; file path 2, file path 3, file path 4 => parameter name 2",
                    Type = ParameterType.TextArea,
                    IsRequired = true
                },
                new CodeActionParameterDefinition() {
                    Name = HelperEnum.GetName(ParametersListFilesProvider.ParameterPurpose),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName(ParametersListFilesProvider.ParameterPurpose)),
                    Type = ParameterType.Dropdown,
                    IsRequired = true,
                    DropdownValues = HelperEnum.ToDropdownList<ParameterPurpose>(false)
                        .Where(x => x.Name != HelperEnum.GetName(ParameterPurpose.System))
                        .ToList(),
                    DefaultValue = HelperEnum.GetName(ParameterPurpose.Temporary)
                },
                new CodeActionParameterDefinition() {
                    Name = HelperEnum.GetName(ParametersListFilesProvider.WriteFilesContentAs),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName(ParametersListFilesProvider.WriteFilesContentAs)),
                    Type = ParameterType.Dropdown,
                    IsRequired = true,
                    Comment="Format for save content of files in parameter",
                    DropdownValues = HelperEnum.ToDropdownList<WriteFilesContentAs>(true),
                    DefaultValue = WriteFilesContentAs.Dictionary.Name()
                },
                new CodeActionParameterDefinition() {
                    Name = ParametersListFilesProvider.Separator.Name(),
                    Title = HelperParser.CamelCasingToPhrase(ParametersListFilesProvider.Separator.Name()),
                    Comment="Separator for join content of files in string",
                    Type = ParameterType.Text,
                    IsRequired = true,
                    DefaultValue = "|"
                },
                new CodeActionParameterDefinition() {
                    Name = HelperEnum.GetName(ParametersListFilesProvider.IdentifyByFullName),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName(ParametersListFilesProvider.IdentifyByFullName)),
                    Type = ParameterType.Checkbox,
                    Comment="If your files have unique names, off this parameter for get simple names in dictionary. ",
                    IsRequired = true,
                    DefaultValue = true.ToLowerCaseString()
                },
                new CodeActionParameterDefinition() {
                    Name = HelperEnum.GetName(ParametersListFilesProvider.ParameterType),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName(ParametersListFilesProvider.ParameterType)),
                    Type = ParameterType.Dropdown,
                    IsRequired = true,
                    DropdownValues = HelperEnum.ToDropdownList<FilesListTypeForRead>(false),
                    DefaultValue = HelperEnum.GetName(FilesListTypeForRead.String)
                },
                new CodeActionParameterDefinition() {
                    Name = HelperEnum.GetName(ParametersListFilesProvider.ListFilesMode),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName(ParametersListFilesProvider.ListFilesMode)),
                    Type = ParameterType.Dropdown,
                    IsRequired = true,
                    DropdownValues = HelperEnum.ToDropdownList<FileMode>(false),
                    DefaultValue = HelperEnum.GetName(FileMode.Open)
                },
                new CodeActionParameterDefinition() {
                    Name = HelperEnum.GetName(ParametersListFilesProvider.ListFilesAccess),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName(ParametersListFilesProvider.ListFilesAccess)),
                    Type = ParameterType.Dropdown,
                    IsRequired = true,
                    DropdownValues = HelperEnum.ToDropdownList<FileAccess>(false),
                    DefaultValue = HelperEnum.GetName(FileAccess.Read)
                },
                new CodeActionParameterDefinition() {
                    Name = HelperEnum.GetName(ParametersListFilesProvider.ListFilesShare),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName(ParametersListFilesProvider.ListFilesShare)),
                    Type = ParameterType.Dropdown,
                    IsRequired = true,
                    DropdownValues = HelperEnum.ToDropdownList<FileShare>(false),
                    DefaultValue = HelperEnum.GetName(FileShare.None)
                },
                new CodeActionParameterDefinition() {
                    Name = HelperEnum.GetName(ParametersListFilesProvider.BufferSize),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName(ParametersListFilesProvider.BufferSize)),
                    Type = ParameterType.Number,
                    IsRequired = true,
                    DefaultValue = BufferSize.ToString()
                },
            };
        }

        /// <summary>
        /// Form for the existence condition: the comma-separated path list and a dropdown for the
        /// combining operator, defaulting to And.
        /// </summary>
        public virtual List<CodeActionParameterDefinition> FormatFilesListExists()
        {
            return new List<CodeActionParameterDefinition>() {
                new CodeActionParameterDefinition() {
                    Name = HelperEnum.GetName(ConditionsListFilesProvider.FilesListExists),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName(ConditionsListFilesProvider.FilesListExists)),
                    Comment = "Example: file path 1, file path 2",
                    Type = ParameterType.TextArea,
                    IsRequired = true
                },
                new CodeActionParameterDefinition() {
                    Name = HelperEnum.GetName(ParametersListFilesProvider.Concatenation),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName(ParametersListFilesProvider.Concatenation)),
                    Type = ParameterType.Dropdown,
                    IsRequired = true,
                    DropdownValues = HelperEnum.ToDropdownList<ConcatenationType>(false),
                    DefaultValue = HelperEnum.GetName(ConcatenationType.And)
                },
            };
        }
    }
}
