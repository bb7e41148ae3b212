using System;
using System.Net.Http;
using System.Net.Security;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Configuration;
using System.Threading.Tasks;
using Serilog;

namespace SmsClientConsole
{
    /// <summary>
    /// Builds the gateway GET URL from the settings and the message, prefixing the number with 91,
    /// then sends it and reports the result to the log and console.
    /// </summary>
    public class SMSSend
    {
        private readonly IConfiguration _config;
        private readonly HttpClient _httpClient;
        private readonly ILogger _logger = Serilog.Log.ForContext<SMSSend>();

        /// <summary>
        /// Constructor to initialize configuration and HTTP client
        /// </summary>
        /// <param name="config">IConfiguration instance</param>
        public SMSSend(IConfiguration config)
        {
            _config = config;
            // A server certificate is accepted only when validation reports no policy errors.
            var handler = new SocketsHttpHandler
            {
                SslOptions = new SslClientAuthenticationOptions
                {
                    RemoteCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None
                }
            };
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12 | System.Net.SecurityProtocolType.Tls13;
            _httpClient = new HttpClient(handler);
        }

        /// <summary>
        /// Method to send message using SMS API
        /// </summary>
        /// <param name="config">SMS Configuration</param>
        /// <param name="data">Message data contains parameters</param>
        public async Task SendSmsAsync(SmsConfig config, MessageData data)
        {
            try
            {
                _logger.Information("=== Starting SMS Sending Process ===");

                // Build the final message using template
                string finalMessage = config.MessageTemplate;

                // Remove the placeholders that won't be filled before filling, so braces in the
                // inserted text stay.
                finalMessage = Regex.Replace(finalMessage, @"\{.*?\}", m => (m.Value == "{otp}" && !string.IsNullOrEmpty(data.OTP)) || (m.Value == "{message}" && !string.IsNullOrEmpty(data.Message)) ? m.Value : "");

                // Replace placeholders in template
                if (!string.IsNullOrEmpty(data.OTP))
                {
                    // Replacement is literal and case-sensitive, so "{OTP}" is not filled and is
                    // stripped as a leftover placeholder above.
                    finalMessage = finalMessage.Replace("{otp}", data.OTP);
                }

                if (!string.IsNullOrEmpty(data.Message))
                {
                    finalMessage = finalMessage.Replace("{message}", data.Message);
                }

                // Example: "Code {otp} {x}" with OTP 1234 becomes "Code 1234 " and then "Code
                // 1234".
                finalMessage = finalMessage.Trim();

                _logger.Information($"Final message: {finalMessage}");

                // URL encode the message
                string encodedMessage = Uri.EscapeDataString(finalMessage);

                // Build GET request URL
                string url = $"{config.ApiUrl}?dcode={Uri.EscapeDataString(config.Dcode ?? "")}&subuid={Uri.EscapeDataString(config.User)}&pwd={Uri.EscapeDataString(config.Password)}" +
                             $"&sender={Uri.EscapeDataString(config.Sender)}&pno=91{data.MobileNumber}&msgtxt={encodedMessage}" +
                             $"&intflag={config.IntFlag}&msgtype={Uri.EscapeDataString(config.MsgType)}&alert={config.Alert}";

                // Append optional language id if provided
                if (!string.IsNullOrWhiteSpace(config.LangId))
                {
                    // langid is sent only when set, so the gateway never receives an empty langid
                    // parameter.
                    url += $"&langid={Uri.EscapeDataString(config.LangId)}";
                }

                // Mask password in logs
                var maskedUrl = url.Replace($"pwd={Uri.EscapeDataString(config.Password)}", "pwd=******");

                // Only the pwd value is masked in logs. The text and the settings' values are
                // percent-encoded; the number and the two integers go in as they are.
                _logger.Information($"Request URL: {maskedUrl}");

                var stopwatch = System.Diagnostics.Stopwatch.StartNew();

                // Send GET request
                var response = _httpClient.GetAsync(url).Result;

                stopwatch.Stop();
                _logger.Information($"Request completed in {stopwatch.ElapsedMilliseconds}ms");

                _logger.Information($"Response Status: {(int)response.StatusCode} - {response.StatusCode}");

                // Read and log response content (API returns plain text)
                string responseContent = await response.Content.ReadAsStringAsync();

                // Success depends only on the HTTP status. The plain-text body is printed but not
                // parsed.
                if (response.IsSuccessStatusCode)
                {
                    _logger.Information($"✓ SMS sent successfully to {data.MobileNumber}");
                    Console.WriteLine($"\n✓ SUCCESS: SMS sent successfully to {data.MobileNumber}");
                    Console.WriteLine($"Response: {responseContent}");
                }
                else
                {
                    _logger.Error($"SMS sending failed. Status: {response.StatusCode}");
                    Console.WriteLine($"\n✗ ERROR: SMS sending failed");
                    Console.WriteLine($"Status Code: {response.StatusCode}");
                    if (!string.IsNullOrEmpty(responseContent))
                    {
                        Console.WriteLine($"Response: {responseContent}");
                    }
                }
            }
            catch (Exception ex)
            {
                // Network and certificate failures end up here. They are logged and printed but
                // not rethrown, so the caller never sees a failure.
                _logger.Error(ex, $"Error sending SMS to {data.MobileNumber}");
                Console.WriteLine($"\n✗ ERROR: {ex.Message}");
            }
        }
    }
}
