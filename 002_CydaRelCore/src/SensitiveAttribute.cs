/*
 * Marks a property with the kinds of sensitive information it holds, one attribute per property.
 */
namespace CydaRel.Core;

/// <summary>
/// 标在敏感属性上，列出它属于哪几类敏感信息。
/// </summary>
[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
public sealed class SensitiveAttribute : Attribute
{
    public SensitiveAttribute(params SensitiveKind[] kinds) { Kinds = kinds; }

    public IReadOnlyList<SensitiveKind> Kinds { get; }
}
