using System.Globalization;
using RenvoVio.Workflow.Core.Model;

namespace RenvoVio.Workflow.Core.Runtime
{
    /// <summary>
    /// Source of translations for the names of scheme objects.
    /// </summary>
    public interface ILocalizationProvider
    {
        /// <summary>
        /// The translation of the object for the culture, or null when there is none.
        /// </summary>
        Translation Get(string name, LocalizeType type, CultureInfo culture);
    }
}
