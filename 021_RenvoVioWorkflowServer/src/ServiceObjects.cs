/*
 * Holds a stream with its file name, plus a group of public flag fields and a default form name.
 */
using System.IO;

namespace RenvoVio.WorkflowServer
{
    public class StreamResponse
    {
        /// <summary>
        /// Deconstructs the named tuple into both get-only properties in a single assignment.
        /// </summary>
        public StreamResponse((Stream Stream, string FileName) info)
        {
            (Stream, FileName) = info;
        }

        public Stream Stream { get; }
        public string FileName { get; }
    }

    public class SchemeExParameters
    {
        #region JsonToSave

        public bool deleteFinalized;
        public bool dontFillInbox;
        public bool dontPreExecute;
        public bool autoStart;
        public string defaultForm;

        #endregion
    }
}
