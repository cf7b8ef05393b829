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
}
