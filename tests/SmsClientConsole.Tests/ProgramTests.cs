/*
 * Runs the built program in a fresh temporary folder that holds the settings the test writes. It
 * then checks three things: the console output, the lines the shared gateway printed, and the
 * files the program wrote under Logs. Each test starts from the valid settings in Settings,
 * changes one value, and runs them through RunProgram. RunProgram answers the closing key prompt
 * and deletes the folder afterward.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using Xunit;

namespace SmsClientConsole.Tests
{
    /// <summary>
    /// Runs the built program as its users do: in a folder holding the appsettings.json that the
    /// test writes, in a terminal (util-linux script) that is given a key for the final ReadKey,
    /// against the gateway stand-in.
    /// </summary>
    public class ProgramTests : IClassFixture<GatewayFixture>
    {
        private readonly GatewayFixture _gateway;

        public ProgramTests(GatewayFixture gateway)
        {
            _gateway = gateway;
        }

        private record Run(string Dir, string Output, string Log, int ExitCode);

        /// <summary>
        /// Valid baseline settings. The expected gateway text shows that the {unknown} placeholder
        /// comes out empty and that the mobile number gains a 91 prefix, so 9876543210 is sent as
        /// 919876543210.
        /// </summary>
        private JsonObject Settings() => new()
        {
            ["SmsSettings"] = new JsonObject
            {
                ["ApiUrl"] = $"http://localhost:{_gateway.Port}/sendsms",
                ["Usr"] = GatewayFixture.User,
                ["Pswd"] = GatewayFixture.Password,
                ["Sender"] = "TESTER",
                ["Dcode"] = "DC7",
                ["IntFlag"] = 1,
                ["MsgType"] = "U",
                ["Alert"] = 0,
                ["MessageTemplate"] = "Code {otp}: {message} {unknown}",
            },
            ["MessageData"] = new JsonObject
            {
                ["MobileNumber"] = "9876543210",
                ["Message"] = "Hello there",
                ["OTP"] = "7731",
            },
        };

        private static Run RunProgram(JsonObject settings)
        {
            var dir = Directory.CreateTempSubdirectory("sms-client-").FullName;
            if (settings != null)
            {
                File.WriteAllText(Path.Combine(dir, "appsettings.json"), settings.ToJsonString());
            }

            var program = typeof(SmsConfig).Assembly.Location;
            // script runs the program on a pseudo-terminal so that the closing ReadKey can read a
            // key; -q silences script, -e passes on the program's exit code, and /dev/null
            // discards the typescript.
            var start = new ProcessStartInfo("script", new[] { "-qec", $"dotnet '{program}'", "/dev/null" })
            {
                WorkingDirectory = dir,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            using var process = Process.Start(start);
            // The "x" answers the final key prompt, and closing the input ends it there.
            process.StandardInput.Write("x");
            process.StandardInput.Close();
            // Reading starts before the wait, so the program never stalls on a full output pipe.
            var output = process.StandardOutput.ReadToEndAsync();
            Assert.True(process.WaitForExit(60_000), "the program did not end after a key was pressed");

            // All log files are joined into one text. The folder is deleted, but Dir is still
            // returned so that messages naming it can be matched.
            var log = string.Concat(Directory.GetFiles(Path.Combine(dir, "Logs")).Select(File.ReadAllText));
            Directory.Delete(dir, recursive: true);
            return new Run(dir, output.Result, log, process.ExitCode);
        }

        [Theory]
        [InlineData("2")]
        [InlineData(null)]
        public void SendsTheFilledMessageToTheGateway(string langId)
        {
            var settings = Settings();
            settings["SmsSettings"]["LangId"] = langId;
            // Each case sends its own OTP because the gateway's printed lines build up over the
            // whole class, so a match can only come from this run.
            settings["MessageData"]["OTP"] = langId == null ? "5550" : "5552";

            var run = RunProgram(settings);

            var otp = settings["MessageData"]["OTP"];
            var langIdPrinted = langId == null ? "" : " langid=2";
            var langIdSent = langId == null ? "" : "&langid=2";
            // The added newline lets the last printed line match a pattern that ends in a newline.
            Assert.Contains($"pno=919876543210 sender=TESTER{langIdPrinted} text=Code {otp}: Hello there\n", _gateway.Printed + "\n");
            Assert.Contains("✓ SUCCESS: SMS sent successfully to 9876543210", run.Output);
            Assert.Matches(@"Response: Message \d+ accepted for 919876543210", run.Output);
            // The logged request URL shows the password masked as six asterisks. The checks that
            // follow confirm that langid is appended only when it is set and that the real
            // password never appears.
            Assert.Contains("?dcode=DC7&subuid=tester&pwd=******&sender=TESTER&pno=919876543210", run.Log);
            Assert.Contains($"&intflag=1&msgtype=U&alert=0{langIdSent}\n", run.Log);
            Assert.DoesNotContain(GatewayFixture.Password, run.Log);
            Assert.Equal(0, run.ExitCode);
        }

        [Fact]
        public void ReportsTheGatewaysRefusal()
        {
            var settings = Settings();
            settings["SmsSettings"]["Pswd"] = "wrong-pw";

            var run = RunProgram(settings);

            Assert.Contains("✗ ERROR: SMS sending failed", run.Output);
            Assert.Contains("Status Code: Unauthorized", run.Output);
            Assert.Contains("Response: Invalid user or password", run.Output);
        }

        [Fact]
        public void ReportsAnUnreachableGatewayAndEndsNormally()
        {
            var settings = Settings();
            // A port just released by FreePort has no listener, so the connection is refused.
            settings["SmsSettings"]["ApiUrl"] = $"http://localhost:{GatewayFixture.FreePort()}/sendsms";

            var run = RunProgram(settings);

            Assert.Contains("✗ ERROR: ", run.Output);
            Assert.Contains("Connection refused", run.Output);
            Assert.Contains("Press any key to exit...", run.Output);
            Assert.Equal(0, run.ExitCode);
        }

        [Theory]
        [InlineData(null, null, null, "appsettings.json not found at: {dir}/appsettings.json")]
        [InlineData("SmsSettings", "ApiUrl", null, "SmsApiUrl is not configured")]
        [InlineData("SmsSettings", "Usr", null, "SmsUser is not configured")]
        [InlineData("SmsSettings", "Pswd", null, "SmsPassword is not configured")]
        [InlineData("SmsSettings", "Sender", null, "SmsSender is not configured")]
        [InlineData("SmsSettings", "IntFlag", "one", "Error getting SMS configuration")]
        [InlineData("MessageData", "MobileNumber", "5876543210", "Invalid mobile number format: 5876543210")]
        [InlineData("MessageData", "MobileNumber", "+919876543210", "Invalid mobile number format: +919876543210")]
        [InlineData("MessageData", "Message OTP", null, "Either Message or OTP must be configured")]
        public void RefusesBadSettingsBeforeAnyRequest(string section, string keys, string value, string reason)
        {
            // A null value leaves the keys out; the settings file itself is left out when no
            // section is named.
            var settings = section == null ? null : Settings();
            // A null keys list makes no changes; "Message OTP" splits into two keys, which are
            // removed together.
            foreach (var key in keys?.Split(' ') ?? [])
            {
                if (value == null) settings[section].AsObject().Remove(key);
                else settings[section][key] = value;
            }

            var run = RunProgram(settings);

            // {dir} stands for this run's folder. The absence of Request URL in the log shows that
            // no request was sent.
            Assert.Contains(reason.Replace("{dir}", run.Dir), run.Log);
            Assert.DoesNotContain("Request URL", run.Log);
            Assert.Equal(0, run.ExitCode);
        }
    }
}
