/*
 * Reads the text attributes attached to enum members, using reflection on the member's field.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Reflection;

namespace SolnoNix.Shared.Helpers;

public static class EnumExtensions
{
    public static string? GetStringValue(this Enum value)
    {
        // The lookup goes by the value's name. An undefined value such as (RoleType)99 has the
        // name "99", matches no field and returns null.
        FieldInfo? field = value.GetType().GetField(value.ToString());
        if (field == null)
        {
            return null;
        }
        StringValueAttribute[] attributes = (StringValueAttribute[])field.GetCustomAttributes(typeof(StringValueAttribute), false);
        return attributes.Length == 0 ? null : attributes[0].StringValue;
    }

    public static string GetDisplayName(this Enum value)
    {
        string name = value.ToString();
        // Falls back to the plain member name when no Display name is set.
        return value.GetType().GetField(name)?.GetCustomAttribute<DisplayAttribute>()?.Name ?? name;
    }
}
