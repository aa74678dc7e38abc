/*
 * Declares the attribute types the C# compiler expects for required members, so the required
 * properties here compile without framework support.
 */
using System;

namespace System.Diagnostics.CodeAnalysis
{
    public class SetsRequiredMembersAttribute : Attribute
    {
    }
}

namespace System.Runtime.CompilerServices
{
    public class RequiredMemberAttribute : Attribute
    {
    }

    public class CompilerFeatureRequiredAttribute : Attribute
    {
        public CompilerFeatureRequiredAttribute(string name)
        {
        }
    }
}
