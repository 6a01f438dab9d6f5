/*
 * Passes log text to static-event subscribers as the sender; with none subscribed, it is dropped.
 */
using System;

namespace Pelnenia.Moneterka.Logic
{
    public class Logger
    {
        public static event EventHandler OnLogMessage;
        public static void LogMessage(string message)
        {
            if (OnLogMessage != null) OnLogMessage(message, EventArgs.Empty);
        }
    }
}
