/*
 * Writes one component's diagnostic lines to System.Diagnostics.Trace. The prefix and the on/off
 * switch are fixed in the constructor. Every overload, and Enter and Leave, ends in
 * WriteLine(string), the only place where the switch is checked.
 */
using System;

namespace Dalie64.Diagnostics
{
    /// <summary>
    /// Diagnostic output of one component, written to System.Diagnostics.Trace as "[area] component: text".
    /// </summary>
    public class Trace
    {
        #region Fields

        private readonly string mPrefix;
        private readonly bool mIsEnabled;

        #endregion

        public Trace(string theArea, string theComponent, bool isEnabled)
        {
            // For example, new Trace("DCA", "Main", true) gives the prefix "[DCA] Main: ".
            mPrefix = string.Format("[{0}] {1}: ", theArea, theComponent);
            mIsEnabled = isEnabled;
        }

        #region Public Methods

        public void WriteLine(string theText)
        {
            if (mIsEnabled)
            {
                System.Diagnostics.Trace.WriteLine(mPrefix + theText);
            }
        }

        /// <summary>
        /// The text is formatted before the switch is checked, so it is built even when tracing is
        /// off. For example, WriteLine("Load", "{0} rows", 3) writes "[area] component: Load: 3
        /// rows".
        /// </summary>
        public void WriteLine(string theMethod, string theFormat, params object[] theArgs)
        {
            WriteLine(theMethod + ": " + string.Format(theFormat, theArgs));
        }

        /// <summary>
        /// Enter writes "&gt; " and Leave writes "&lt; " before the method name, marking where a
        /// method starts and ends in the trace.
        /// </summary>
        public void Enter(string theMethod)
        {
            WriteLine("> " + theMethod);
        }

        public void Leave(string theMethod)
        {
            WriteLine("< " + theMethod);
        }

        #endregion
    }
}
