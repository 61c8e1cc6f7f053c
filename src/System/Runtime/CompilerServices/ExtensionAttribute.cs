using System;

namespace System.Runtime.CompilerServices
{
    /// <summary>Allows you to write a class, module, or assembly that defines extension methods, and allows you to extend a class or interface without explicitly modifying the define of the class or interface.</summary>
    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class | AttributeTargets.Method)]
    public sealed class ExtensionAttribute : Attribute
    {
    }
}
