using System;

namespace System.Runtime.CompilerServices
{
    // This attribute is used to represent the nullability of reference types in method signature.
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Event | AttributeTargets.Field |
                    AttributeTargets.GenericParameter | AttributeTargets.Parameter |
                    AttributeTargets.Property | AttributeTargets.ReturnValue,
                    AllowMultiple = false, Inherited = false)]
    [Microsoft.CodeAnalysis.Embedded]
    internal sealed partial class NullableAttribute : Attribute
    {
        /// <summary>
        /// A single byte gives one flag for the whole type; it is wrapped in a one-element array so
        /// both constructors fill the same field.
        /// </summary>
        public NullableAttribute(byte b)
        {
            NullableFlags = new byte[] { b };
        }

        /// <summary>
        /// The array form holds one flag per nested type position and keeps the caller's array
        /// without copying it.
        /// </summary>
        public NullableAttribute(byte[] b)
        {
            NullableFlags = b;
        }
    }
 
    // This attribute is emitted on a type definition to specify the default value of NullableAttribute
    // when it's missing on a reference type member.
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface | AttributeTargets.Delegate | AttributeTargets.Method | AttributeTargets.Struct, AllowMultiple = false, Inherited = false)]
    [Microsoft.CodeAnalysis.Embedded]
    internal sealed partial class NullableContextAttribute : Attribute
    {
        /// <summary>
        /// One byte is the default for every member in the type or method.
        /// </summary>
        public NullableContextAttribute(byte b)
        {
            Flag = b;
        }
    }
}
