/*
 * Runs EACmd with an empty TMPDIR of its own, where no service pipes exist. It checks the exit
 * codes for a command that needs the service, for secured commands and for malformed command
 * lines. One test parses the options and builds the command in-process without starting EACmd.
 */
using EACmd;
using EACmd.Commands;
using EACmd.Pipes;
using System.IO;
using NUnit.Framework;

namespace AlphaTests.EACmd
{
    /// <summary>
    /// EACmd's command line with no service listening (a TMPDIR of its own without the
    /// engine's pipes), as when the service is not running.
    /// </summary>
    [TestFixture]
    public class ProgramTest
    {
        private string temp;

        [OneTimeSetUp]
        public void CreateTemp() => temp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

        [OneTimeTearDown]
        public void DeleteTemp() => Directory.Delete(temp, true);

        /// <summary>
        /// Only the exit code matters here; printed output is discarded.
        /// </summary>
        private ExitCode Run(params string[] args) => EACmdProcess.Run(temp, args).Item1;

        [Test]
        public void CommandWithoutServiceReportsEngineNotReady()
        {
            // A command that needs the engine gets EngineNotReadyToProcess when nothing answers on
            // the pipes.
            Assert.That(Run("-versions"), Is.EqualTo(ExitCode.EngineNotReadyToProcess));
        }

        [TestCase("-resetnebulaid")]
        [TestCase("-uninstall")]
        public void SecuredCommandIsRefusedWhenThePasswordCannotBeVerified(string command)
        {
            // With no engine to check the password, secured commands end in AccessDenied rather
            // than EngineNotReadyToProcess.
            Assert.That(Run(command, "-password=secret"), Is.EqualTo(ExitCode.AccessDenied));
        }

        /// <summary>
        /// Each case must give InvalidArguments: no arguments at all, two commands together, a
        /// stray word, clearing and setting the proxy together, loud as a logging value,
        /// -verifypassword without -password, and -schedulediag alone.
        /// </summary>
        [TestCase]
        [TestCase("-versions", "-getmachineids")]
        [TestCase("-versions", "stray")]
        [TestCase("-proxy.clear", "-proxy.server=host")]
        [TestCase("-setlogging=loud")]
        [TestCase("-verifypassword")]
        [TestCase("-schedulediag")]
        public void InvalidCommandLineIsRejected(params string[] args)
        {
            Assert.That(Run(args), Is.EqualTo(ExitCode.InvalidArguments));
        }

        [Test]
        public void ProxyOptionsMakeOneSecuredSettingsUpdate()
        {
            // The two proxy options collapse into one command named proxy, built as a secured
            // RunUpdateProxySettingsCommand. The command is never executed, so nothing goes
            // through the PipeService.
            var options = new Program.CommandLine();
            options.Parse(new[] { "-proxy.server=host", "-proxy.port=8080" });

            var command = Program.CreateCommand(options, new PipeService());

            Assert.That(options.Commands, Is.EqualTo(new[] { "proxy" }));
            Assert.That(command, Is.TypeOf<RunUpdateProxySettingsCommand>());
            Assert.That(command.IsSecuredCommand, Is.True);
        }
    }
}
