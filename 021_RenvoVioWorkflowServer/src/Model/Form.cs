/*
 * Data shapes for a form definition and its fields: name, markup source, master page, type, the
 * schemes it applies to, draft, in-progress and final data flags, and separate access lists for
 * view, edit, create and delete. Nullable members mark the optional values.
 */
using System.Collections.Generic;

namespace RenvoVio.WorkflowServer.Model
{
    public class FormField
    {
        public string Name;
        public string? Title;
        public string Control;
        public List<string> Options;
    }

    public class Form
    {
        internal string _id;
        
        public string Name;
        public string? Source;
        public string? MasterPage;
        public string? EmbeddedMasterPage { get; set; }
        public string? Type;
        public string? CustomUrl;

        public bool IsSystem { get; set; }
        public bool IsOverridden { get; set; }
        
        public bool DataDraft { get; set; }
        public bool DataInProgress { get; set; }
        public bool DataFinal { get; set; }

        public List<string>? Schemes;
        public List<FormField>? Fields { get; set; }

        public List<string>? AccessView;
        public List<string>? AccessEdit;
        public List<string>? AccessCreate;
        public List<string>? AccessDelete;
    }
}
