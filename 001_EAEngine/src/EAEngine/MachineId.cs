using EACommon.Security;
using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using log4net;

namespace EAEngine
{
    /// <summary>
    /// Reads the machine identifier from the native library matching the process architecture,
    /// after checking its signature.
    /// </summary>
    internal class MachineId
    {
        private IEAEngineInternal _engineInternal;
        private static readonly ILog log = LogManager.GetLogger("MachineId");

        // Import Unmanaged code
        [DllImport("mbcut.dll", EntryPoint = "GetUniqueMachineId", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        private static extern uint GetUniqueMachineId_64(StringBuilder sbBuffer, uint uSize);

        /// <summary>
        /// 32-bit processes load this library; the 64-bit import uses mbcut.dll. Both share the
        /// same entry point.
        /// </summary>
        [DllImport("mbcut32.dll", EntryPoint = "GetUniqueMachineId", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        private static extern uint GetUniqueMachineId_32(StringBuilder sbBuffer, uint uSize);

        internal MachineId(IEAEngineInternal engineInternal)
        {
            _engineInternal = engineInternal;

            // The library is looked up in the application's base folder, where the runtime loads
            // it from, not the current directory.
            var curDirectory = AppDomain.CurrentDomain.BaseDirectory;

            var fileVerifier = new FileVerifier();

            string fileName = @"mbcut.dll";

            if (_engineInternal.ProcessArchitecture == Architecture.X86)
            {
                fileName = @"mbcut32.dll";
            }

            // Verify digital signature
            try
            {
                fileVerifier.SOLSALIXVerify(Path.Combine(curDirectory, fileName));
            }
            catch (Exception e)
            {
                log.Error(string.Format("mbcut is not digitally signed.", e));
                // Rethrown so the object is never built when the signature check fails.
                throw;
            }
        }

        public string GetMachineID()
        {
            // Allocate a new buffer of 80 to receive the data
            var sbBuffer = new StringBuilder(80);

            try
            {
                uint uiDataLength;
                string uniqueMachineId;

                if (_engineInternal.ProcessArchitecture == Architecture.X86)
                {
                    // The buffer capacity is passed as the size limit, so the native side may
                    // write at most 80 characters.
                    uiDataLength = GetUniqueMachineId_32(sbBuffer, Convert.ToUInt32(sbBuffer.Capacity)); // careful of overflow, convention Clr 4
                }
                else
                {
                    uiDataLength = GetUniqueMachineId_64(sbBuffer, Convert.ToUInt32(sbBuffer.Capacity)); // careful of overflow, convention Clr 4
                }

                // Ensure proper allocation of string buffer
                if (uiDataLength != 80)
                {
                    // Any returned length other than 80 is treated as a failure, even one that is
                    // shorter but valid.
                    throw (new ApplicationException(@"Error occured, the buffer has not been properly allocated"));
                }

                // Get the unique machine ID from the buffered data
                uniqueMachineId = sbBuffer.ToString();


                if (string.IsNullOrEmpty(uniqueMachineId))
                {
                    throw new Exception("Buffer data is empty, could not read unique machine ID.");
                }

                // Values of 40 characters or fewer are returned whole, minus trailing whitespace;
                // longer ones are cut to 40 first. Example: an 80-character result yields its
                // first 40, then trailing spaces are trimmed.
                if (uniqueMachineId.Length <= 40) //40-char limitation in v5 WS
                {
                    return uniqueMachineId.TrimEnd(); //just return - no extra chars
                }

                if (uniqueMachineId.Length > 40)
                {
                    return uniqueMachineId.Substring(0, 40).TrimEnd();
                }

                return uniqueMachineId.Substring(0, 40).TrimEnd();
            }
            catch (Exception exc)
            {
                // Logged and rethrown, so callers still see the original exception.
                log.Error(string.Format("Error in getting unique machine identification string: {0}", exc));
                throw;
            }
        }
    }
}
