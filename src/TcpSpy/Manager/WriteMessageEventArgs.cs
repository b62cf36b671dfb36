/*
 * Carries one text message to event handlers; it is set once and read-only afterwards.
 */
using System;

namespace Daldevel.TcpSpy.Manager
{
    public class WriteMessageEventArgs : EventArgs
    {
        public WriteMessageEventArgs(string aMessage)
        {
            Message = aMessage;
        }

        public string Message { get; private set; }
    }
}
