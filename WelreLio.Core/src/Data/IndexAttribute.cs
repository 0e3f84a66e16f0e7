/*
 * Marks a property as indexed, optionally unique or case-insensitive.
 */
using System;

namespace WelreLio.Core.Data;

[AttributeUsage(AttributeTargets.Property)]
public sealed class IndexAttribute : Attribute
{
    public bool IsUnique { get; set; } = false;
    public bool IsNoCase { get; set; } = false;
}
