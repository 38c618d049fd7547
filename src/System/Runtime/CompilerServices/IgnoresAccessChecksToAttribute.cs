/*
 * Declares a repeatable assembly-level attribute whose constructor accepts an assembly name but
 * stores nothing.
 */
using System;
using System.Runtime.CompilerServices;

namespace System.Runtime.CompilerServices;

[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
internal sealed class IgnoresAccessChecksToAttribute : Attribute
{
    public IgnoresAccessChecksToAttribute(string assemblyName) { }
}
