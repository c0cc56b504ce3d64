/*
 * Stand-in for the logging library: writes each error line to standard error.
 */
using System;

namespace JALTEVIK.Utils.Logger
{
    public class Logger
    {
        public void Error(string message)
        {
            Console.Error.WriteLine(message);
        }
    }
}
