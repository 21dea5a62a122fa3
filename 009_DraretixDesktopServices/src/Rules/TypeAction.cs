/*
 * Links an action type to the ActionMetadataAttribute describing it.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Draretix.Rules;

namespace Draretix.Desktop.Services.Rules;

internal class TypeAction
{
    public TypeAction(Type type, Draretix.Rules.ActionMetadataAttribute action)
    {
        Type = type;
        Metadata = action;
    }

    public Type Type { get;  }

    public ActionMetadataAttribute Metadata { get; }
}
