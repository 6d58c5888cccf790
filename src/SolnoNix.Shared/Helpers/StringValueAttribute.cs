/*
 * Attaches a fixed text token to a member, which EnumExtensions.GetStringValue reads back.
 */
using System;

namespace SolnoNix.Shared.Helpers;

public class StringValueAttribute : Attribute
{
    public string StringValue { get; protected set; }

    public StringValueAttribute(string value)
    {
        StringValue = value;
    }
}
