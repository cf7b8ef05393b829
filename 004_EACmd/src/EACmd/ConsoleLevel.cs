using EACmd.Commands;
using EACmd.DataContract;
using EACmd.SystemWrapper.SystemInterface;
using log4net;
using EAEngine.Http;
using EACmd.Commands.Interface;
using System.Security.Principal;

namespace EACmd
{
    /// <summary>
    /// None, Default or Force decides whether a message also goes to the console.
    /// </summary>
    public enum ConsoleLevel { None, Default, Force }    

    public static class ConsoleLevelExtensions
    {
        /// <summary>
        /// None never writes, Force always does, Default unless EACmd runs quiet.
        /// </summary>
        public static bool ShouldAllowToConsole(this ConsoleLevel consoleLevel)
        {
            return consoleLevel == ConsoleLevel.Force || (consoleLevel == ConsoleLevel.Default && !Program.Quiet);
        }
    }
}
