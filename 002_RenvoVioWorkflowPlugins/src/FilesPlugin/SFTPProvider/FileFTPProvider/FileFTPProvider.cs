/*
 * Exposes two workflow actions that move a single file. The download action supports plain HTTP in
 * addition to the MyFTP protocols, and the upload action always goes through MyFTP. The
 * constructor registers each handler in Actions and its parameter list in ActionsFormats under the
 * same ActionsFileFTPProvider key. The download handler reads Protocol first and branches: HTTP
 * goes to a WebClient using the URL parameter, and any other protocol builds a MyFTP from Host and
 * Port using the credentials already read. Upload builds its MyFTP with the one-argument helper,
 * which reads the credentials itself, and each call creates its own client.
 */
using System;
using System.Collections.Generic;
using System.Net;
using RenvoVio.Workflow.Core.Helpers;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.FilesPlugin.SFTPProvider;
using RenvoVio.Workflow.Plugins.CustomWorkflowProviders;

namespace RenvoVio.Workflow.Plugins.FilesPlugin.SFTPProvider.FileFTPProvider
{
    public class FileFTPProvider : CustomMixProvider<ActionsFileFTPProvider, ActionsAsyncFileFTPProvider, ConditionsFileFTPProvider, ConditionsAsyncFileFTPProvider>
    {
        public FileFTPProvider()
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
            // These keys must match those in InitialFormatsActions so that each action has both a
            // handler and a parameter description.
            Actions.Add(ActionsFileFTPProvider.FileDownload,
                ActionFileDownload);
            Actions.Add(ActionsFileFTPProvider.FileUpload,
            ActionFileUpload);

        }

        private void InitialActionsAsync()
        {
        }

        /// <summary>
        /// Fetches one file to LocalPath. Username and Password default to empty strings when
        /// absent, and the HTTP branch treats two empty values as no authentication.
        /// </summary>
        public virtual void ActionFileDownload(ProcessInstance processInstance, WorkflowRuntime runtime, Dictionary<string, string> parameters)
        {
            Protocols protocol =
                HelperEnum.GetValue<Protocols>(GetParameter<ParametersForFile>(parameters, ParametersForFile.Protocol),
                    true, true);


            string LocalPath = GetParameter<ParametersForFile>(parameters, ParametersForFile.LocalPath);
            string Username = GetParameterOrDefault<ParametersForFile>(parameters, ParametersForFile.Username, String.Empty, true);
            string Password = GetParameterOrDefault<ParametersForFile>(parameters, ParametersForFile.Password, String.Empty, true);


            // Only HTTP takes the WebClient path. Every other Protocols value falls through to the
            // MyFTP branch.
            if (protocol == Protocols.HTTP)
            { // work with the protocol http 

                // URL is read only in this branch, which matches its optional flag in
                // FormatFileDownload.
                string URL = GetParameter<ParametersForFile>(parameters, ParametersForFile.URL);
                using (WebClient client = new WebClient())
                {
                    // Credentials are set when either value is non-empty, so a password with no
                    // username still produces a NetworkCredential with an empty user name.
                    if (!String.IsNullOrEmpty(Username) || !String.IsNullOrEmpty(Password))
                    { // If you need authentificate yourself with username and password
                        client.Credentials = new NetworkCredential(Username, Password);
                    }
                    // DownloadFile writes the response to LocalPath and throws WebException if the
                    // request fails; the using block disposes the client in either case.
                    client.DownloadFile(URL, LocalPath);
                }

            }


            else
            {  // work with the protocols FTP or FTPs
                // RemotePath is optional here and defaults to an empty string, matching its
                // optional flag in FormatFileDownload; an empty value is passed on to MyFTP
                // unchanged.
                string RemotePath = GetParameterOrDefault<ParametersForFile>(parameters, ParametersForFile.RemotePath, String.Empty, true);

                // Uses the three-argument overload so the credentials read above are reused
                // instead of being looked up a second time.
                MyFTP ftp = GetMyFTPFromParameters(parameters, Username, Password);
                ftp.FileDownload(RemotePath, LocalPath); // download the file on the address of server
            }


        }

        /// <summary>
        /// Uploads over MyFTP only. Unlike download there is no HTTP branch, and RemotePath, Host
        /// and Protocol are all read with GetParameter rather than with a default.
        /// </summary>
        public virtual void ActionFileUpload(ProcessInstance processInstance, WorkflowRuntime runtime, Dictionary<string, string> parameters)
        {
            MyFTP ftp = GetMyFTPFromParameters(parameters);

            string RemotePath = GetParameter<ParametersForFile>(parameters, ParametersForFile.RemotePath);
            string LocalPath = GetParameter<ParametersForFile>(parameters, ParametersForFile.LocalPath);

            ftp.FileUpload(RemotePath, LocalPath);


        }

        /// <summary>
        /// Builds a MyFTP entirely from parameters: Protocol and Host through GetParameter,
        /// credentials defaulting to empty, and Port defaulting to the instance's PortDefault,
        /// which is read after Protocol has been set.
        /// </summary>
        private MyFTP GetMyFTPFromParameters(Dictionary<string, string> parameters)
        {// Create new class FTP and setting properties

            MyFTP ftp = new MyFTP();
            ftp.Protocol =
                HelperEnum.GetValue<Protocols>(GetParameter<ParametersForFile>(parameters, ParametersForFile.Protocol),
                    true, true);
            ftp.Username = GetParameterOrDefault<ParametersForFile>(parameters, ParametersForFile.Username, String.Empty, true);
            ftp.Password = GetParameterOrDefault<ParametersForFile>(parameters, ParametersForFile.Password, String.Empty, true);
            // Int32.Parse turns a supplied "990" into 990, but non-numeric text throws
            // FormatException and a value above Int32.MaxValue throws OverflowException, so a
            // malformed port stops the action.
            ftp.Port = Int32.Parse(GetParameterOrDefault<ParametersForFile>(parameters, ParametersForFile.Port, ftp.PortDefault.ToString(), true));
            ftp.Host = GetParameter<ParametersForFile>(parameters, ParametersForFile.Host);

            return ftp;
        }

        /// <summary>
        /// Works like the one-argument overload, except that Username and Password come from the
        /// caller; ActionFileDownload passes in the values it has already read.
        /// </summary>
        private MyFTP GetMyFTPFromParameters(Dictionary<string, string> parameters, string username, string password)
        {// Create new class FTP and setting properties

            MyFTP ftp = new MyFTP();
            ftp.Protocol =
                HelperEnum.GetValue<Protocols>(GetParameter<ParametersForFile>(parameters, ParametersForFile.Protocol),
                    true, true);
            ftp.Username = username;
            ftp.Password = password;
            ftp.Port = Int32.Parse(GetParameterOrDefault<ParametersForFile>(parameters, ParametersForFile.Port, ftp.PortDefault.ToString(), true));
            ftp.Host = GetParameter<ParametersForFile>(parameters, ParametersForFile.Host);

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
            ActionsFormats.Add(ActionsFileFTPProvider.FileDownload, FormatFileDownload);
            ActionsFormats.Add(ActionsFileFTPProvider.FileUpload, FormatFileUpload);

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
        /// Lists the download inputs. URL, Host and RemotePath are all optional because which of
        /// them is read depends on the protocol: URL for HTTP, and Host and RemotePath for the
        /// MyFTP branch. Protocol and LocalPath are the only required entries.
        /// </summary>
        public virtual List<CodeActionParameterDefinition> FormatFileDownload()
        {
            return new List<CodeActionParameterDefinition>
            {
                new CodeActionParameterDefinition()
                {Name = HelperEnum.GetName(ParametersForFile.Protocol),
                Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName(ParametersForFile.Protocol)), Type = ParameterType.Dropdown,
                    IsRequired = true,
                    DropdownValues = HelperEnum.ToDropdownList<Protocols>(true, Protocols.NotCorrect),
                    DefaultValue = HelperEnum.GetName(Protocols.FTP)},
                
                new CodeActionParameterDefinition()
                {Name = HelperEnum.GetName(ParametersForFile.Username),
                Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName(ParametersForFile.Username)),
                Type = ParameterType.Text, IsRequired = false},

                new CodeActionParameterDefinition()
                {Name = HelperEnum.GetName(ParametersForFile.Password),
                Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName(ParametersForFile.Password)),
                Type = ParameterType.Text, IsRequired = false},

                new CodeActionParameterDefinition()
                {Name = HelperEnum.GetName(ParametersForFile.Port),
                Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName(ParametersForFile.Port)),
                Type = ParameterType.Text, Comment="If not set, will be detected automatically", IsRequired = false},

                new CodeActionParameterDefinition()
                {Name = HelperEnum.GetName(ParametersForFile.URL),
                Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName(ParametersForFile.URL)),
                Comment="For HTTP/HTTPS protocols", Type = ParameterType.Text, IsRequired = false},
                
                 new CodeActionParameterDefinition()
                {Name = HelperEnum.GetName(ParametersForFile.Host),
                Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName(ParametersForFile.Host)),
                Type = ParameterType.Text, Comment = "For FTP/FTPS protocols", IsRequired = false},

                new CodeActionParameterDefinition()
                {Name = HelperEnum.GetName(ParametersForFile.RemotePath),
                Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName(ParametersForFile.RemotePath)),
                Type = ParameterType.Text, Comment="For FTP/FTPS protocols", IsRequired = false},

                new CodeActionParameterDefinition()
                {Name = HelperEnum.GetName(ParametersForFile.LocalPath),
                Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName(ParametersForFile.LocalPath)),
                Type = ParameterType.Text, IsRequired = true},
            };
        }

        /// <summary>
        /// Lists the upload inputs. Unlike download, Host and RemotePath are required and there is
        /// no URL entry, because the upload handler only has the MyFTP path.
        /// </summary>
        public virtual List<CodeActionParameterDefinition> FormatFileUpload()
        {
            return new List<CodeActionParameterDefinition>
            {
                new CodeActionParameterDefinition()
                {Name = HelperEnum.GetName(ParametersForFile.Protocol),
                Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName(ParametersForFile.Protocol)), Type = ParameterType.Dropdown,
                    IsRequired = true,
                    DropdownValues = HelperEnum.ToDropdownList<Protocols>(true, Protocols.NotCorrect),
                    DefaultValue = HelperEnum.GetName(Protocols.FTP)},

                new CodeActionParameterDefinition()
                {Name = HelperEnum.GetName(ParametersForFile.Username),
                Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName(ParametersForFile.Username)),
                Type = ParameterType.Text, IsRequired = false},

                new CodeActionParameterDefinition()
                {Name = HelperEnum.GetName(ParametersForFile.Password),
                Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName(ParametersForFile.Password)),
                Type = ParameterType.Text, IsRequired = false},

                new CodeActionParameterDefinition()
                {Name = HelperEnum.GetName(ParametersForFile.Port),
                Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName(ParametersForFile.Port)),
                Type = ParameterType.Text, Comment="If not set, will be detected automatically", IsRequired = false},

                new CodeActionParameterDefinition()
                {Name = HelperEnum.GetName(ParametersForFile.Host),
                Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName(ParametersForFile.Host)),
                Type = ParameterType.Text, IsRequired = true},

                new CodeActionParameterDefinition()
                {Name = HelperEnum.GetName(ParametersForFile.LocalPath),
                Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName(ParametersForFile.LocalPath)),
                Type = ParameterType.Text, IsRequired = true},

                new CodeActionParameterDefinition()
                {Name = HelperEnum.GetName(ParametersForFile.RemotePath),
                Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName(ParametersForFile.RemotePath)),
                Type = ParameterType.Text, IsRequired = true},
            };
        }
    }
}   
