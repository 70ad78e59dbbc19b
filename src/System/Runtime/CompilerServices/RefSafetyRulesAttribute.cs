using System;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
    #if COMPILER_ATTRIBUTES_PUBLIC
    public
   #else
    internal
    #endif
    sealed class RefSafetyRulesAttribute : Attribute
    {
        public readonly int Version;

        public RefSafetyRulesAttribute(int c)
        {
            this.Version = c;
        }
    }
}
