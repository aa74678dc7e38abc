using System.Globalization;

namespace RenvoVio.Workflow.Core.Runtime
{
    /// <summary>
    /// Selects the commands of the initial activity of a scheme. A null CommandNameFilter returns
    /// every command; a null Culture localizes with the current culture.
    /// </summary>
    public class GetInitialCommandsParams
    {
        public GetInitialCommandsParams(string schemeCode)
        {
            SchemeCode = schemeCode;
        }

        public string SchemeCode { get; }

        public string TenantId { get; init; }

        public string CommandNameFilter { get; init; }

        public CultureInfo Culture { get; init; }
    }
}
