/*
 * Passes key reads and text writes straight to System.Console, so console input and output can be
 * reached through the IConsole interface.
 */
using EACmd.SystemWrapper.SystemInterface;
using System;

namespace EACmd.SystemWrapper.SystemWrapper
{
    public class ConsoleWrap : IConsole
    {
        public ConsoleKeyInfo ReadKey(bool intercept)
        {
            return Console.ReadKey(intercept);
        }

        public void Write(string value)
        {
            Console.Write(value);
        }

        public void WriteLine(string value)
        {
            Console.WriteLine(value);
        }
    }
}
