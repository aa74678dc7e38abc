/*
 * Decides at runtime whether a value can be cast from one type to another by building a closed
 * TypeConverterChecker for the two types, constructing it with the value and reading its
 * CanConvert property through reflection.
 */
using System;
using System.Reflection;

namespace RenvoVio.Workflow.Core.Helpers
{
    internal static class HelperTypeConverterForProcessParameters
    {
        public static bool Check(Type fromType, Type toType, object fromObject)
        {
            // A null value bound for a value type is reported as convertible without attempting
            // any cast.
            if (fromObject == null && toType.IsValueType)
            {
                return true;
            }
            Type helperType = typeof(TypeConverterChecker<,>).MakeGenericType(new Type[] { fromType, toType });

            object objHelper = Activator.CreateInstance(helperType, new object[] { fromObject });
            PropertyInfo pi = helperType.GetProperty("CanConvert");
            // A missing property counts as not convertible.
            return pi != null && (bool)pi.GetGetMethod().Invoke(objHelper, null);
        }
    }
}
