/*
 * Runs one step so that an exception from it is logged with the step's label instead of escaping,
 * and the caller's next step still runs. Used for the unload steps and inside per-frame hooks.
 */
using System;
using TerraSharp.Core;

namespace TerraSharp.Patches;

internal static class Guard
{
    public static void Run(string label, Action action)
    {
        try
        {
            action();
        }
        catch (Exception exception)
        {
            Log.Error(label, exception);
        }
    }
}
