using System;

namespace Microsoft.CodeAnalysis
{
#if COMPILER_ATTRIBUTES_PUBLIC
    public
#else
    internal
#endif
    sealed class EmbeddedAttribute : Attribute
    {
    }
}
