namespace WelreLio.Core.Data;

/// <summary>
/// Asks for an index over several columns of the entity's table (see SchemaVerificationLogic).
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class CompositeIndexAttribute(params string[] columns) : Attribute
{
    public string[] Columns { get; } = columns;
}
