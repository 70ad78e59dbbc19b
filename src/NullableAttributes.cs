using System;

#nullable enable

namespace System.Diagnostics
{
    /// <summary>Indicates that a method is omitted from stack traces.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    internal class StackTraceHiddenAttribute : Attribute
    {
        /// <summary>Initializes a new instance of the attribute.</summary>
        public StackTraceHiddenAttribute()
        {
        }
    }
}

namespace System.Diagnostics.CodeAnalysis
{
    /// <summary>Indicates that a method never returns.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    internal class DoesNotReturnAttribute : Attribute
    {
        /// <summary>Initializes a new instance of the attribute.</summary>
        public DoesNotReturnAttribute()
        {
        }
    }

    /// <summary>Indicates that a parameter is not null when the method returns the specified value.</summary>
    [AttributeUsage(AttributeTargets.Parameter, Inherited = false)]
    internal class NotNullWhenAttribute : Attribute
    {
        /// <summary>Initializes the attribute with the specified return value condition.</summary>
        /// <param name="returnValue">The return value for which the associated parameter is not null.</param>
        public NotNullWhenAttribute(bool returnValue) => this.ReturnValue = returnValue;

        /// <summary>Gets the return value condition.</summary>
        public bool ReturnValue { get; }
    }
}
