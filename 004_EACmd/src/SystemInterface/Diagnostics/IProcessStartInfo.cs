/*
 * Interface over ProcessStartInfo. The Initialize overloads set up an empty instance, one with a
 * file name, one with a file name and arguments, or one wrapping a given instance. The properties
 * mirror those of ProcessStartInfo.
 */
using System.Diagnostics;

namespace SystemInterface.Diagnostics
{
    public interface IProcessStartInfo
    {
        void Initialize();

        void Initialize(string fileName);

        void Initialize(string fileName, string arguments);

        void Initialize(ProcessStartInfo processStartInfo);

        string Arguments { get; set; }

        string FileName { get; set; }

        ProcessStartInfo ProcessStartInfoInstance { get; }

        bool UseShellExecute { get; set; }

        bool RedirectStandardOutput { get; set; }

        string WorkingDirectory { get; set; }
    }
}
