using System;

// ReSharper disable once CheckNamespace

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Class
                    | AttributeTargets.Event
                    | AttributeTargets.Field
                    | AttributeTargets.GenericParameter
                    | AttributeTargets.Parameter
                    | AttributeTargets.Property
                    | AttributeTargets.ReturnValue,
                    AllowMultiple = false,
                    Inherited = false)]

#if COMPILER_ATTRIBUTES_PUBLIC
    public
#else
    internal
#endif
    sealed class NullableAttribute : Attribute
    {
        public readonly byte[] NullableFlags;

        public NullableAttribute(byte c)
        {
            NullableFlags = new byte[] { c };
        }

        public NullableAttribute(byte[] c)
        {
            NullableFlags = c;
        }
    }

    [AttributeUsage(AttributeTargets.Class
                    | AttributeTargets.Struct
                    | AttributeTargets.Delegate
                    | AttributeTargets.Method
                    | AttributeTargets.Interface,
                    AllowMultiple = false,
                    Inherited = false)]
  #if COMPILER_ATTRIBUTES_PUBLIC
    public
#else
    internal
#endif
    sealed class NullableContextAttribute : Attribute
    {
        public readonly byte Flag;
        public NullableContextAttribute(byte c)
        {
            Flag = c;
        }
    }
}
