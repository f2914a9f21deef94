using System;

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Only one per target and not inherited, so every declaration carries its own nullability
    /// data.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Event | AttributeTargets.Field | AttributeTargets.GenericParameter | AttributeTargets.Parameter | AttributeTargets.Property | AttributeTargets.ReturnValue, AllowMultiple = false, Inherited = false)]
    internal sealed class NullableAttribute : Attribute
    {
        // This attribute is used to represent the nullability of reference types. 
        public readonly byte[] NullableFlags;

        /// <summary>
        /// Constructs attribute instance representing simple nullability.
        /// </summary>
        /// <param name="nullablityFlag">0 - oblivious, 1 - not nullable, 2 - nullable</param>
        public NullableAttribute(byte nullablityFlag) 
        {
            // A single flag is kept as a one-element array so readers can always index
            // NullableFlags the same way.
            NullableFlags = new byte[] { nullablityFlag };
        }

        /// <summary>
        /// Constructs attribute instance representing complex nullability information.
        /// </summary>
        public NullableAttribute(byte[] nullablityFlags)
        {
            // The array is stored as given, so a caller that changes it afterwards also changes
            // this attribute.
            NullableFlags = nullablityFlags;
        }
    }

    /// <summary>
    /// This is one context flag for a whole scope, unlike NullableAttribute, which holds
    /// per-position flags.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Interface | AttributeTargets.Delegate, AllowMultiple = false, Inherited = false)]
    internal sealed class NullableContextAttribute : Attribute
    {
        // This attribute encodes nullability of declarations where individual reference type variations are not represented.
        public readonly byte Flag;

        /// <summary>
        /// Attribute instance is used when all declared reference type variations in the given scope are not nullable.
        /// </summary>
        public NullableContextAttribute(byte flag)
        {
            Flag = flag;
        }
    }
}
