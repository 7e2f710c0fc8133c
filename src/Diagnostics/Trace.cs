/*
 * Writes method trace lines for one component through System.Diagnostics.Trace, with
 * "component.name" as the category; every overload ends in the single-argument WriteLine, which
 * drops output unless tracing was enabled at construction.
 */
namespace Dalie64.Diagnostics
{
    /// <summary>
    /// Method trace of one component, written through System.Diagnostics
    /// </summary>
    public class Trace
    {
        private readonly string mPrefix;
        private readonly bool mEnabled;

        public Trace(string theComponent, string theName, bool isEnabled)
        {
            mPrefix = theComponent + "." + theName;
            mEnabled = isEnabled;
        }

        public void Enter(string theMethod)
        {
            WriteLine(theMethod, "enter");
        }

        public void Leave(string theMethod)
        {
            WriteLine(theMethod, "leave");
        }

        public void WriteLine(string theMessage)
        {
            // The flag is fixed at construction, so tracing cannot be switched on later for this
            // instance.
            if (mEnabled)
                System.Diagnostics.Trace.WriteLine(theMessage, mPrefix);
        }

        public void WriteLine(string theMethod, string theFormat, params object[] theArgs)
        {
            // Example: WriteLine("Load", "{0} items", 3) writes "Load: 3 items", and Enter("Load")
            // writes "Load: enter".
            WriteLine(theMethod + ": " + string.Format(theFormat, theArgs));
        }
    }
}
