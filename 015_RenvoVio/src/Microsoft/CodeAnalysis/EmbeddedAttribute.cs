/*
 * Marker attribute allowed on any target and itself marked Embedded.
 */
using System;

namespace Microsoft.CodeAnalysis
{
    [AttributeUsage(AttributeTargets.All)]
	[Embedded]
    internal sealed class EmbeddedAttribute : Attribute { }
}
