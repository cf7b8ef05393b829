/*
 * Answers queries over a fixed array of command-line arguments, accepting both "-name value" pairs
 * and "-name=value" forms with case-insensitive name matching. GetArgValue is the shared lookup,
 * and ToString reuses it to find password values so it can print the arguments with those values
 * masked.
 */
using System;
using System.Linq;
using EAControllerDomain;

namespace EACommon.Utils
{
    /// <summary>
    /// Deriving from MarshalByRefObject lets instances be used across application domain boundaries
    /// through a proxy rather than by copy.
    /// </summary>
    public class CmdLineParser : MarshalByRefObject, ISettingsParser
    {
        private string[] args { get; }
        private CmdLineParser() { }

        public CmdLineParser(string[] cmdLineArgs)
        {
            args = cmdLineArgs;
        }

        public string[] Settings => args;

        public bool Exists(string arg)
        {
            return args.Any(a => a.Equals(arg, StringComparison.OrdinalIgnoreCase));
        }

        public bool ExistsWithAssignment(string arg)
        {
            string argAssignment = arg + "=";
            return args.Any(a => a.StartsWith(argAssignment, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// An exact name match takes priority: the value is the next array element even if that is
        /// another switch, and null if the name is last. Otherwise the first "-name=" entry is
        /// split once on '=', so "-key=a=b" gives "a=b". Returns null when neither form is present.
        /// </summary>
        public string GetArgValue(string arg)
        {
            string value = null;
            string theArg = args.Where(a => a.Equals(arg, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
            if (!string.IsNullOrEmpty(theArg))
            {
                int index = Array.IndexOf(args, theArg);
                if (args.Length > index + 1)
                {
                    value = args[index + 1];
                }
            }
            else
            {
                string argAssignment = arg + "=";
                theArg = args.Where(a => a.StartsWith(argAssignment, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                if (!string.IsNullOrEmpty(theArg))
                {
                    string[] keyValue = theArg.Split(new char[] { '=' }, 2);
                    if (keyValue.Length == 2)
                    {
                        value = keyValue[1];
                    }
                }
            }

            return value;
        }

        public override string ToString()
        {
            // Both passwords are resolved first so that, when neither is present, the arguments
            // are printed unchanged.
            string password = GetArgValue(@"-password");
            string tpPassword = GetArgValue(@"-TamperProtectionPassword");
            if (string.IsNullOrEmpty(password) && string.IsNullOrEmpty(tpPassword))
            {
                return string.Join(" ", args);
            }

            // Works on a copy so the stored args array is never modified.
            string[] sanitizedArgs = new string[args.Length];
            Array.Copy(args, sanitizedArgs, args.Length);
            // Any argument whose whole text equals a password value is masked using case-sensitive
            // comparison, which covers the value after a bare switch. The "-name=value" form is
            // matched case-insensitively. For example, "-password s3" prints as "-password **
            // redacted **".
            for (int i = 0; i < sanitizedArgs.Length; i++)
            {
                string arg = sanitizedArgs[i];
                if (!string.IsNullOrEmpty(password))
                {
                    if (arg.Equals(password))
                    {
                        sanitizedArgs[i] = @"** redacted **";
                    }
                    else if (arg.Equals(@"-password=" + password, StringComparison.OrdinalIgnoreCase))
                    {
                        sanitizedArgs[i] = @"-password=** redacted **";
                    }
                }
                if (!string.IsNullOrEmpty(tpPassword))
                {
                    if (arg.Equals(tpPassword))
                    {
                        sanitizedArgs[i] = @"** redacted **";
                    }
                    else if (arg.Equals(@"-TamperProtectionPassword=" + tpPassword, StringComparison.OrdinalIgnoreCase))
                    {
                        sanitizedArgs[i] = @"-TamperProtectionPassword=** redacted **";
                    }
                }
            }

            return string.Join(" ", sanitizedArgs);
        }
    }
}
