/*
 * Writes text to the console behind an HH:mm:ss timestamp, only when display is true.
 */
using System;

namespace InstantSoftphone
{
    // The intercom's debug shell.
    public class ConnectionDebug
    {
        public void putText(string text, bool display)
        {
            if (display)
            {
                Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + text);
            }
        }
    }
}
