namespace System.Runtime.CompilerServices
{
    using System;

    /// <summary>
    /// Allows extension methods to be declared without a reference to System.Core.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class | AttributeTargets.Method)]
    public sealed class ExtensionAttribute : Attribute {
        public ExtensionAttribute() {
        }
    }
}
