/*
 * Exposes the log4net threshold level as one read-write property.
 */
using log4net.Core;

namespace EAEngine.Configuration
{
    interface IEALoggingConfiguration
    {
        Level LogLevel { get; set; }
    }
}
