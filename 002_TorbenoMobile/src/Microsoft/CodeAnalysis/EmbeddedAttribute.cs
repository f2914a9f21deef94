/*
 * Declares an empty, sealed, internal attribute type named EmbeddedAttribute.
 */
using System;

namespace Microsoft.CodeAnalysis
{
    internal sealed class EmbeddedAttribute : Attribute
    {
    }
}
