/*
 * Exposes two workflow actions that copy a whole directory between the local machine and a remote
 * server, one in each direction. The constructor registers each action handler in Actions and a
 * matching parameter-description method in ActionsFormats, keyed by the same
 * ActionsDirectoryFTPProvider values. At run time a handler builds a fresh MyFTP from the step's
 * parameter dictionary through GetMyFTPFromParamters, reads the remote and local paths, and passes
 * both to MyFTP. No state is kept between calls, because each invocation creates its own MyFTP
 * object. The condition and async registration steps run but add nothing.
 */
using System;
using System.Collections.Generic;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Plugins.CustomWorkflowProviders;
using RenvoVio.Workflow.FilesPlugin.SFTPProvider;
using RenvoVio.Workflow.Core.Helpers;
using RenvoVio.Workflow.Core.Runtime;


namespace RenvoVio.Workflow.Plugins.FilesPlugin.SFTPProvider.DirectoryFTPProvider
{
    public class DirectoryFTPProvider : CustomMixProvider<ActionsDirectoryFTPProvider,
        ActionsAsyncDirectoryFTPProvider, ConditionsDirectoryFTPProvider, ConditionsAsyncDirectoryFTPProvider>
    {
        public DirectoryFTPProvider()
        {
            // Handlers and formats use the same keys, so a new action key belongs in both
            // InitialActions and InitialFormatsActions to have a handler and a parameter list.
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
            Actions.Add(ActionsDirectoryFTPProvider.DirectoryDownload, ActionDirectoryDownload);
            Actions.Add(ActionsDirectoryFTPProvider.DirectoryUpload, ActionDirectoryUpload);
        }

        private void InitialActionsAsync()
        {
        }

        /// <summary>
        /// Downloads the directory at RemotePath into LocalPath and uses only the parameters
        /// dictionary; processInstance and runtime are ignored. Connection settings are read first,
        /// so a bad Protocol or Port value fails before the path parameters are looked up.
        /// </summary>
        public virtual void ActionDirectoryDownload(ProcessInstance processInstance,
            WorkflowRuntime runtime, Dictionary<string, string> parameters)
        {
            // Get parameters from the process
            MyFTP ftp = GetMyFTPFromParamters(parameters);
            string remotePath = GetParameter<ParametersDirectoryFTPProvider>(parameters, 
                ParametersDirectoryFTPProvider.RemotePath);
            string localpath = GetParameter<ParametersDirectoryFTPProvider>(parameters, 
                ParametersDirectoryFTPProvider.LocalPath);

            // Argument order is remote first and local second, the same order
            // ActionDirectoryUpload uses even though the direction differs.
            ftp.DirectoryDownload(remotePath, localpath);
        }

        /// <summary>
        /// Mirrors ActionDirectoryDownload: the parameters are read the same way, then
        /// DirectoryUpload is called with the same two paths in the same order.
        /// </summary>
        public virtual void ActionDirectoryUpload(ProcessInstance processInstance,
            WorkflowRuntime runtime, Dictionary<string, string> parameters)
        {
            // Get parameters from the process
            MyFTP ftp = GetMyFTPFromParamters(parameters);
            string remotePath = GetParameter<ParametersDirectoryFTPProvider>(parameters,
                ParametersDirectoryFTPProvider.RemotePath);
            string localpath = GetParameter<ParametersDirectoryFTPProvider>(parameters,
                ParametersDirectoryFTPProvider.LocalPath);

            ftp.DirectoryUpload(remotePath, localpath);
        }

        /// <summary>
        /// Builds a new MyFTP from parameter values. Protocol and Host go through GetParameter,
        /// while Username, Password and Port go through GetParameterOrDefault, with empty strings
        /// as the fallback for the credentials.
        /// </summary>
        private MyFTP GetMyFTPFromParamters(Dictionary<string, string> parameters)
        {
            MyFTP ftp = new MyFTP();
            ftp.Protocol = HelperEnum.GetValue<Protocols>(
                GetParameter<ParametersDirectoryFTPProvider>(parameters, ParametersDirectoryFTPProvider.Protocol), 
                true,true);
            ftp.Username = GetParameterOrDefault<ParametersDirectoryFTPProvider>(parameters, 
                ParametersDirectoryFTPProvider.Username, String.Empty, true);
            ftp.Password = GetParameterOrDefault<ParametersDirectoryFTPProvider>(parameters,
                ParametersDirectoryFTPProvider.Password, String.Empty, true);
            // PortDefault is read from this instance after Protocol has been assigned. The text is
            // parsed with Int32.Parse, so a supplied "2121" becomes 2121, while "21a" throws
            // FormatException and a value above Int32.MaxValue throws OverflowException, aborting
            // the action.
            ftp.Port = Int32.Parse(GetParameterOrDefault<ParametersDirectoryFTPProvider>(parameters,
                ParametersDirectoryFTPProvider.Port, ftp.PortDefault.ToString(), true));
            ftp.Host = GetParameter<ParametersDirectoryFTPProvider>(parameters,
                ParametersDirectoryFTPProvider.Host);

            return ftp;
        }

        private void InitialConditions()
        {
        }

        private void InitialConditionsAsync()
        {
        }

        private void InitialFormatsActions()
        {
            ActionsFormats.Add(ActionsDirectoryFTPProvider.DirectoryDownload, FormatDirectoryDownload);
            ActionsFormats.Add(ActionsDirectoryFTPProvider.DirectoryUpload, FormatDirectoryUpload);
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

        /// <summary>
        /// Describes the seven inputs of DirectoryDownload for the workflow designer. Each Name is
        /// the ParametersDirectoryFTPProvider member name, which is the key the handler later
        /// reads, and each Title is the phrase form of that name. Protocol is a required dropdown
        /// built from Protocols that defaults to FTP. Port is optional because the handler falls
        /// back to ftp.PortDefault when it is missing.
        /// </summary>
        public virtual List<CodeActionParameterDefinition> FormatDirectoryDownload()
        {
            return new List<CodeActionParameterDefinition>
            {
                new CodeActionParameterDefinition()
                {Name = HelperEnum.GetName(ParametersDirectoryFTPProvider.Protocol),
                Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName(ParametersDirectoryFTPProvider.Protocol)),
                    Type = ParameterType.Dropdown,
                    IsRequired = true,
                    DropdownValues = HelperEnum.ToDropdownList<Protocols>(true, Protocols.NotCorrect),
                    DefaultValue = HelperEnum.GetName(Protocols.FTP)},

                new CodeActionParameterDefinition()
                {Name = HelperEnum.GetName(ParametersDirectoryFTPProvider.Username),
                Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName(ParametersDirectoryFTPProvider.Username)),
                Type = ParameterType.Text, IsRequired = false},

                new CodeActionParameterDefinition()
                {Name = HelperEnum.GetName(ParametersDirectoryFTPProvider.Password),
                Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName(ParametersDirectoryFTPProvider.Password)),
                Type = ParameterType.Text, IsRequired = false},

                new CodeActionParameterDefinition()
                {Name = HelperEnum.GetName(ParametersDirectoryFTPProvider.Port),
                Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName(ParametersDirectoryFTPProvider.Port)),
                Type = ParameterType.Text, Comment="If not set, will be detected automatically",
                IsRequired = false},

                new CodeActionParameterDefinition()
                {Name = HelperEnum.GetName(ParametersDirectoryFTPProvider.Host),
                Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName(ParametersDirectoryFTPProvider.Host)),
                Type = ParameterType.Text, IsRequired = true},

                new CodeActionParameterDefinition()
                {Name = HelperEnum.GetName(ParametersDirectoryFTPProvider.RemotePath),
                Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName(ParametersDirectoryFTPProvider.RemotePath)),
                Type = ParameterType.Text, IsRequired = true},

                new CodeActionParameterDefinition()
                {Name = HelperEnum.GetName(ParametersDirectoryFTPProvider.LocalPath),
                Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName(ParametersDirectoryFTPProvider.LocalPath)),
                Type = ParameterType.Text, IsRequired = true},
            };
        }

        /// <summary>
        /// Contains the same seven definitions as FormatDirectoryDownload, except that LocalPath is
        /// listed before RemotePath. The names are identical, so both handlers read the same
        /// parameter keys.
        /// </summary>
        public virtual List<CodeActionParameterDefinition> FormatDirectoryUpload()
        {
            return new List<CodeActionParameterDefinition>
            {
                new CodeActionParameterDefinition()
                {Name = HelperEnum.GetName(ParametersDirectoryFTPProvider.Protocol),
                Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName(ParametersDirectoryFTPProvider.Protocol)),
                    Type = ParameterType.Dropdown,
                    IsRequired = true,
                    DropdownValues = HelperEnum.ToDropdownList<Protocols>(true, Protocols.NotCorrect),
                    DefaultValue = HelperEnum.GetName(Protocols.FTP)},

                new CodeActionParameterDefinition()
                {Name = HelperEnum.GetName(ParametersDirectoryFTPProvider.Username),
                Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName(ParametersDirectoryFTPProvider.Username)),
                Type = ParameterType.Text, IsRequired = false},

                new CodeActionParameterDefinition()
                {Name = HelperEnum.GetName(ParametersDirectoryFTPProvider.Password),
                Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName(ParametersDirectoryFTPProvider.Password)),
                Type = ParameterType.Text, IsRequired = false},

                new CodeActionParameterDefinition()
                {Name = HelperEnum.GetName(ParametersDirectoryFTPProvider.Port),
                Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName(ParametersDirectoryFTPProvider.Port)),
                Type = ParameterType.Text, Comment="If not set, will be detected automatically",
                IsRequired = false},

                new CodeActionParameterDefinition()
                {Name = HelperEnum.GetName(ParametersDirectoryFTPProvider.Host),
                Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName(ParametersDirectoryFTPProvider.Host)),
                Type = ParameterType.Text, IsRequired = true},

                new CodeActionParameterDefinition()
                {Name = HelperEnum.GetName(ParametersDirectoryFTPProvider.LocalPath),
                Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName(ParametersDirectoryFTPProvider.LocalPath)),
                Type = ParameterType.Text, IsRequired = true},

                new CodeActionParameterDefinition()
                {Name = HelperEnum.GetName(ParametersDirectoryFTPProvider.RemotePath),
                Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName(ParametersDirectoryFTPProvider.RemotePath)),
                Type = ParameterType.Text, IsRequired = true},
            };
        }
    }
}
