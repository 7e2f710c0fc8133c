using System;

namespace Dalie64.DcaApp
{
    /// <summary>
    /// Runs actions that change bound collections. Without a UI dispatcher the action runs at once, on the
    /// calling thread, before DoInvoke returns.
    /// </summary>
    public static class UIAction
    {
        public static void DoInvoke(Action action)
        {
            action();
        }
    }
}
