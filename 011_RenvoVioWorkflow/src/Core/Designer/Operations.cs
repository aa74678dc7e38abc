/*
 * Lists the designer operation names in lowercase, covering scheme load and save, upload and
 * download, compilation, process logs and history, and engine info.
 */
namespace RenvoVio.Workflow.Core.Designer
{
    public enum Operations
    {
        /// <summary>
        /// notcorrect comes first, so it is 0, the default of an unset Operations value.
        /// </summary>
        notcorrect,
        exists,
        load,
        save,
        uploadscheme,
        downloadscheme,
        getpluginsnames,
        getcustomactivities,
        getprocesslogs,
        getlogenabledstate,
        changelogenabled,
        compile,
        perform,
        getemptytype,
        getautocompletesuggestions,
        getcodeactionparameter,
        getuseridentities,
        getprocesshistorypage,
        deleteglobalcodeaction,
        getcodeautocomplete,
        insertscheme,
        getworkflowengineinstanceinfo,
        getcalendars,
        getworkflowengineinfo
    }
}
