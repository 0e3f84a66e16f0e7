using System.Reflection;

namespace Venus;

/// <summary>
/// Gives a command type its id by attribute instead of a static constructor; the command manager
/// (and <see cref="CommandBase.GetId"/>) copy it into <see cref="CommandBase.Ids"/>.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class RegisterCommandAttribute : Attribute
{
    public RegisterCommandAttribute(Type commandType, string commandId)
    {
        CommandType = commandType;
        CommandId = commandId;
    }

    public Type CommandType { get; }

    public string CommandId { get; }

    /// <summary>Adds the id declared on the type, if any, to CommandBase.Ids.</summary>
    public static void Register(Type type)
    {
        if (type.GetCustomAttribute<RegisterCommandAttribute>() is { } attribute)
        {
            CommandBase.Ids[attribute.CommandType] = attribute.CommandId;
        }
    }
}
