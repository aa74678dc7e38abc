/*
 * Exposes file operations to a workflow runtime as named actions and conditions: delete, move,
 * copy, rename, asynchronous write and read, and an existence check. The constructor fills the
 * base class's lookup tables, pairing each enum key with a handler and a format method that
 * describes the handler's parameters. Every handler reads its inputs from a string dictionary
 * through GetParameter, keyed by ParametersFileProvider members. Enum-valued inputs are converted
 * with HelperEnum.GetValue. The read action stores its result back into the process instance as a
 * parameter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using RenvoVio.Workflow.Core.Helpers;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.Plugins.CustomWorkflowProviders;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;


namespace RenvoVio.Workflow.Plugins.FilesPlugin.FileProvider
{
    /// <summary>
    /// The four type arguments are the enums that key the synchronous actions, asynchronous
    /// actions, synchronous conditions and asynchronous conditions that this provider registers.
    /// </summary>
    public class FileProvider : CustomMixProvider<ActionsFileProvider, ActionsAsyncFileProvider, ConditionsFileProvider, ConditionsAsyncFileProvider>
    {
        /// <summary>
        /// Used only as the default shown for the BufferSize parameter in FormatFileRead.
        /// ActionFileReadAsync declares a local of the same name that hides this constant and takes
        /// its value from the parameters.
        /// </summary>
        private const int bufferSize = 1024;
        public FileProvider() : base()
        {
            // Each Initial method adds entries to a base-class dictionary. Adding the same key
            // twice to a Dictionary throws, so each action or condition key appears once per
            // table.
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
        /// Each key registered here also gets a format entry in InitialFormatsActions, so the
        /// handler and its parameter description share one enum key.
        /// </summary>
        private void InitialActions()
        {
            Actions.Add(ActionsFileProvider.FileDelete, ActionFileDelete);
            Actions.Add(ActionsFileProvider.FileMove, ActionFileMove);
            Actions.Add(ActionsFileProvider.FileCopy, ActionFileCopy);
            Actions.Add(ActionsFileProvider.FileRename, ActionFileRename);
        }

        /// <summary>
        /// These handlers take a CancellationToken and return a Task, so they go into ActionsAsync
        /// rather than Actions.
        /// </summary>
        private void InitialActionsAsync()
        {
            ActionsAsync.Add(ActionsAsyncFileProvider.FileWrite, ActionFileWriteAsync);
            ActionsAsync.Add(ActionsAsyncFileProvider.FileRead, ActionFileReadAsync);
        }
        
        /// <summary>
        /// File.Delete does not throw when the file is already absent, but it does throw if the
        /// directory part of the path does not exist.
        /// </summary>
        public virtual void ActionFileDelete(ProcessInstance processInstance, WorkflowRuntime runtime, Dictionary<string, string> parameters)
        {
            File.Delete(GetParameter(parameters, ParametersFileProvider.Path));
        }

        /// <summary>
        /// The two-argument File.Move throws if the destination already exists.
        /// </summary>
        public virtual void ActionFileMove(ProcessInstance processInstance, WorkflowRuntime runtime, Dictionary<string, string> parameters)
        {
            File.Move(GetParameter(parameters, ParametersFileProvider.Path), GetParameter(parameters, ParametersFileProvider.PathForMove));
        }

        public virtual void ActionFileCopy(ProcessInstance processInstance, WorkflowRuntime runtime, Dictionary<string, string> parameters)
        {
            // Passing true overwrites an existing file at the destination, so a repeated copy does
            // not fail.
            File.Copy(GetParameter(parameters, ParametersFileProvider.Path), GetParameter(parameters, ParametersFileProvider.PathForCopy), true);
        }

        /// <summary>
        /// Rename is carried out as a move to NewPath. It can therefore also change the directory,
        /// and, like ActionFileMove, it fails if NewPath exists.
        /// </summary>
        public virtual void ActionFileRename(ProcessInstance processInstance, WorkflowRuntime runtime, Dictionary<string, string> parameters)
        {
            File.Move(GetParameter(parameters, ParametersFileProvider.Path), GetParameter(parameters, ParametersFileProvider.NewPath));
        }

        /// <summary>
        /// Writes the Text parameter into the file at Path, opened with the mode, access and share
        /// values taken from the parameters. When the stream can seek, the file is then cut to the
        /// end of the written text.
        /// </summary>
        public virtual async Task ActionFileWriteAsync(ProcessInstance processInstance, WorkflowRuntime runtime, Dictionary<string, string> parameters, CancellationToken token)
        {
            string path = GetParameter(parameters, ParametersFileProvider.Path);

            // Encoding.UTF8.GetBytes writes no byte order mark. For example, "héllo" becomes 6
            // bytes, because é takes two.
            byte[] content = Encoding.UTF8.GetBytes(GetParameter(parameters, ParametersFileProvider.Text));

            // Any parameter string that fails to convert to the enum makes the whole action fail
            // before the file is opened.
            FileMode fileMode = HelperEnum.GetValue<FileMode>(GetParameter(parameters, ParametersFileProvider.FileMode), true);
            FileAccess fileAccess = HelperEnum.GetValue<FileAccess>(GetParameter(parameters, ParametersFileProvider.FileAccess), true);
            FileShare shareMode = HelperEnum.GetValue<FileShare>(GetParameter(parameters, ParametersFileProvider.FileShare), true);

            // FileStream rejects a buffer size of zero, so empty text (0 bytes) still gets a
            // buffer of 1. The last argument opens the stream for asynchronous I/O.
            using (var writer = new FileStream(path, fileMode, fileAccess, shareMode, Math.Max(content.Length, 1), true))
            {
               await  writer.WriteAsync(content, 0, content.Length, token).ConfigureAwait(false);
                // With OpenOrCreate, a write starts at offset 0 and leaves any older bytes after
                // it. For example, writing 3 bytes over a 10-byte file leaves Position at 3, and
                // SetLength(3) drops the 7 stale bytes. In Append mode Position is already the
                // file's end, so the length does not change.
                if (writer.CanSeek)
                {
                    writer.SetLength(writer.Position);
                }
            }
            
        }

        /// <summary>
        /// Reads the whole file at Path into memory and stores it on the process instance under
        /// ParameterName, either as a byte array or as UTF-8 text, depending on the ParameterType
        /// parameter.
        /// </summary>
        public virtual async Task ActionFileReadAsync(ProcessInstance processInstance, WorkflowRuntime runtime, Dictionary<string, string> parameters, CancellationToken token)
        {
            string path = GetParameter(parameters, ParametersFileProvider.Path);
            string parameterName = GetParameter(parameters, ParametersFileProvider.ParameterName);
            // ParameterPurpose is passed on to SetParameterAsync along with the value.
            ParameterPurpose parameterPurpose = HelperEnum.GetValue<ParameterPurpose>(GetParameter(parameters, ParametersFileProvider.ParameterPurpose), true);
            FileTypeForRead readFileType = HelperEnum.GetValue<FileTypeForRead>(GetParameter(parameters, ParametersFileProvider.ParameterType), true);

            FileMode fileMode = HelperEnum.GetValue<FileMode>(GetParameter(parameters, ParametersFileProvider.FileMode), true);
            FileAccess fileAccess = HelperEnum.GetValue<FileAccess>(GetParameter(parameters, ParametersFileProvider.FileAccess), true);
            FileShare shareMode = HelperEnum.GetValue<FileShare>(GetParameter(parameters, ParametersFileProvider.FileShare), true);
            // int.Parse throws on a missing or non-numeric value, so the BufferSize parameter must
            // hold digits. FileStream also rejects values that are not positive.
            int bufferSize = int.Parse(GetParameter(parameters, ParametersFileProvider.BufferSize));

            using (var reader = new FileStream(path, fileMode, fileAccess, shareMode, bufferSize, true))
            {
                // The array takes the file's length at the moment it was opened. If the stream
                // ends earlier, the loop below stops and any unread trailing entries stay zero.
                byte[] result = new byte[reader.Length];

                // A single ReadAsync call may return fewer bytes than requested, so it is repeated
                // until the array is full or the stream ends.
                int offset = 0, read;
                while (offset < result.Length && (read = await reader.ReadAsync(result, offset, result.Length - offset, token).ConfigureAwait(false)) > 0)
                    offset += read;

                // Only Byte and String store a value. Any other FileTypeForRead value, such as
                // NotCorrect, leaves the target parameter unchanged.
                switch (readFileType)
                {
                    case FileTypeForRead.Byte:
                     // The raw byte array is stored as the parameter value without conversion.
                     await   processInstance.SetParameterAsync(parameterName, result, parameterPurpose).ConfigureAwait(false);
                        break;
                    case FileTypeForRead.String:
                        // The bytes are decoded as UTF-8, matching how ActionFileWriteAsync
                        // encodes text.
                        await  processInstance.SetParameterAsync(parameterName, Encoding.UTF8.GetString(result), parameterPurpose).ConfigureAwait(false);
                        break;
                }
            }

           
        }
        private void InitialConditions()
        {
            // The only condition this provider registers. Its parameter description comes from
            // FormatFileExists.
            Conditions.Add(ConditionsFileProvider.FileExists, ConditionExists);
        }

        private void InitialConditionsAsync()
        {
          
        }

        public virtual bool ConditionExists(ProcessInstance processInstance, WorkflowRuntime runtime, Dictionary<string, string> parameters)
        {
            // File.Exists returns false instead of throwing for a null, empty or malformed path,
            // and for a path the caller cannot access.
            return File.Exists(GetParameter(parameters, ParametersFileProvider.Path));
        }

        /// <summary>
        /// The format methods return parameter definitions. Each definition's Name is the enum name
        /// of the ParametersFileProvider member that the matching handler reads, and its Title is
        /// that same name turned into a phrase.
        /// </summary>
        private void InitialFormatsActions()
        {
            ActionsFormats.Add(ActionsFileProvider.FileDelete, FormatFileDelete);
            ActionsFormats.Add(ActionsFileProvider.FileMove, FormatFileMove);
            ActionsFormats.Add(ActionsFileProvider.FileCopy, FormatFileCopy);
            ActionsFormats.Add(ActionsFileProvider.FileRename, FormatFileRename);
        }

        /// <summary>
        /// Keys match those in InitialActionsAsync, so each asynchronous action's description is
        /// found under the same enum value as its handler.
        /// </summary>
        private void InitialFormatsActionsAsync()
        {
            ActionsAsyncFormats.Add(ActionsAsyncFileProvider.FileWrite, FormatFileWrite);
            ActionsAsyncFormats.Add(ActionsAsyncFileProvider.FileRead, FormatFileRead);
        }

        private void InitialFormatsConditions()
        {
            // Pairs the FileExists condition with its single Path parameter description.
            ConditionsFormats.Add(ConditionsFileProvider.FileExists, FormatFileExists);
        }

        private void InitialFormatsConditionsAsync()
        {
            
        }



        /// <summary>
        /// One required text field, Path, matching the single value ActionFileDelete reads.
        /// </summary>
        public virtual List<CodeActionParameterDefinition> FormatFileDelete()
        {
            return new List<CodeActionParameterDefinition>()
            {
                new CodeActionParameterDefinition() {Name = HelperEnum.GetName(ParametersFileProvider.Path), Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName(ParametersFileProvider.Path)), Type = ParameterType.Text, IsRequired = true}
            };
        }

        /// <summary>
        /// Describes both paths read by ActionFileMove. Both are required.
        /// </summary>
        public virtual List<CodeActionParameterDefinition> FormatFileMove()
        {
            return new List<CodeActionParameterDefinition>()
            {
                new CodeActionParameterDefinition() {Name = HelperEnum.GetName(ParametersFileProvider.Path), Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName(ParametersFileProvider.Path)), Type = ParameterType.Text, IsRequired = true},
                new CodeActionParameterDefinition() {Name = HelperEnum.GetName(ParametersFileProvider.PathForMove), Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName(ParametersFileProvider.PathForMove)), Type = ParameterType.Text, IsRequired = true}
            };
        }

        /// <summary>
        /// Describes the source path and the PathForCopy destination. The overwrite flag is fixed
        /// in ActionFileCopy, so it is not offered as a parameter.
        /// </summary>
        public virtual List<CodeActionParameterDefinition> FormatFileCopy()
        {
            return new List<CodeActionParameterDefinition>()
            {
                new CodeActionParameterDefinition() {Name = HelperEnum.GetName(ParametersFileProvider.Path), Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName(ParametersFileProvider.Path)), Type = ParameterType.Text, IsRequired = true},
                new CodeActionParameterDefinition() {Name = HelperEnum.GetName(ParametersFileProvider.PathForCopy), Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName(ParametersFileProvider.PathForCopy)), Type = ParameterType.Text, IsRequired = true}
            };
        }

        /// <summary>
        /// Describes the source path and NewPath, the two values ActionFileRename passes to
        /// File.Move.
        /// </summary>
        public virtual List<CodeActionParameterDefinition> FormatFileRename()
        {
            return new List<CodeActionParameterDefinition>()
            {
                new CodeActionParameterDefinition() {Name = HelperEnum.GetName(ParametersFileProvider.Path), Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName(ParametersFileProvider.Path)), Type = ParameterType.Text, IsRequired = true},
                new CodeActionParameterDefinition() {Name = HelperEnum.GetName(ParametersFileProvider.NewPath), Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName(ParametersFileProvider.NewPath)), Type = ParameterType.Text, IsRequired = true}
            };
        }

        /// <summary>
        /// The defaults OpenOrCreate, Write and None let a write create a missing file or overwrite
        /// an existing one while blocking other access. Text uses a TextArea so it can span several
        /// lines.
        /// </summary>
        public virtual List<CodeActionParameterDefinition> FormatFileWrite()
        {
            return new List<CodeActionParameterDefinition>()
            {
                new CodeActionParameterDefinition() {Name = HelperEnum.GetName(ParametersFileProvider.Path), Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName(ParametersFileProvider.Path)), Type = ParameterType.Text, IsRequired = true},
                new CodeActionParameterDefinition() {Name = HelperEnum.GetName(ParametersFileProvider.Text), Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName(ParametersFileProvider.Text)), Type = ParameterType.TextArea, IsRequired = true},
                new CodeActionParameterDefinition() {Name = HelperEnum.GetName(ParametersFileProvider.FileMode), Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName(ParametersFileProvider.FileMode)), Type = ParameterType.Dropdown, IsRequired = true, DropdownValues = HelperEnum.ToDropdownList<FileMode>(false), DefaultValue = HelperEnum.GetName(FileMode.OpenOrCreate)},
                new CodeActionParameterDefinition() {Name = HelperEnum.GetName(ParametersFileProvider.FileAccess), Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName(ParametersFileProvider.FileAccess)), Type = ParameterType.Dropdown, IsRequired = true, DropdownValues = HelperEnum.ToDropdownList<FileAccess>(false), DefaultValue = HelperEnum.GetName(FileAccess.Write)},
                new CodeActionParameterDefinition() {Name = HelperEnum.GetName(ParametersFileProvider.FileShare), Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName(ParametersFileProvider.FileShare)), Type = ParameterType.Dropdown, IsRequired = true, DropdownValues = HelperEnum.ToDropdownList<FileShare>(false, FileShare.None), DefaultValue=HelperEnum.GetName(FileShare.None)}
            };
        }

        /// <summary>
        /// The defaults Open, Read and None require the file to exist already. The BufferSize
        /// default is the class constant, 1024, rendered as a string.
        /// </summary>
        public virtual List<CodeActionParameterDefinition> FormatFileRead()
        {
            return new List<CodeActionParameterDefinition>()
            {
                new CodeActionParameterDefinition() {Name = HelperEnum.GetName(ParametersFileProvider.Path), Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName(ParametersFileProvider.Path)), Type = ParameterType.Text, IsRequired = true},
                new CodeActionParameterDefinition() {Name = HelperEnum.GetName(ParametersFileProvider.ParameterName), Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName(ParametersFileProvider.ParameterName)), Type = ParameterType.Text, IsRequired = true},
                new CodeActionParameterDefinition() {Name = HelperEnum.GetName(ParametersFileProvider.ParameterPurpose), Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName(ParametersFileProvider.ParameterPurpose)), Type = ParameterType.Dropdown, DropdownValues = HelperEnum.ToDropdownList<ParameterPurpose>(false).Where(x => x.Name != HelperEnum.GetName(ParameterPurpose.System)).ToList(), DefaultValue = HelperEnum.GetName(ParameterPurpose.Temporary), IsRequired = true},
                new CodeActionParameterDefinition() {Name = HelperEnum.GetName(ParametersFileProvider.ParameterType), Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName(ParametersFileProvider.ParameterType)), Type = ParameterType.Dropdown, DropdownValues = HelperEnum.ToDropdownList<FileTypeForRead>(true, FileTypeForRead.NotCorrect), DefaultValue = HelperEnum.GetName(FileTypeForRead.String), IsRequired = true},
                new CodeActionParameterDefinition() {Name = HelperEnum.GetName(ParametersFileProvider.FileMode), Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName(ParametersFileProvider.FileMode)), Type = ParameterType.Dropdown, DropdownValues = HelperEnum.ToDropdownList<FileMode>(false), DefaultValue = HelperEnum.GetName(FileMode.Open), IsRequired = true},
                new CodeActionParameterDefinition() {Name = HelperEnum.GetName(ParametersFileProvider.FileAccess), Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName(ParametersFileProvider.FileAccess)), Type = ParameterType.Dropdown, DropdownValues = HelperEnum.ToDropdownList<FileAccess>(false), DefaultValue = HelperEnum.GetName(FileAccess.Read), IsRequired = true},
                new CodeActionParameterDefinition() {Name = HelperEnum.GetName(ParametersFileProvider.FileShare), Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName(ParametersFileProvider.FileShare)), Type = ParameterType.Dropdown, DropdownValues = HelperEnum.ToDropdownList<FileShare>(false, FileShare.None), DefaultValue = HelperEnum.GetName(FileShare.None), IsRequired = true},
                new CodeActionParameterDefinition() {Name = HelperEnum.GetName(ParametersFileProvider.BufferSize), Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName(ParametersFileProvider.BufferSize)), Type = ParameterType.Number, DefaultValue = bufferSize.ToString(), IsRequired = true}
            };
        }

        /// <summary>
        /// Describes the one Path value that ConditionExists checks.
        /// </summary>
        public virtual List<CodeActionParameterDefinition> FormatFileExists()
        {
            return new List<CodeActionParameterDefinition>()
            {
                new CodeActionParameterDefinition() {Name = HelperEnum.GetName(ParametersFileProvider.Path), Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName(ParametersFileProvider.Path)), Type = ParameterType.Text, IsRequired = true}
            };
        }
    }

    
}
