/*
 * Loads log4net settings from a file and exposes the level, rolling backup count and maximum file
 * size. The size is a string in log4net's form, such as "10MB".
 */
using EAEngine.Utils;
using log4net.Core;

namespace EAEngine.Configuration
{
    interface ILog4netConfiguration
    {
        void Initialize(string configFilePath);
        Level LogLevel { get; set; }
        int MaxSizeRollBackups { get; set; }
        string MaximumFileSize { get; set; }
    }
}
