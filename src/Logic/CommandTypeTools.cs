/*
 * Returns 512 as the expected reply length after CommandGetEvent and 8 after any other sent
 * command.
 */
using Pelnenia.Moneterka.Properties;

namespace Pelnenia.Moneterka.Logic
{
    public class CommandTypeTools
    {

        public static int ExpectedResponseLength(CommandTypeSent sent)
        {
            if (sent == CommandTypeSent.CommandGetEvent)
                return 512;
            return 8;
        }
    }
}
