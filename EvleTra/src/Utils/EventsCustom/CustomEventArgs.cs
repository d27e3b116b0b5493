using System;
using System.Collections.Generic;

namespace EvleTra.Utils.EventsCustom;

/// <summary>
/// Data a command prepares for the handler that runs after the command has ended.
/// </summary>
public class CustomEventArgs : EventArgs
{
    public CustomEventArgs(Dictionary<int, object> args)
    {
        Args = args;
    }

    public Dictionary<int, object> Args { get; }
}
