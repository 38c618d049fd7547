/*
 * Declares an empty internal sealed attribute with no AttributeUsage restriction.
 */
namespace Microsoft.CodeAnalysis
{
    internal sealed class EmbeddedAttribute : global::System.Attribute { }
}
