/*
 * Wraps System.Enum reflection to test, parse, list and describe enum members, and builds
 * DropdownValue lists and name-keyed dictionaries from them. Most methods take the Exeption flag.
 * When it is false, a type that is not an enum yields false or null before any Enum call. When it
 * is true, the default, no check runs, and the Enum API throws ArgumentException for such a type,
 * since the struct constraint also admits types like int. The filtering methods funnel through
 * GetValues or GetNames, with the dropdown and dictionary builders on top.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using RenvoVio.Workflow.Core.Model;

namespace RenvoVio.Workflow.Core.Helpers
{
    public static class HelperEnum
    {
        public static bool IsEnumType<TEnum>() where TEnum : struct
        {
            return IsEnumType(typeof(TEnum));
        }

        /// <summary>
        /// A null type counts as not an enum, so the Exeption=false paths return their empty result
        /// for it.
        /// </summary>
        public static bool IsEnumType(Type enumType)
        {
            if (enumType == null)
            {
                return false;
            }

            return enumType.IsEnum;
        }

        /// <summary>
        /// Enum.IsDefined with a string compares member names exactly, so "open" misses "Open", and
        /// "1" is false even when a member has value 1. Null or empty text returns false before
        /// that call.
        /// </summary>
        public static bool Contains<TEnum>(string value, bool Exeption = true) where TEnum : struct
        {
            var enumType = typeof(TEnum);

            if (!Exeption && !IsEnumType(enumType))
            {
                return false;
            }

            if (string.IsNullOrEmpty(value))
            {
                return false;
            }

            return Enum.IsDefined(enumType, value);
        }

        public static bool Contains(Type enumType, string value, bool Exeption = true)
        {
            return Contains(enumType, value, Exeption, false);
        }

        /// <summary>
        /// The ignoreCase branch scans Enum.GetNames with an ordinal case-insensitive comparison,
        /// because Enum.IsDefined offers no such option.
        /// </summary>
        private static bool Contains(Type enumType, string value, bool Exeption, bool ignoreCase)
        {
            if (!Exeption && !IsEnumType(enumType))
            {
                return false;
            }

            if (string.IsNullOrEmpty(value))
            {
                return false;
            }

            return ignoreCase
                ? Enum.GetNames(enumType).Any(n => string.Equals(n, value, StringComparison.OrdinalIgnoreCase))
                : Enum.IsDefined(enumType, value);
        }

        public static string GetName<TEnum>(TEnum value) where TEnum : struct
        {
            return Enum.GetName(typeof(TEnum), value);
        }

        public static string GetName<TEnum>(Type enumType, TEnum value) where TEnum : struct
        {
            return Enum.GetName(enumType, value);
        }

        /// <summary>
        /// For a value with no named member, such as a combination of flags, Enum.GetName returns
        /// null, and UpperName then throws NullReferenceException on ToUpper.
        /// </summary>
        public static string Name(this System.Enum enumType)
        {
            return Enum.GetName(enumType.GetType(), enumType);
        }

        public static string UpperName(this System.Enum enumType)
        {
            return Enum.GetName(enumType.GetType(), enumType).ToUpper();
        }

        public static List<string> GetNames<TEnum>(bool Exeption = true) where TEnum : struct
        {
            var enumType = typeof(TEnum);

            if (!Exeption && !IsEnumType(enumType))
            {
                return null;
            }

            return Enum.GetNames(enumType).ToList();
        }

        public static List<string> GetNames(Type enumType, bool Exeption = true)
        {
            if (!Exeption && !IsEnumType(enumType))
            {
                return null;
            }

            return Enum.GetNames(enumType).ToList();
        }

        /// <summary>
        /// Maps each value in order to its own name, keeping duplicates; a value with no named
        /// member becomes a null entry.
        /// </summary>
        public static List<string> GetNames<TEnum>(List<TEnum> enumValues, bool Exeption = true)
            where TEnum : struct
        {
            Type enumType = typeof(TEnum);

            if (!Exeption && !IsEnumType(enumType))
            {
                return null;
            }


            return enumValues.Select(x => GetName(enumType, x)).ToList();
        }

        public static List<TEnum> GetValues<TEnum>(bool Exeption = true) where TEnum : struct
        {
            var enumType = typeof(TEnum);

            if (!Exeption && !IsEnumType(enumType))
            {
                return null;
            }

            return Enum.GetValues(enumType).OfType<TEnum>().ToList();
        }

        /// <summary>
        /// OfType&lt;TEnum&gt; keeps only boxed values of type TEnum, so when enumType is a
        /// different enum the list is empty.
        /// </summary>
        public static List<TEnum> GetValues<TEnum>(Type enumType, bool Exeption = true) where TEnum : struct
        {
            if (!Exeption && !IsEnumType(enumType))
            {
                return null;
            }

            return Enum.GetValues(enumType).OfType<TEnum>().ToList();
        }

        /// <summary>
        /// Equals drops every member equal to defaultValue, aliases included; for enum { None = 0,
        /// A = 1, B = 2 } the result is [A, B].
        /// </summary>
        public static List<TEnum> GetValuesWithoutDefault<TEnum>(bool Exeption = true, TEnum defaultValue = default)
            where TEnum : struct
        {
            var values = GetValues<TEnum>(Exeption);

            if (values == null)
            {
                return null;
            }

            return values.Where(x => !x.Equals(defaultValue)).ToList();
        }

        /// <summary>
        /// Checks that every member except the zero default is a key. For { None, A, B } and a
        /// dictionary holding only A, notExists is ["B"] and the result is false. With
        /// withExceptions, the first missing member throws KeyNotFoundException instead.
        /// </summary>
        public static bool ValidateEnumInDictionary<TEnum, TValue>
        (IDictionary<TEnum, TValue> dictionary, bool withExceptions, out List<string> notExists) where TEnum : struct
        {
            notExists = new List<string>();
            var list = GetValuesWithoutDefault<TEnum>();
            foreach (var item in list)
            {
                if (!dictionary.ContainsKey(item))
                {
                    var itemName = GetName(item);
                    notExists.Add(itemName);
                    if (withExceptions)
                    {
                        throw new KeyNotFoundException("Element " + itemName + " not found");
                    }
                }
            }

            return notExists.Count < 1;
        }

        /// <summary>
        /// The default member is added to the caller's excludedElements list itself, so it stays
        /// there after the call; exclusion then runs List.Contains once per member.
        /// </summary>
        public static List<TEnum> GetValuesWithout<TEnum>(List<TEnum> excludedElements, bool withoutDefault,
            bool Exeption = true)
            where TEnum : struct
        {
            if (withoutDefault)
            {
                var defaultValue = new TEnum();
                if (!excludedElements.Contains(defaultValue))
                {
                    excludedElements.Add(defaultValue);
                }
            }

            var values = GetValues<TEnum>(Exeption);
            if (values == null)
            {
                return null;
            }

            return values.Where(x => !excludedElements.Contains(x)).ToList();
        }

        public static List<string> GetNamesWithout<TEnum>(List<TEnum> excludedElements, bool withoutDefault,
            bool Exeption = true)
            where TEnum : struct
        {
            return GetValuesWithout(excludedElements, withoutDefault, Exeption).Select(x => GetName(x)).ToList();
        }

        /// <summary>
        /// Filtering compares names, not values: if defaultValue has no named member, GetName
        /// returns null and nothing is removed.
        /// </summary>
        public static List<string> GetNamesWithoutDefault<TEnum>(bool Exeption = true, TEnum defaultValue = default)
            where TEnum : struct
        {
            var enumType = typeof(TEnum);
            var names = GetNames(enumType, Exeption);

            if (names == null)
            {
                return null;
            }

            return names.Where(name => name != GetName(enumType, defaultValue)).ToList();
        }

        public static TEnum GetValue<TEnum>(string value, bool ignoreCase = true, bool Exeption = true)
            where TEnum : struct
        {
            var enumType = typeof(TEnum);

            // The pre-check follows ignoreCase, so "open" matches the member "Open" only when
            // ignoreCase is set.
            if (!Contains(enumType, value, Exeption, ignoreCase))
            {
                // An unknown name returns default(TEnum), which looks the same as a real zero
                // member; TryGetValue tells the two apart.
                return default(TEnum);
            }

            // The pre-check accepts names only, so Enum.Parse never receives numeric strings or
            // unknown names here.
            return (TEnum) Enum.Parse(enumType, value, ignoreCase);
        }

        public static bool TryGetValue<TEnum>(string value, out TEnum result, bool ignoreCase = true,
            bool Exeption = true) where TEnum : struct
        {
            var enumType = typeof(TEnum);
            result = default(TEnum);

            if (!Contains(enumType, value, Exeption, ignoreCase))
            {
                return false;
            }

            return Enum.TryParse<TEnum>(value, ignoreCase, out result);
        }

        /// <summary>
        /// With withoutDefault, the name of defaultValue is left out; for { None, A, B } the result
        /// holds A and B.
        /// </summary>
        public static List<DropdownValue> ToDropdownList<TEnum>(bool withoutDefault, TEnum defaultValue = default)
            where TEnum : struct
        {
            return (withoutDefault
                    ? GetNamesWithoutDefault<TEnum>(true, defaultValue)
                    : GetNames<TEnum>())
                .Select(x => new DropdownValue(x)).ToList();
        }

        public static List<DropdownValue> ToDropdownListWithout<TEnum>(List<TEnum> values, bool withoutDefault = true)
            where TEnum : struct
        {
            return GetNamesWithout(values, withoutDefault).Select(x => new DropdownValue(x)).ToList();
        }

        public static List<DropdownValue> ToDropdownList<TEnum>(List<TEnum> excludedElements, bool withoutDefault,
            TEnum defaultValue = default)
            where TEnum : struct
        {
            // A supplied defaultValue, possibly non-zero, joins the caller's list, and false is
            // passed on so the zero member is dropped only when it is that default. For { None,
            // Low, High } with defaultValue Low and an empty list, the result is None and High.
            if (withoutDefault && !excludedElements.Contains(defaultValue))
            {
                excludedElements.Add(defaultValue);
            }

            return GetNamesWithout(excludedElements, false).Select(x => new DropdownValue(x)).ToList();
        }

        /// <summary>
        /// Keys are member names from GetName; if two members share a value, they get the same name
        /// and ToDictionary throws ArgumentException on the duplicate key.
        /// </summary>
        public static Dictionary<string, TEnum> ToDictionary<TEnum>(bool withoutDefault, TEnum defaultValue = default)
            where TEnum : struct
        {
            return (withoutDefault ? GetValuesWithoutDefault<TEnum>(true, defaultValue) : GetValues<TEnum>())
                .ToDictionary(x => GetName(x), x => x);
        }

        public static string GetDescription<TEnum>(TEnum value) where TEnum : struct
        {
            // The value must have a named member, otherwise name is null and Type.GetField throws
            // ArgumentNullException; a member without DescriptionAttribute yields null.
            var name = GetName(value);

            var type = typeof(TEnum);
            var field = type.GetField(name);
            var attribute =
                CustomAttributeExtensions.GetCustomAttribute<DescriptionAttribute>(field);

            return attribute?.Description;
        }

        public static string Description(this System.Enum enumType)
        {
            // Looks up the field by the member's name, so it has the same named-member requirement
            // as GetDescription and returns null when no DescriptionAttribute is present.
            var name = enumType.Name();
            var type = enumType.GetType();
            var field = type.GetField(name);
            var attribute =
                CustomAttributeExtensions.GetCustomAttribute<DescriptionAttribute>(field);

            return attribute?.Description;
        }
    }
}
