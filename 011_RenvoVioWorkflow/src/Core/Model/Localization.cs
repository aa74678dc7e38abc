/*
 * Keeps translations in a list that acts as its own localization provider. Get narrows the list to
 * entries with the requested type and object name, prefers one whose culture matches the culture
 * name ignoring case, then falls back to the entry marked default, and returns null when neither
 * exists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.Core.Model
{
    public class Localization : List<Translation>, ILocalizationProvider
    {
        public Localization()
        {
        }

        public Localization(IEnumerable<Translation> collection) : base(collection)
        {
        }

        /// <summary>
        /// schemeCode is not used; the list itself is returned rather than a copy.
        /// </summary>
        public List<Translation> GetAll(string schemeCode = "")
        {
            return this;
        }

        public Translation Get(string name, LocalizeType type, CultureInfo culture)
        {
            var localizes = FindAll(value => (value.Type == type && value.ObjectName == name));

            Translation local = GetByCulture(localizes, culture) ?? GetDefault(localizes);
            return local;
        }

        private static Translation GetByCulture(List<Translation> localizes, CultureInfo culture)
        {
            return localizes.Find(value => String.Compare(value.Culture, culture.Name, StringComparison.OrdinalIgnoreCase) == 0);
        }

        private static Translation GetDefault(List<Translation> localizes)
        {
            return localizes.Find(value => (value.IsDefault));
        }
    }
}
