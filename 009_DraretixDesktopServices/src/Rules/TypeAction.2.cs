/*
 * Internal pair of an action type and its ActionMetadataAttribute, both fixed at construction.
 */
using System;
using Draretix.Rules;

namespace Draretix.Desktop.Services.Rules
{
    internal class TypeAction
    {
        public TypeAction(Type type, ActionMetadataAttribute action)
        {
            Type = type;
            Metadata = action;
        }

        public Type Type { get;  }
        public ActionMetadataAttribute Metadata { get;  }
    }
}
