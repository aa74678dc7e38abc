using System.Text;

namespace RenvoVio.WorkflowServer.Model
{
    /// <summary>
    /// A named stream: an entry read from or written to a configuration archive.
    /// </summary>
    public class StreamEntry
    {
        public StreamEntry(string name, Stream content)
        {
            Name = name;
            Content = content;
        }

        public StreamEntry(string name, string text, Encoding encoding)
            : this(name, new MemoryStream(encoding.GetBytes(text)))
        {
        }

        public string Name { get; }

        public Stream Content { get; }
    }
}
