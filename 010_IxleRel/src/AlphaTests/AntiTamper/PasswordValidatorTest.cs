/*
 * Runs each command line in the table through PasswordValidator.VerifyPasswordCommandLine with a
 * FakeCrypt whose check succeeds only when the extracted text equals the expected password
 * exactly. Each case therefore tests only how the password is cut out of the command line.
 * determineTestResult then turns the expected and actual results into a pass or a failure with a
 * message.
 */
using IxleRel.AntiTamper;
using IxleRel.Utils;
using NUnit.Framework;

namespace AlphaTests.AntiTamper
{
    [TestFixture]
    public class PasswordValidatorTest
    {
        /// <summary>
        ///  Tests the VerifyPasswordCommandLine method. Could not use [inlinestyle] due to the quotation marks present in some of the parameters
        /// </summary>
        /// <param name="commandLine">simulates a command line</param>
        /// <param name="password">simulates the password stored for an endpoint agent</param>
        /// <param name="response">simulates a true/false response depending on the different scenarios</param>
        [Test]
        [TestCase(@"\msiexec.exe /uP * {4707FBC3-113C-4E23-ABE7-A4336ADE45E3} /i /uPassword=""paSs word4""", "paSs word4", true)] // List of test cases goes here
        [TestCase("Password=\"p@$$w0rd\"   f6f4805f-ff22-4e0f-8a88-6b455a2734b5", "$F!4E5A", false)]
        [TestCase("Password=\"p@$$w0rd\"   f6f4805f-ff22-4e0f-8a88-6b455a2734b5", "p@$$w0rd", true)]
        [TestCase(@"""C:\ProgramData\Draberia Endpoint Agent\BRAVETO\2.0.0.38\IxleRel\EndpointAgent.exe"" password= P@?SWoRD /quiet", "P@?SWoRD", true)]
        [TestCase(@"""C:\ProgramData\Draberia Endpoint Agent\BRAVETO\2.0.0.38\IxleRel\EndpointAgent.exe"" password= P@?,,%#SWoRD /quiet", "P@?,,%#SWoRD", true)]
        [TestCase("Password=\"$toring cors5\"", "$toring cors5", true)]
        [TestCase("password=", "$K0rnb3ll1", false)]
        [TestCase("password='$K0rnb3ll1'", "$K0rnb3ll1", false)]
        [TestCase(@"d:\Windows\SysWOW64\MsiExec.exe -Embedding 290D2185C401B472AA67325EFEB4D428", "$K0rnb3ll1", false)] // Make sure null pointer exceptions aren't being hit
        public void TestPsswProcessCmdlineVerification(string commandLine, string password, bool response)
        {
            // FakeCrypt ignores its hash argument, so the outcome depends only on the text the
            // validator extracts from the command line.
            IBCrypt crypt = new FakeCrypt(password);
            string accountToken = "ACCOUNT_TOKEN_PLACEHOLDER";
            PasswordValidator vald = new PasswordValidator(string.Empty, accountToken, crypt);
            bool result = vald.VerifyPasswordCommandLine(commandLine);
            determineTestResult(response, result);
        }

        private static void determineTestResult(bool response, bool result)
        {
            if (response == result && result == true)
            {
                Assert.Pass("Test successfully verified the password");
            }
            else if (response == result && result == false)
            {
                Assert.Pass("The password was not verified");
            }
            else if (response != result && result == false)
            {
                Assert.Fail("The password was not verified correctly");
            }
            else if (response != result && result == true)
            {
                Assert.Fail("A false positive occurred");
            }
            else
            {
                Assert.Fail("The response was not captured correctly");
            }
        }

        /// <summary>
        /// The comparison is ordinal and case-sensitive, so a case such as paSs word4 passes only
        /// if the validator keeps the original casing.
        /// </summary>
        private class FakeCrypt : IBCrypt
        {
            private readonly string _expectedPlain;

            public FakeCrypt(string expectedPlain)
            {
                _expectedPlain = expectedPlain;
            }
            public bool Verify(string text, string hash)
            {
                return text == _expectedPlain;
            }
        }
    }
}
