using System.Diagnostics;
using SystemInterface.Diagnostics;

namespace SystemWrapper.Diagnostics
{
    /// <summary>
    /// Wrapping <see cref="System.Diagnostics.ProcessStartInfo"/>.
    /// </summary>
    public class ProcessStartInfoWrap : IProcessStartInfo
    {
        /// <summary>
        /// Initializes a new instance of the
        /// <see cref="SystemWrapper.Diagnostics.ProcessStartInfoWrap" />
        /// class.
        /// </summary>
        public ProcessStartInfoWrap()
        {
            // Constructors delegate to the Initialize overloads so an existing wrapper can later
            // be pointed at new settings.
            Initialize();
        }

        /// <summary>
        /// Initializes from new instance of the
        /// <see cref="SystemWrapper.Diagnostics.ProcessStartInfoWrap" />
        /// class.
        /// </summary>
        public void Initialize()
        {
            // Replaces the wrapped instance, discarding any settings made through this wrapper
            // before.
            ProcessStartInfoInstance = new ProcessStartInfo();
        }

        /// <summary>
        /// Initializes a new instance of the
        /// <see cref="SystemWrapper.Diagnostics.ProcessStartInfoWrap" />
        /// class from file.
        /// </summary>
        /// <param name="fileName">File name.</param>
        public ProcessStartInfoWrap(string fileName)
        {
            Initialize(fileName);
        }

        /// <summary>
        /// Initializes from new instance of the
        /// <see cref="SystemWrapper.Diagnostics.ProcessStartInfoWrap" />
        /// class from file.
        /// </summary>
        /// <param name="fileName">File name.</param>
        public void Initialize(string fileName)
        {
            // ProcessStartInfo(fileName) leaves Arguments empty.
            ProcessStartInfoInstance = new ProcessStartInfo(fileName);
        }

        /// <summary>
        /// Initializes a new instance of the
        /// <see cref="SystemWrapper.Diagnostics.ProcessStartInfoWrap" />
        /// class from file and arguments.
        /// </summary>
        /// <param name="fileName">File name.</param>
        /// <param name="arguments">Arguments.</param>
        public ProcessStartInfoWrap(string fileName, string arguments)
        {
            Initialize(fileName, arguments);
        }

        /// <summary>
        /// Initializes from new instance of the
        /// <see cref="SystemWrapper.Diagnostics.ProcessStartInfoWrap" />
        /// class from file and arguments.
        /// </summary>
        /// <param name="fileName">File name.</param>
        /// <param name="arguments">Arguments.</param>
        public void Initialize(string fileName, string arguments)
        {
            ProcessStartInfoInstance = new ProcessStartInfo(fileName, arguments);
        }

        /// <summary>
        /// Initializes a new instance of the
        /// <see cref="SystemWrapper.Diagnostics.ProcessStartInfoWrap" />
        /// class from <see cref="System.Diagnostics.ProcessStartInfo"/>.
        /// </summary>
        /// <param name="processStartInfo">Process start info.</param>
        public ProcessStartInfoWrap(ProcessStartInfo processStartInfo)
        {
            Initialize(processStartInfo);
        }

        /// <summary>
        /// Initializes from new instance of the
        /// <see cref="SystemWrapper.Diagnostics.ProcessStartInfoWrap" />
        /// class from <see cref="System.Diagnostics.ProcessStartInfo"/>.
        /// </summary>
        /// <param name="processStartInfo">Process start info.</param>
        public void Initialize(ProcessStartInfo processStartInfo)
        {
            // The given instance is stored, not copied. Changes made through the wrapper show up
            // in the caller's object and the other way round. A null instance makes every later
            // property access throw.
            ProcessStartInfoInstance = processStartInfo;
        }

        /// <summary>
        /// Gets or sets the arguments.
        /// </summary>
        /// <value>The arguments.</value>
        public string Arguments
        {
            // All properties forward straight to the wrapped ProcessStartInfo and keep no state of
            // their own.
            get { return ProcessStartInfoInstance.Arguments; }
            set { ProcessStartInfoInstance.Arguments = value; }
        }

        /// <summary>
        /// Gets or sets the name of the file.
        /// </summary>
        /// <value>The name of the file.</value>
        public string FileName
        {
            get { return ProcessStartInfoInstance.FileName; }
            set { ProcessStartInfoInstance.FileName = value; }
        }

        /// <summary>
        /// Gets the process start info instance.
        /// </summary>
        /// <value>The process start info instance.</value>
        public ProcessStartInfo ProcessStartInfoInstance { get; internal set; }

        /// <summary>
        /// Gets or sets a value indicating whether [use shell execute].
        /// </summary>
        /// <value><c>true</c> if [use shell execute]; otherwise, <c>false</c>.</value>
        public bool UseShellExecute
        {
            get { return ProcessStartInfoInstance.UseShellExecute; }
            set { ProcessStartInfoInstance.UseShellExecute = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [redirect standard output].
        /// </summary>
        /// <value><c>true</c> if [redirect standard output]; otherwise, <c>false</c>.</value>
        public bool RedirectStandardOutput
        {
            get { return ProcessStartInfoInstance.RedirectStandardOutput; }
            // Redirecting standard output only works when UseShellExecute is false; otherwise
            // Process.Start throws.
            set { ProcessStartInfoInstance.RedirectStandardOutput = value; }
        }

        /// <summary>
        /// Gets or sets the working directory.
        /// </summary>
        /// <value>The working directory.</value>
        public string WorkingDirectory
        {
            get { return ProcessStartInfoInstance.WorkingDirectory; }
            set { ProcessStartInfoInstance.WorkingDirectory = value; }
        }
    }
}
