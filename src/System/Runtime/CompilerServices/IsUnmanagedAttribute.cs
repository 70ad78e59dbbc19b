using System;

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Indicates that a type parameter has the `unmanaged` constraint
    /// </summary>
#if COMPILER_ATTRIBUTES_PUBLIC
    public
#else
    internal
#endif
    sealed class IsUnmanagedAttribute : Attribute
    {
    }
}
