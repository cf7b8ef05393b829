/*
 * Console abstraction for reading a key, optionally without echoing it, and for writing text.
 */
using System;

namespace EACmd.SystemWrapper.SystemInterface
{
    public interface IConsole
    {        
        ConsoleKeyInfo ReadKey(bool intercept);
        void Write(string value);
        void WriteLine(string value);
    }
}
