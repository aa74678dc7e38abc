namespace RenvoVio.Workflow.Core.Helpers
{
    /// <summary>
    /// Extension forms of the HelperEnum lookups. TEnum is only constrained to struct, as in
    /// HelperEnum, so generic code with a TEnum : struct parameter can call them too.
    /// </summary>
    public static class HelperEnumExtensions
    {
        public static string GetName<TEnum>(this TEnum value) where TEnum : struct
        {
            return HelperEnum.GetName(value);
        }

        /// <summary>
        /// An unknown or empty name gives default(TEnum), as HelperEnum.GetValue does.
        /// </summary>
        public static TEnum GetValue<TEnum>(this string value, bool ignoreCase = true) where TEnum : struct
        {
            return HelperEnum.GetValue<TEnum>(value, ignoreCase);
        }
    }
}
