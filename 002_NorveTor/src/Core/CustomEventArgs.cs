/*
 * Event arguments that carry a CustomEventPool.CustomEventUtility instance, set after
 * construction.
 */
using System;

namespace NorveTor.Core
{
    public class CustomEventArgs : EventArgs
    {
        public CustomEventPool.CustomEventUtility utility { get; set; }

        public CustomEventArgs()
        { }
    }
}
