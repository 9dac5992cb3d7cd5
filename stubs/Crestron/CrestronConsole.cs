// Stand-in for Crestron.SimplSharp.CrestronConsole of the Crestron host SDK. There is no control
// system here: lines go to standard output and control-system commands get no answer.
using System;

namespace Crestron.SimplSharp
{
    public static class CrestronConsole
    {
        public static void PrintLine(string message)
        {
            Console.WriteLine(message);
        }

        public static bool SendControlSystemCommand(string command, ref string response)
        {
            response = string.Empty;
            return false;
        }
    }
}
