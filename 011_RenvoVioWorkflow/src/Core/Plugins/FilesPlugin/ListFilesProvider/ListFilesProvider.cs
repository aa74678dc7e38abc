/*
 * Provides a workflow plugin that deletes, moves, copies and renames lists of files, reads lists
 * of files into process parameters, and checks whether listed files exist. The constructor fills
 * the base class's action, async action and condition containers with delegates, and fills the
 * matching format containers with methods that describe each operation's designer fields. At run
 * time each delegate pulls its text from the parameters dictionary under the enum value whose name
 * the format method gave the field. It parses that text into paths or path pairs and works through
 * them in list order with System.IO calls. No exception is caught here, so a failing file stops
 * the operation and leaves the earlier files already changed.
 */
using RenvoVio.Workflow.Core.Helpers;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Plugins.Other;
using RenvoVio.Workflow.Core.Runtime;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace RenvoVio.Workflow.Core.Plugins.FilesPlugin.ListFilesProvider
{
    /// <summary>
    /// Represents List files provider - "Provider" instrument.
    /// </summary>
    public class ListFilesProvider : WorkflowActionAndDesignerParameterFormatProvider<ActionsForListFiles, ActionsAsyncForListFiles, ConditionsForListFiles, ConditionsAsyncForListFiles>
    {
        /// <summary>
        /// Represents buffer size. This is default value. You can change this value on runtime from designer form.
        /// </summary>
        public const int bufferSize = 1024;

        /// <summary>
        /// Initializes a new instance of the <see cref="ListFilesProvider"/> class.
        /// </summary>
        public ListFilesProvider()
        {
            // Each step fills a different container, so their order does not matter. Every key
            // registered here as an action or condition also gets a format method below, so the
            // designer has fields for it.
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
        /// Initializes first symplicity code actions and add "method implementations" to code actions container.
        /// </summary>
        private void InitialActions()
        {
            // Maps each enum key to its implementation. Because these methods are virtual, a
            // subclass that overrides one changes what runs under that key without registering it
            // again.
            Actions.Add(ActionsForListFiles.FilesListDelete, ActionListFilesDelete);
            Actions.Add(ActionsForListFiles.FilesListMove, ActionListFilesMove);
            Actions.Add(ActionsForListFiles.FilesListCopy, ActionListFilesCopy);
            Actions.Add(ActionsForListFiles.FilesListRename, ActionListFilesRename);
        }

        /// <summary>
        /// Initializes first asyncronization code actions and add "method implementations" to code actions container.
        /// </summary>
        private void InitialActionsAsync()
        {
            // Reading is the only async action. It goes in the async container because its
            // delegate also takes a CancellationToken and returns a Task.
            ActionsAsync.Add(ActionsAsyncForListFiles.FilesListRead, ListFilesReadAsync);
        }

        /// <summary>
        /// Method implementation that delete file. This method is "default delegate implementation".
        /// </summary>
        /// <param name="processInstance">Current process instance.</param>
        /// <param name="runtime">Current runtime.</param>
        /// <param name="parameters">Dictionary definitions text code for Dynamic Assembly.</param>
        protected virtual void ActionListFilesDelete(ProcessInstance processInstance, WorkflowRuntime runtime, Dictionary<string, string> parameters)
        {
            // The text under the FilesListDelete key is split by SplitWithTrim with a comma
            // separator, so the designer example "file path 1, file path 2" gives two entries.
            List<string> filePaths = GetParameter<ActionsForListFiles>(parameters, ActionsForListFiles.FilesListDelete).SplitWithTrim(",");

            foreach (string path in filePaths)
            {
                // File.Delete does not throw when the file itself is absent. It does throw for a
                // missing directory or a locked file, which leaves the paths before it already
                // deleted.
                File.Delete(path);
            }
        }

        /// <summary>
        /// Method implementation that moved file. This method is "default delegate implementation".
        /// </summary>
        /// <param name="processInstance">Current process instance.</param>
        /// <param name="runtime">Current runtime.</param>
        /// <param name="parameters">Dictionary definitions text code for Dynamic Assembly.</param>
        protected virtual void ActionListFilesMove(ProcessInstance processInstance, WorkflowRuntime runtime, Dictionary<string, string> parameters)
        {
            // Parse2xNList is called with "," and "=>", matching the designer example "file path 1
            // => path for move 1, file path 2 => path for move 2". It yields one source and
            // destination pair per entry.
            List<(string firstPath, string secondPath)> newListPaths = GetParameter<ActionsForListFiles>(parameters, ActionsForListFiles.FilesListMove).Parse2xNList(",", "=>");

            foreach ((string firstPath, string secondPath) items in newListPaths)
            {
                // File.Move without an overwrite flag throws if the destination exists. Moves run
                // in list order, so for "a => b, b => c" the content of a ends up at c, provided b
                // was free before the first move.
                File.Move(items.firstPath, items.secondPath);
            }
        }

        /// <summary>
        /// Method implementation that copyd file. This method is "default delegate implementation".
        /// </summary>
        /// <param name="processInstance">Current process instance.</param>
        /// <param name="runtime">Current runtime.</param>
        /// <param name="parameters">Dictionary definitions text code for Dynamic Assembly.</param>
        protected virtual void ActionListFilesCopy(ProcessInstance processInstance, WorkflowRuntime runtime, Dictionary<string, string> parameters)
        {
            List<(string firstPath, string secondPath)> newCopyPaths = GetParameter<ActionsForListFiles>(parameters, ActionsForListFiles.FilesListCopy).Parse2xNList(",", "=>");

            foreach ((string firstPath, string secondPath) items in newCopyPaths)
            {
                // The third argument true overwrites an existing destination, unlike the move and
                // rename actions, so copying onto an existing file replaces it without error.
                File.Copy(items.firstPath, items.secondPath, true);
            }
        }

        /// <summary>
        /// Method implementation that rename file. This method is "default delegate implementation".
        /// </summary>
        /// <param name="processInstance">Current process instance.</param>
        /// <param name="runtime">Current runtime.</param>
        /// <param name="parameters">Dictionary definitions text code for Dynamic Assembly.</param>
        protected virtual void ActionListFilesRename(ProcessInstance processInstance, WorkflowRuntime runtime, Dictionary<string, string> parameters)
        {
            // Parsed the same way as the move action, with each pair read as an old path and a new
            // path.
            List<(string oldPath, string newPath)> rename = GetParameter<ActionsForListFiles>(parameters, ActionsForListFiles.FilesListRename).Parse2xNList(",", "=>");

            foreach ((string oldPath, string newPath) path in rename)
            {
                // Renaming is a plain File.Move, so a new path in another directory also relocates
                // the file, and an existing target makes the call throw.
                File.Move(path.oldPath, path.newPath);
            }
        }

        /// <summary>
        /// Method implementation that reads files into process parameters. This method is "default delegate implementation".
        /// </summary>
        /// <param name="processInstance">Current process instance.</param>
        /// <param name="runtime">Current runtime.</param>
        /// <param name="parameters">Dictionary definitions text code for Dynamic Assembly.</param>
        /// <param name="token">System cancellation token.</param>
        /// <returns>This method does not return any value.</returns>
        protected virtual async Task ListFilesReadAsync(ProcessInstance processInstance, WorkflowRuntime runtime, Dictionary<string, string> parameters, CancellationToken token)
        {
            // Splits the read specification into groups, each holding a list of paths and a list
            // of parameter names. By the designer example "file path 1 => parameter name 1; file
            // path 2, file path 3, file path 4 => parameter name 2", groups are separated by ";",
            // paths and names by "=>", and items within a side by ",".
            List<(List<string> filesPath, List<string> parameterNames)> filesPathAndParameter = GetParameter<ActionsAsyncForListFiles>(parameters, ActionsAsyncForListFiles.FilesListRead).Parse2xNxNList(";", "=>", ",", "_");

            // bool.Parse accepts only "true" or "false" in any letter case and throws on anything
            // else. The checkbox default for this field is the lowercase "true".
            bool IdentifyByFullName = bool.Parse(GetParameter<ParametersForListFiles>(parameters, ParametersForListFiles.IdentifyByFullName));
            // The purpose is passed to every SetParameter call below. The designer dropdown leaves
            // out System.
            ParameterPurpose parameterPurpose = GetParameter<ParametersForListFiles>(parameters, ParametersForListFiles.ParameterPurpose).GetValue<ParameterPurpose>(true, true);
            FilesListTypeForRead readFileType = GetParameter<ParametersForListFiles>(parameters, ParametersForListFiles.ParameterType).GetValue<FilesListTypeForRead>(true, true);

            // Mode, access and share come straight from designer dropdowns that default to Open,
            // Read and None. By default each file must therefore already exist and is locked
            // against other openers while it is read.
            FileMode fileMode = GetParameter<ParametersForListFiles>(parameters, ParametersForListFiles.ListFilesMode).GetValue<FileMode>(true, true);
            FileAccess fileAccess = GetParameter<ParametersForListFiles>(parameters, ParametersForListFiles.ListFilesAccess).GetValue<FileAccess>(true, true);
            FileShare fileShare = GetParameter<ParametersForListFiles>(parameters, ParametersForListFiles.ListFilesShare).GetValue<FileShare>(true, true);
            // int.Parse throws on non-numeric text. The value, which defaults to the bufferSize
            // constant of 1024, sizes only the FileStream's internal buffer and not the array that
            // receives the data.
            int buffeSize = int.Parse(GetParameter<ParametersForListFiles>(parameters, ParametersForListFiles.BufferSize));

            // Each group gets fresh dictionaries, so files read for one group never appear in
            // another group's parameters.
            foreach ((List<string> filesPath, List<string> parameterNames) element in filesPathAndParameter)
            {
                Dictionary<string, string> filesString = new Dictionary<string, string>();
                Dictionary<string, byte[]> filesByte = new Dictionary<string, byte[]>();
                foreach (string path in element.filesPath)
                {
                    // The final true opens the stream for asynchronous I/O, so ReadAsync does not
                    // need to block a thread.
                    using (FileStream stream = new FileStream(path, fileMode, fileAccess, fileShare, buffeSize, true))
                    {
                        // The receiving array is sized to the whole file, so a 5000-byte file gets
                        // a 5000-byte array whatever the buffer size. An empty file yields an
                        // empty array, or an empty string after decoding.
                        byte[] buffer = new byte[stream.Length];
                        // ConfigureAwait(false) lets the rest of the loop continue on any thread
                        // instead of returning to the caller's context.
                        await stream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(continueOnCapturedContext: false);

                        // With IdentifyByFullName off, C:\a\report.txt is keyed as report. Two
                        // files in one group with the same name in different folders, or with
                        // different extensions, then share a key, and Dictionary.Add throws
                        // ArgumentException on the second. Listing the same path twice in a group
                        // throws either way.
                        string name = IdentifyByFullName ? path : Path.GetFileNameWithoutExtension(path);

                        // Byte keeps the raw array. Any other type decodes the bytes as UTF-8 into
                        // the string dictionary.
                        if (readFileType == FilesListTypeForRead.Byte)
                        {
                            filesByte.Add(name, buffer);
                        }
                        else
                        {
                            filesString.Add(name, System.Text.Encoding.UTF8.GetString(buffer));
                        }
                    }

                    // This loop sits inside the per-file loop, so every parameter name of the
                    // group is set after each file with its dictionary as filled so far. For
                    // example, with two paths and one name, the name is set twice, first with one
                    // entry and then with two, so after the last file it holds all of the group's
                    // files.
                    foreach (string param in element.parameterNames)
                    {
                        // Only Byte and String set a parameter, each with the dictionary filled
                        // for that type above.
                        if (readFileType == FilesListTypeForRead.Byte)
                            processInstance.SetParameter(param, filesByte, parameterPurpose);
                        else if (readFileType == FilesListTypeForRead.String)
                            processInstance.SetParameter(param, filesString, parameterPurpose);
                    }
                }
            }
        }

        /// <summary>
        /// Initializes first condition actions and add "method implementations" to code actions container.
        /// </summary>
        private void InitialConditions()
        {
            // This is the only synchronous condition. InitialConditionsAsync below registers
            // nothing.
            Conditions.Add(ConditionsForListFiles.FilesListExists, ConditionListFilesExists);
        }

        /// <summary>
        /// Initializes first condition asyncronization actions and add "method implementations" to code actions container.
        /// </summary>
        private void InitialConditionsAsync()
        {
        }

        /// <summary>
        /// Method implementation that check file exists. This method is "default delegate implementation".
        /// </summary>
        /// <param name="processInstance">Current process instance.</param>
        /// <param name="runtime">Current runtime.</param>
        /// <param name="parameters">Dictionary definitions text code for Dynamic Assembly.</param>
        /// <returns>Return check file exist.</returns>
        protected virtual bool ConditionListFilesExists(ProcessInstance processInstance, WorkflowRuntime runtime, Dictionary<string, string> parameters)
        {
            // Paths are split on commas as in the delete action, matching the designer example
            // "file path 1, file path 2".
            List<string> checkFilesPaths = GetParameter<ConditionsForListFiles>(parameters, ConditionsForListFiles.FilesListExists).SplitWithTrim(",");
            ConcatenationType concatenation = GetParameter<ParametersForListFiles>(parameters, ParametersForListFiles.Concatenation).GetValue<ConcatenationType>(true, true);

            // Seeds the result with the identity value of the chosen operator: true for And, false
            // for Or. An empty path list therefore returns true for And and false for Or. Any
            // other enum value leaves the result false, because the switch has no case for it.
            bool conditionResult = concatenation == ConcatenationType.And;

            foreach (string items in checkFilesPaths)
            {
                switch (concatenation)
                {
                    case ConcatenationType.And:
                        // && short-circuits, so once a path is missing, File.Exists is not called
                        // for the rest. With a.txt present and b.txt missing, true && true gives
                        // true, then true && false gives false.
                        conditionResult = conditionResult && File.Exists(items);
                        break;
                    case ConcatenationType.Or:
                        // || short-circuits the other way: once any path exists, later paths are
                        // not checked and the result stays true.
                        conditionResult = conditionResult || File.Exists(items);
                        break;
                }
            }

            return conditionResult;
        }

        /// <summary>
        /// Registers designer field builders for the four synchronous actions under the same keys
        /// used in InitialActions, so each action's form is found by its key.
        /// </summary>
        private void InitialFormatsActions()
        {
            ActionsFormats.Add(ActionsForListFiles.FilesListDelete, FormatFilesListDelete);
            ActionsFormats.Add(ActionsForListFiles.FilesListMove, FormatFilesListMove);
            ActionsFormats.Add(ActionsForListFiles.FilesListCopy, FormatFilesListCopy);
            ActionsFormats.Add(ActionsForListFiles.FilesListRename, FormatFilesListRename);
        }

        /// <summary>
        /// Gives the read action its form, which carries the path mapping plus every option that
        /// ListFilesReadAsync parses.
        /// </summary>
        private void InitialFormatsActionsAsync()
        {
            ActionsAsyncFormats.Add(ActionsAsyncForListFiles.FilesListRead, FormatFilesListRead);
        }

        /// <summary>
        /// Gives the exists condition its form, with the path list and the concatenation dropdown.
        /// </summary>
        private void InitialFormatsConditions()
        {
            ConditionsFormats.Add(ConditionsForListFiles.FilesListExists, FormatFilesListExists);
        }

        /// <summary>
        /// Left empty like InitialConditionsAsync, because there are no async conditions to
        /// describe.
        /// </summary>
        private void InitialFormatsConditionsAsync()
        {
        }

        /// <summary>
        /// Builds one required text area. Its Name is the enum name of FilesListDelete, the value
        /// ActionListFilesDelete passes to GetParameter, and its Title is that name turned into a
        /// phrase by CamelCasingToPhrase.
        /// </summary>
        protected virtual List<CodeActionParameterDefinition> FormatFilesListDelete()
        {
            return new List<CodeActionParameterDefinition>()
            {
                new CodeActionParameterDefinition() { Name = HelperEnum.GetName<ActionsForListFiles>(ActionsForListFiles.FilesListDelete), Comment="Example: file path 1, file path 2", Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ActionsForListFiles>(ActionsForListFiles.FilesListDelete)), Type = ParameterType.TextArea, IsRequired = true }
            };
        }

        /// <summary>
        /// The Comment shows the comma-separated "source =&gt; destination" pairs that
        /// ActionListFilesMove parses with Parse2xNList.
        /// </summary>
        protected virtual List<CodeActionParameterDefinition> FormatFilesListMove()
        {
            return new List<CodeActionParameterDefinition>()
            {
                new CodeActionParameterDefinition() { Name = HelperEnum.GetName<ActionsForListFiles>(ActionsForListFiles.FilesListMove), Comment="Example: file path 1 => path for move 1, file path 2 => path for move 2", Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ActionsForListFiles>(ActionsForListFiles.FilesListMove)), Type = ParameterType.TextArea, IsRequired = true }
            };
        }

        /// <summary>
        /// Same pair format as the move field. Here existing destinations are overwritten when the
        /// action runs.
        /// </summary>
        protected virtual List<CodeActionParameterDefinition> FormatFilesListCopy()
        {
            return new List<CodeActionParameterDefinition>()
            {
                new CodeActionParameterDefinition() { Name = HelperEnum.GetName<ActionsForListFiles>(ActionsForListFiles.FilesListCopy), Comment="Example: file path 1 => path for copy 1, filePath2 => path for copy 2", Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ActionsForListFiles>(ActionsForListFiles.FilesListCopy)), Type = ParameterType.TextArea, IsRequired = true }
            };
        }

        /// <summary>
        /// Same pair format, read by ActionListFilesRename as old path and new path.
        /// </summary>
        protected virtual List<CodeActionParameterDefinition> FormatFilesListRename()
        {
            return new List<CodeActionParameterDefinition>()
            {
                new CodeActionParameterDefinition() { Name = HelperEnum.GetName<ActionsForListFiles>(ActionsForListFiles.FilesListRename), Comment="Example: file path 1 => file new path 1, file path 2 => file new path 2", Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ActionsForListFiles>(ActionsForListFiles.FilesListRename)), Type = ParameterType.TextArea, IsRequired = true }
            };
        }

        /// <summary>
        /// Returns the path mapping field first, then one field for each option that
        /// ListFilesReadAsync reads, each named after its ParametersForListFiles value.
        /// </summary>
        protected virtual List<CodeActionParameterDefinition> FormatFilesListRead()
        {
            List<CodeActionParameterDefinition> parameterDefinitions = new List<CodeActionParameterDefinition>
            {
                new CodeActionParameterDefinition() { Name = HelperEnum.GetName<ActionsAsyncForListFiles>(ActionsAsyncForListFiles.FilesListRead), Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ActionsAsyncForListFiles>(ActionsAsyncForListFiles.FilesListRead)), Comment="Example: file path 1 => parameter name 1; file path 2, file path 3, file path 4 => parameter name 2", Type = ParameterType.TextArea, IsRequired = true }
            };

            // The purpose dropdown lists every ParameterPurpose name except System and defaults to
            // Temporary.
            parameterDefinitions.Add(new CodeActionParameterDefinition()
            {
                Name = HelperEnum.GetName<ParametersForListFiles>(ParametersForListFiles.ParameterPurpose),
                Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersForListFiles>(ParametersForListFiles.ParameterPurpose)),
                Type = ParameterType.Dropdown,
                IsRequired = true,
                DropdownValues = HelperEnum.ToDropdownList(typeof(ParameterPurpose), false).Where(x => x.Name != HelperEnum.GetName(ParameterPurpose.System)).ToList(),
                DefaultValue = ParameterPurpose.Temporary.GetName()
            });

            // The checkbox default is the lowercase string "true", which bool.Parse in
            // ListFilesReadAsync accepts.
            parameterDefinitions.Add(new CodeActionParameterDefinition() { Name = HelperEnum.GetName<ParametersForListFiles>(ParametersForListFiles.IdentifyByFullName), Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersForListFiles>(ParametersForListFiles.IdentifyByFullName)), Type = ParameterType.Checkbox, Comment = "If your files have unique names, off this parameter for get simple names in dictionary", IsRequired = true, DefaultValue = true.ToLowerCaseString() });

            // Defaults to String, so files are decoded as UTF-8 unless Byte is chosen.
            parameterDefinitions.Add(new CodeActionParameterDefinition()
            {
                Name = HelperEnum.GetName<ParametersForListFiles>(ParametersForListFiles.ParameterType),
                Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersForListFiles>(ParametersForListFiles.ParameterType)),
                Type = ParameterType.Dropdown,
                IsRequired = true,
                DropdownValues = HelperEnum.ToDropdownList(typeof(FilesListTypeForRead), false),
                DefaultValue = HelperEnum.GetName<FilesListTypeForRead>(FilesListTypeForRead.String)
            });

            // The Open default requires each listed file to exist. The other FileMode names are
            // offered as choices too.
            parameterDefinitions.Add(new CodeActionParameterDefinition()
            {
                Name = HelperEnum.GetName<ParametersForListFiles>(ParametersForListFiles.ListFilesMode),
                Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersForListFiles>(ParametersForListFiles.ListFilesMode)),
                Type = ParameterType.Dropdown,
                IsRequired = true,
                DropdownValues = HelperEnum.ToDropdownList(typeof(FileMode), false),
                DefaultValue = FileMode.Open.GetName()
            });

            // Defaults to Read, which is enough for the read-only use made of the stream.
            parameterDefinitions.Add(new CodeActionParameterDefinition()
            {
                Name = HelperEnum.GetName<ParametersForListFiles>(ParametersForListFiles.ListFilesAccess),
                Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersForListFiles>(ParametersForListFiles.ListFilesAccess)),
                Type = ParameterType.Dropdown,
                IsRequired = true,
                DropdownValues = HelperEnum.ToDropdownList(typeof(FileAccess), false),
                DefaultValue = FileAccess.Read.GetName()
            });

            // The None default locks each file against other openers while it is being read.
            parameterDefinitions.Add(new CodeActionParameterDefinition()
            {
                Name = HelperEnum.GetName<ParametersForListFiles>(ParametersForListFiles.ListFilesShare),
                Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersForListFiles>(ParametersForListFiles.ListFilesShare)),
                Type = ParameterType.Dropdown,
                IsRequired = true,
                DropdownValues = HelperEnum.ToDropdownList(typeof(FileShare), false),
                DefaultValue = FileShare.None.GetName()
            });

            // A number field whose default is the bufferSize constant as text. ListFilesReadAsync
            // converts it back with int.Parse.
            parameterDefinitions.Add(new CodeActionParameterDefinition() { Name = HelperEnum.GetName<ParametersForListFiles>(ParametersForListFiles.BufferSize), Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersForListFiles>(ParametersForListFiles.BufferSize)), Type = ParameterType.Number, IsRequired = true, DefaultValue = bufferSize.ToString() });
            return parameterDefinitions;
        }

        /// <summary>
        /// Builds the exists condition's form: the comma-separated path list, plus a dropdown of
        /// every ConcatenationType name that defaults to And, so by default all paths must exist.
        /// </summary>
        protected virtual List<CodeActionParameterDefinition> FormatFilesListExists()
        {
            List<CodeActionParameterDefinition> parameterDefinitions = new List<CodeActionParameterDefinition>
            {
                new CodeActionParameterDefinition() { Name = HelperEnum.GetName<ConditionsForListFiles>(ConditionsForListFiles.FilesListExists), Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ConditionsForListFiles>(ConditionsForListFiles.FilesListExists)), Comment="Example: file path 1, file path 2", Type = ParameterType.TextArea, IsRequired = true }
            };

            parameterDefinitions.Add(new CodeActionParameterDefinition()
            {
                Name = HelperEnum.GetName<ParametersForListFiles>(ParametersForListFiles.Concatenation),
                Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersForListFiles>(ParametersForListFiles.Concatenation)),
                Type = ParameterType.Dropdown,
                IsRequired = true,
                DropdownValues = HelperEnum.ToDropdownList(typeof(ConcatenationType), false),
                DefaultValue = ConcatenationType.And.GetName()
            });

            return parameterDefinitions;
        }
    }
}
