/*
 * Exposes file operations as workflow steps: deleting, moving, copying and renaming a file,
 * writing text to a file, reading a file into a process parameter, and checking whether a file
 * exists. The constructor fills the base class's handler tables, keyed by the ActionsForFile,
 * ActionsAsyncForFile and ConditionsForFile enums. It then fills the matching format tables, which
 * describe each step's parameters to the designer. At run time each handler gets the step's
 * parameters as a string dictionary, reads them through GetParameter and parses enum choices with
 * HelperEnum. Only the read action changes process state, by storing the file content on the
 * ProcessInstance.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Helpers;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Plugins.Other;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.Core.Plugins.FilesPlugin.FileProvider
{
    /// <summary>
    /// Each step is registered twice under the same enum key, once as a handler and once as a
    /// parameter format. Adding a step therefore needs an entry in an Initial method for handlers
    /// and another in the matching InitialFormats method.
    /// </summary>
    public class FileProvider : WorkflowActionAndDesignerParameterFormatProvider<ActionsForFile, ActionsAsyncForFile, ConditionsForFile, ConditionsAsyncForFile>
    {
        /// <summary>
        /// Used only as the default BufferSize shown for the read action; the read handler uses the
        /// parsed parameter instead, held in a local of the same name that hides this constant.
        /// </summary>
        private const int bufferSize = 1024;
        
        /// <summary>
        /// Runs the eight Initial methods in turn. The two for asynchronous conditions add nothing,
        /// so this provider offers no asynchronous conditions.
        /// </summary>
        public FileProvider()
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
        /// Binds the four synchronous actions. Move and rename both call File.Move and differ only
        /// in which parameter holds the target path.
        /// </summary>
        private void InitialActions()
        {            
            Actions.Add(ActionsForFile.FileDelete, new Action(ActionFileDelete));
            Actions.Add(ActionsForFile.FileMove, new Action(ActionFileMove));
            Actions.Add(ActionsForFile.FileCopy, new Action(ActionFileCopy));
            Actions.Add(ActionsForFile.FileRename, new Action(ActionFileRename));
        }
        
        /// <summary>
        /// Write and read are the only asynchronous actions; both open a FileStream with useAsync
        /// set.
        /// </summary>
        private void InitialActionsAsync()
        {
            ActionsAsync.Add(ActionsAsyncForFile.FileWrite, new ActionAsync(ActionFileWriteAsync));
            ActionsAsync.Add(ActionsAsyncForFile.FileRead, new ActionAsync(ActionFileReadAsync));
        }
        
        /// <summary>
        /// File.Delete does not throw when the file itself is absent, so deleting a file that is
        /// already gone completes without error.
        /// </summary>
        protected virtual void ActionFileDelete(ProcessInstance processInstance, WorkflowRuntime runtime, Dictionary<string, string> parameters)
        {
            System.IO.File.Delete(GetParameter<ParametersForFile>(parameters, ParametersForFile.Path));
        }
        
        /// <summary>
        /// File.Move with two arguments throws an IOException if a file already exists at
        /// PathForMove, unlike the copy action, which overwrites.
        /// </summary>
        protected virtual void ActionFileMove(ProcessInstance processInstance, WorkflowRuntime runtime, Dictionary<string, string> parameters)
        {
            System.IO.File.Move(GetParameter<ParametersForFile>(parameters, ParametersForFile.Path), GetParameter<ParametersForFile>(parameters, ParametersForFile.PathForMove));
        }
        
        protected virtual void ActionFileCopy(ProcessInstance processInstance, WorkflowRuntime runtime, Dictionary<string, string> parameters)
        {           
            // The true argument lets the copy replace an existing file at PathForCopy instead of
            // failing.
            System.IO.File.Copy(GetParameter<ParametersForFile>(parameters, ParametersForFile.Path), GetParameter<ParametersForFile>(parameters, ParametersForFile.PathForCopy), true);
        }
        
        /// <summary>
        /// Rename is a plain move to NewPath, so NewPath may also point into another directory, and
        /// an existing file at NewPath makes File.Move throw.
        /// </summary>
        protected virtual void ActionFileRename(ProcessInstance processInstance, WorkflowRuntime runtime, Dictionary<string, string> parameters)
        {
            System.IO.File.Move(GetParameter<ParametersForFile>(parameters, ParametersForFile.Path), GetParameter<ParametersForFile>(parameters, ParametersForFile.NewPath));
        }
        
        /// <summary>
        /// Encodes Text as UTF-8 (GetBytes adds no byte order mark) and writes it with the
        /// FileMode, FileAccess and FileShare chosen in the designer, each parsed from its dropdown
        /// string.
        /// </summary>
        protected virtual async Task ActionFileWriteAsync(ProcessInstance processInstance, WorkflowRuntime runtime, Dictionary<string, string> parameters, CancellationToken token)
        {
            string filePath = GetParameter<ParametersForFile>(parameters, ParametersForFile.Path);
            byte[] encodedText = System.Text.Encoding.UTF8.GetBytes(GetParameter<ParametersForFile>(parameters, ParametersForFile.Text));

            // The designer defaults are OpenOrCreate, Write and None. OpenOrCreate does not
            // truncate, so the file is cut to the written length after the write.
            System.IO.FileMode fm = HelperEnum.GetValue<System.IO.FileMode>(GetParameter<ParametersForFile>(parameters, ParametersForFile.FileMode), true, true);
            System.IO.FileAccess fa = HelperEnum.GetValue<System.IO.FileAccess>(GetParameter<ParametersForFile>(parameters, ParametersForFile.FileAccess), true, true);
            System.IO.FileShare fs = HelperEnum.GetValue<System.IO.FileShare>(GetParameter<ParametersForFile>(parameters, ParametersForFile.FileShare), true, true);

            // The buffer is sized to the whole payload so the text goes out in a single write;
            // empty Text gives 0 bytes, and the expression then passes 1 so the buffer size stays
            // above zero.
            using (System.IO.FileStream sourceStream = new System.IO.FileStream(filePath, fm, fa, fs, encodedText.Length > 0 ? encodedText.Length : 1, useAsync: true))
            {
                await sourceStream.WriteAsync(encodedText, 0, encodedText.Length).ConfigureAwait(false);
                // Truncation is skipped on a stream that cannot seek. For example, a 10-byte file
                // overwritten with "hi" leaves Position at 2, and SetLength cuts the file to 2
                // bytes; with modes such as Create the file is already empty, and the call changes
                // nothing.
                if (sourceStream.CanSeek)
                    sourceStream.SetLength(sourceStream.Position);
            }            
        }
        
        /// <summary>
        /// Reads a whole file and stores it on the process instance under ParameterName, either as
        /// raw bytes or as UTF-8 text, with the purpose chosen in the designer.
        /// </summary>
        protected virtual async Task ActionFileReadAsync(ProcessInstance processInstance, WorkflowRuntime runtime, Dictionary<string, string> parameters, CancellationToken token)
        {
            string filePath = GetParameter<ParametersForFile>(parameters, ParametersForFile.Path);
            string parameterName = GetParameter<ParametersForFile>(parameters, ParametersForFile.ParameterName);
            // The designer leaves System out of this dropdown, so a value stored here normally has
            // a non-system purpose.
            ParameterPurpose parameterPurpose = HelperEnum.GetValue<ParameterPurpose>(GetParameter<ParametersForFile>(parameters, ParametersForFile.ParameterPurpose), true, true);
            // Chooses whether the content is stored as a byte array or as a decoded string.
            FileTypeForRead readFileType = HelperEnum.GetValue<FileTypeForRead>(GetParameter<ParametersForFile>(parameters, ParametersForFile.ParameterType), true, true);

            // The designer defaults here are Open, Read and None, so a missing file makes the
            // FileStream constructor throw rather than creating an empty file.
            System.IO.FileMode fm = HelperEnum.GetValue<System.IO.FileMode>(GetParameter<ParametersForFile>(parameters, ParametersForFile.FileMode), true, true);
            System.IO.FileAccess fa = HelperEnum.GetValue<System.IO.FileAccess>(GetParameter<ParametersForFile>(parameters, ParametersForFile.FileAccess), true, true);
            System.IO.FileShare fs = HelperEnum.GetValue<System.IO.FileShare>(GetParameter<ParametersForFile>(parameters, ParametersForFile.FileShare), true, true);

            // int.Parse throws on an empty or non-numeric BufferSize, before the file is ever
            // opened.
            int bufferSize = int.Parse(GetParameter<ParametersForFile>(parameters, ParametersForFile.BufferSize));

            using (System.IO.FileStream sourceStream = new System.IO.FileStream(filePath, fm, fa, fs, bufferSize, useAsync: true))
            {
                // The array is sized from the file length at open time. ReadAsync may return fewer
                // bytes than asked, so the loop keeps reading at the advanced offset until the
                // array is full or a read returns 0. For example, a 3000-byte file read in chunks
                // of 1024, 1024 and 952 moves offset to 1024, 2048 and 3000, then stops. An empty
                // file skips the loop and yields an empty array.
                byte[] bytes = new byte[sourceStream.Length];
                int offset = 0, read;
                while (offset < bytes.Length && (read = await sourceStream.ReadAsync(bytes, offset, bytes.Length - offset).ConfigureAwait(false)) > 0)
                    offset += read;

                // Byte stores the array as is, and String stores its UTF-8 decoding. Any other
                // FileTypeForRead value leaves the parameter unset. Both calls run inside the
                // using block, while the stream is still open.
                if (readFileType == FileTypeForRead.Byte)
                    processInstance.SetParameter(parameterName, bytes, parameterPurpose);
                else if (readFileType == FileTypeForRead.String)
                    processInstance.SetParameter(parameterName, System.Text.Encoding.UTF8.GetString(bytes), parameterPurpose);
            }
        }
        
        /// <summary>
        /// Registers the only condition, the file existence check.
        /// </summary>
        private void InitialConditions()
        {            
            Conditions.Add(ConditionsForFile.FileExists, new Condition(ConditionExists));
        }
        
        /// <summary>
        /// Registers nothing, so no asynchronous condition can be looked up on this provider.
        /// </summary>
        private void InitialConditionsAsync()
        {
        }

        /// <summary>
        /// File.Exists returns false instead of throwing for an empty or invalid path, or for one
        /// the caller cannot access, so such cases take the condition's false branch.
        /// </summary>
        protected virtual bool ConditionExists(ProcessInstance processInstance, WorkflowRuntime runtime, Dictionary<string, string> parameters)
        {
            return System.IO.File.Exists(GetParameter<ParametersForFile>(parameters, ParametersForFile.Path));
        }
  
        /// <summary>
        /// Keys mirror InitialActions, so each designer format sits under the same enum value as
        /// its handler.
        /// </summary>
        private void InitialFormatsActions()
        {            
            ActionsFormats.Add(ActionsForFile.FileDelete, FormatFileDelete);
            ActionsFormats.Add(ActionsForFile.FileMove, FormatFileMove);
            ActionsFormats.Add(ActionsForFile.FileCopy, FormatFileCopy);
            ActionsFormats.Add(ActionsForFile.FileRename, FormatFileRename);
        }
        
        /// <summary>
        /// Name and Title both come from the ParametersForFile member name; HelperParser turns the
        /// camel-case name into a readable phrase for Title.
        /// </summary>
        protected virtual List<CodeActionParameterDefinition> FormatFileDelete()
        {
            return new List<CodeActionParameterDefinition>()
            {
                new CodeActionParameterDefinition()
                {
                    Name = HelperEnum.GetName<ParametersForFile>(ParametersForFile.Path),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersForFile>(ParametersForFile.Path)),
                    Type = ParameterType.Text,
                    IsRequired = true
                }
            };
        }
        
        /// <summary>
        /// Move needs the source Path and the PathForMove target, both required text fields.
        /// </summary>
        protected virtual List<CodeActionParameterDefinition> FormatFileMove()
        {
            return new List<CodeActionParameterDefinition>()
            {
                new CodeActionParameterDefinition()
                {
                    Name = HelperEnum.GetName<ParametersForFile>(ParametersForFile.Path),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersForFile>(ParametersForFile.Path)),
                    Type = ParameterType.Text,
                    IsRequired = true
                },
                new CodeActionParameterDefinition()
                {
                    Name = HelperEnum.GetName<ParametersForFile>(ParametersForFile.PathForMove),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersForFile>(ParametersForFile.PathForMove)),
                    Type = ParameterType.Text,
                    IsRequired = true
                }
            };
        }
        
        /// <summary>
        /// Copy needs the source Path and the PathForCopy target; the handler overwrites an
        /// existing target without asking.
        /// </summary>
        protected virtual List<CodeActionParameterDefinition> FormatFileCopy()
        {
            return new List<CodeActionParameterDefinition>()
            {
                new CodeActionParameterDefinition()
                {
                    Name = HelperEnum.GetName<ParametersForFile>(ParametersForFile.Path),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersForFile>(ParametersForFile.Path)),
                    Type = ParameterType.Text,
                    IsRequired = true
                },
                new CodeActionParameterDefinition()
                {
                    Name = HelperEnum.GetName<ParametersForFile>(ParametersForFile.PathForCopy),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersForFile>(ParametersForFile.PathForCopy)),
                    Type = ParameterType.Text,
                    IsRequired = true
                }
            };
        }
        
        /// <summary>
        /// Rename needs the current Path and the NewPath target, both required text fields.
        /// </summary>
        protected virtual List<CodeActionParameterDefinition> FormatFileRename()
        {
            return new List<CodeActionParameterDefinition>()
            {
                new CodeActionParameterDefinition()
                {
                    Name = HelperEnum.GetName<ParametersForFile>(ParametersForFile.Path),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersForFile>(ParametersForFile.Path)),
                    Type = ParameterType.Text,
                    IsRequired = true
                },
                new CodeActionParameterDefinition()
                {
                    Name = HelperEnum.GetName<ParametersForFile>(ParametersForFile.NewPath),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersForFile>(ParametersForFile.NewPath)),
                    Type = ParameterType.Text,
                    IsRequired = true
                }
            };
        }

        /// <summary>
        /// Keys mirror InitialActionsAsync, so the write and read formats line up with their
        /// handlers.
        /// </summary>
        private void InitialFormatsActionsAsync()
        {            
            ActionsAsyncFormats.Add(ActionsAsyncForFile.FileWrite, FormatFileWrite);
            ActionsAsyncFormats.Add(ActionsAsyncForFile.FileRead, FormatFileRead);
        }

        /// <summary>
        /// Text is a TextArea field. Mode, access and share list every member of their System.IO
        /// enums, with defaults OpenOrCreate, Write and None that match the handler's truncation
        /// after writing.
        /// </summary>
        protected virtual List<CodeActionParameterDefinition> FormatFileWrite()
        {
            return new List<CodeActionParameterDefinition>()
            {
                new CodeActionParameterDefinition()
                {
                    Name = HelperEnum.GetName<ParametersForFile>(ParametersForFile.Path),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersForFile>(ParametersForFile.Path)),
                    Type = ParameterType.Text,
                    IsRequired = true
                },
                new CodeActionParameterDefinition()
                {
                    Name = HelperEnum.GetName<ParametersForFile>(ParametersForFile.Text),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersForFile>(ParametersForFile.Text)),
                    Type = ParameterType.TextArea,
                    IsRequired = true
                },
                new CodeActionParameterDefinition()
                {
                    Name = HelperEnum.GetName<ParametersForFile>(ParametersForFile.FileMode),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersForFile>(ParametersForFile.FileMode)),
                    Type = ParameterType.Dropdown,
                    IsRequired = true,
                    DropdownValues = HelperEnum.ToDropdownList(typeof(System.IO.FileMode), false),
                    DefaultValue = HelperEnum.GetName<System.IO.FileMode>(System.IO.FileMode.OpenOrCreate)
                },
                new CodeActionParameterDefinition()
                {
                    Name = HelperEnum.GetName<ParametersForFile>(ParametersForFile.FileAccess),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersForFile>(ParametersForFile.FileAccess)),
                    Type = ParameterType.Dropdown,
                    IsRequired = true,
                    DropdownValues = HelperEnum.ToDropdownList(typeof(System.IO.FileAccess), false),
                    DefaultValue = HelperEnum.GetName<System.IO.FileAccess>(System.IO.FileAccess.Write)
                },
                new CodeActionParameterDefinition()
                {
                    Name = HelperEnum.GetName<ParametersForFile>(ParametersForFile.FileShare),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersForFile>(ParametersForFile.FileShare)),
                    Type = ParameterType.Dropdown,
                    IsRequired = true,
                    DropdownValues = HelperEnum.ToDropdownList(typeof(System.IO.FileShare), false),
                    DefaultValue = HelperEnum.GetName<System.IO.FileShare>(System.IO.FileShare.None)
                }
            };
        }

        /// <summary>
        /// Lists eight required fields in the order the designer shows them. The purpose dropdown
        /// filters out System and defaults to Temporary. The read type defaults to String. Mode,
        /// access and share default to Open, Read and None. BufferSize is a Number field whose
        /// default is the 1024 constant as text.
        /// </summary>
        protected virtual List<CodeActionParameterDefinition> FormatFileRead()
        {
            return new List<CodeActionParameterDefinition>()
            {
                new CodeActionParameterDefinition()
                {
                    Name = HelperEnum.GetName<ParametersForFile>(ParametersForFile.Path),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersForFile>(ParametersForFile.Path)),
                    Type = ParameterType.Text,
                    IsRequired = true
                },
                new CodeActionParameterDefinition()
                {
                    Name = HelperEnum.GetName<ParametersForFile>(ParametersForFile.ParameterName),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersForFile>(ParametersForFile.ParameterName)),
                    Type = ParameterType.Text,
                    IsRequired = true
                },
                new CodeActionParameterDefinition()
                {
                    Name = HelperEnum.GetName<ParametersForFile>(ParametersForFile.ParameterPurpose),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersForFile>(ParametersForFile.ParameterPurpose)),
                    Type = ParameterType.Dropdown,
                    IsRequired = true,
                    DropdownValues = HelperEnum.ToDropdownList(typeof(ParameterPurpose), false).Where(x => x.Name != HelperEnum.GetName<ParameterPurpose>(ParameterPurpose.System)).ToList(),
                    DefaultValue = HelperEnum.GetName<ParameterPurpose>(ParameterPurpose.Temporary)
                },
                new CodeActionParameterDefinition()
                {
                    Name = HelperEnum.GetName<ParametersForFile>(ParametersForFile.ParameterType),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersForFile>(ParametersForFile.ParameterType)),
                    Type = ParameterType.Dropdown,
                    IsRequired = true,
                    DropdownValues = HelperEnum.ToDropdownList(typeof(FileTypeForRead),true),
                    DefaultValue = HelperEnum.GetName<FileTypeForRead>(FileTypeForRead.String)
                },
                new CodeActionParameterDefinition()
                {
                    Name = HelperEnum.GetName<ParametersForFile>(ParametersForFile.FileMode),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersForFile>(ParametersForFile.FileMode)),
                    Type = ParameterType.Dropdown,
                    IsRequired = true,
                    DropdownValues = HelperEnum.ToDropdownList(typeof(System.IO.FileMode), false),
                    DefaultValue = HelperEnum.GetName<System.IO.FileMode>(System.IO.FileMode.Open)
                },
                new CodeActionParameterDefinition()
                {
                    Name = HelperEnum.GetName<ParametersForFile>(ParametersForFile.FileAccess),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersForFile>(ParametersForFile.FileAccess)),
                    Type = ParameterType.Dropdown,
                    IsRequired = true,
                    DropdownValues = HelperEnum.ToDropdownList(typeof(System.IO.FileAccess), false),
                    DefaultValue = HelperEnum.GetName<System.IO.FileAccess>(System.IO.FileAccess.Read)
                },
                new CodeActionParameterDefinition()
                {
                    Name = HelperEnum.GetName<ParametersForFile>(ParametersForFile.FileShare),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersForFile>(ParametersForFile.FileShare)),
                    Type = ParameterType.Dropdown,
                    IsRequired = true,
                    DropdownValues = HelperEnum.ToDropdownList(typeof(System.IO.FileShare), false),
                    DefaultValue = HelperEnum.GetName<System.IO.FileShare>(System.IO.FileShare.None)
                },
                new CodeActionParameterDefinition()
                {
                    Name = HelperEnum.GetName<ParametersForFile>(ParametersForFile.BufferSize),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersForFile>(ParametersForFile.BufferSize)),
                    Type = ParameterType.Number,
                    IsRequired = true,
                    DefaultValue = bufferSize.ToString()
                }
            };
        }

        /// <summary>
        /// Registers the format for the only condition, under the same key as its handler.
        /// </summary>
        private void InitialFormatsConditions()
        {            
            ConditionsFormats.Add(ConditionsForFile.FileExists, FormatFileExists);
        }
        
        /// <summary>
        /// Adds nothing, in line with InitialConditionsAsync, which registers no asynchronous
        /// conditions.
        /// </summary>
        private void InitialFormatsConditionsAsync()
        {
        }

        /// <summary>
        /// The existence check takes one required Path text field, the same shape as the delete
        /// action's format.
        /// </summary>
        protected virtual List<CodeActionParameterDefinition> FormatFileExists()
        {
            return new List<CodeActionParameterDefinition>()
            {
                new CodeActionParameterDefinition()
                {
                    Name = HelperEnum.GetName<ParametersForFile>(ParametersForFile.Path),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersForFile>(ParametersForFile.Path)),
                    Type = ParameterType.Text,
                    IsRequired = true
                }
            };
        }
    }
}
