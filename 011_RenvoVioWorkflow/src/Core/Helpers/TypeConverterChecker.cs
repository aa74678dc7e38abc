/*
 * Tries one dynamic cast of the given value to TTo in the constructor and records in CanConvert
 * whether it succeeded.
 */
using System.Runtime.CompilerServices;

namespace RenvoVio.Workflow.Core.Helpers
{
    internal class TypeConverterChecker<TFrom, TTo>
    {
        public bool CanConvert { get; private set; }

        public TypeConverterChecker(TFrom from)
        {
            try
            {
                // Any exception from the runtime cast, of whatever kind, leaves CanConvert false.
                var conv = (TTo) (dynamic) from;
                CanConvert = true;
            }
            catch
            {
                CanConvert = false;
            }
        }
    }
}
