/*
 * Main runs a fixed sequence: it sets up Serilog, loads appsettings.json, builds an HttpClient,
 * then reads and validates the SmsSettings and MessageData sections into SmsConfig and MessageData
 * and hands both to SMSSend. The order matters, because LoadConfiguration logs through _logger and
 * both readers need _configuration. Each reader logs its own error and returns null on bad input,
 * which ends the run early. Exceptions reach one catch in Main, and the finally block waits for a
 * key, disposes the client and flushes the log.
 */
using Serilog;
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using System.Net.Http;
using System.Net.Security;

namespace SmsClientConsole
{
    internal class Program
    {
        /// <summary>
        /// Static state shared by all methods; each field is null until its Initialize or Load step
        /// in Main has run.
        /// </summary>
        private static ILogger _logger;
        private static IConfiguration _configuration;
        private static HttpClient _httpClient;

        static async Task Main(string[] args)
        {
            try
            {
                // Initialize logging
                InitializeLogging();

                _logger.Information("=== SMS Client Console Application Started ===");
                _logger.Information($"Application started at: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");

                // Load configuration
                LoadConfiguration();

                // Initialize HttpClient with SSL/TLS configuration
                InitializeHttpClient();

                // Get SMS configuration from appsettings.json
                var smsConfig = GetSmsConfiguration();
                // A null here means GetSmsConfiguration has already logged which setting was
                // missing or bad.
                if (smsConfig == null)
                {
                    _logger.Error("Failed to load SMS configuration. Exiting application.");
                    return;
                }

                // Get message data from appsettings.json
                var messageData = GetMessageData();
                if (messageData == null)
                {
                    _logger.Error("Failed to load message data. Exiting application.");
                    return;
                }

                // Send SMS using the helper class
                var smsSender = new SMSSend(_configuration);
                // SendSmsAsync catches its own exceptions and prints failures, so control reaches
                // the completed message even when the send failed.
                await smsSender.SendSmsAsync(smsConfig, messageData);

                _logger.Information("=== SMS Client Console Application Completed ===");
            }
            catch (Exception ex)
            {
                // The null-conditional call covers a failure inside InitializeLogging, before
                // _logger is set; the console line still reports it.
                _logger?.Error(ex, "Unhandled exception in Main method");
                Console.WriteLine($"Error: {ex.Message}");
            }
            finally
            {
                // This keeps the console window open, so cleanup runs only after a key is pressed.
                // With redirected input there is no key to read, so cleanup runs at once.
                Console.WriteLine("\nPress any key to exit...");
                if (!Console.IsInputRedirected) Console.ReadKey();

                // Cleanup resources
                _httpClient?.Dispose();
                // Flushes entries still buffered for the file sink so the last lines reach the log
                // file before the process ends.
                Log.CloseAndFlush();
            }
        }

        /// <summary>
        /// Initialize Serilog logging
        /// </summary>
        private static void InitializeLogging()
        {
            // Create logs directory if it doesn't exist
            var logsDirectory = Path.Combine(Environment.CurrentDirectory, "Logs");
            // Files go under Logs in the working directory, not the executable's folder, so their
            // location depends on where the program is started.
            if (!Directory.Exists(logsDirectory))
            {
                Directory.CreateDirectory(logsDirectory);
            }

            // Configure Serilog
            // The rolling sink adds the date, so the base name stays the same every day.
            var logFilePath = Path.Combine(logsDirectory, "sms_client_.txt");

            // Debug is the lowest level written to both sinks; the console shows only the time,
            // the file the full date. Files roll daily with the date put into the name, and at
            // most 31 are kept, the oldest removed first.
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Debug()
                .WriteTo.Console(
                    outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}"
                )
                .WriteTo.File(
                    logFilePath,
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                    rollingInterval: RollingInterval.Day,
                    retainedFileCountLimit: 31
                )
                .CreateLogger();

            _logger = Log.ForContext<Program>();
        }

        /// <summary>
        /// Load configuration from appsettings.json
        /// </summary>
        private static void LoadConfiguration()
        {
            var configPath = Path.Combine(Environment.CurrentDirectory, "appsettings.json");

            if (!File.Exists(configPath))
            {
                // Thrown before the builder runs so the message names the full path; Main's catch
                // logs it, since logging already exists.
                throw new FileNotFoundException($"appsettings.json not found at: {configPath}");
            }

            // reloadOnChange keeps a watcher on the file, but the settings used for sending are
            // read into SmsConfig and MessageData right after loading.
            _configuration = new ConfigurationBuilder()
                .SetBasePath(Environment.CurrentDirectory)
                .AddJsonFile("appsettings.json", optional: false, reloadOnChange: true)
                .Build();

            _logger.Information("Configuration loaded successfully");
        }

        /// <summary>
        /// Initialize HttpClient with SSL/TLS configuration
        /// </summary>
        private static void InitializeHttpClient()
        {
            // Configure TLS 1.2 and TLS 1.3
            System.Net.ServicePointManager.SecurityProtocol =
                System.Net.SecurityProtocolType.Tls12 | System.Net.SecurityProtocolType.Tls13;

            // Create SocketsHttpHandler with custom SSL settings
            var handler = new SocketsHttpHandler
            {
                SslOptions = new SslClientAuthenticationOptions
                {
                    RemoteCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) =>
                    {
                        // Any policy error, such as a name mismatch or an untrusted chain, rejects
                        // the server, and the request then fails with an exception.
                        if (sslPolicyErrors != SslPolicyErrors.None)
                        {
                            _logger.Warning("SSL Certificate validation error: {Errors}", sslPolicyErrors);

                            // The certificate can be null when the server offered none, so subject
                            // and issuer are logged only when present.
                            if (certificate != null)
                            {
                                _logger.Warning("Certificate Subject: {Subject}", certificate.Subject);
                                _logger.Warning("Certificate Issuer: {Issuer}", certificate.Issuer);
                            }

                            return false;
                        }
                        return true;
                    }
                },
                PooledConnectionLifetime = TimeSpan.FromMinutes(5),
                PooledConnectionIdleTimeout = TimeSpan.FromMinutes(2)
            };

            // The handler replaces pooled connections after 5 minutes and drops them after 2 idle
            // minutes; a request running longer than 60 seconds is cancelled.
            _httpClient = new HttpClient(handler);
            _httpClient.Timeout = TimeSpan.FromSeconds(60);

            _logger.Information("HttpClient initialized successfully");
        }

        /// <summary>
        /// Get SMS configuration from appsettings.json
        /// </summary>
        private static SmsConfig GetSmsConfiguration()
        {
            try
            {
                // GetSection never returns null, so presence is checked with Exists, which is
                // false when the section has no value and no children.
                var smsSettings = _configuration.GetSection("SmsSettings");

                if (!smsSettings.Exists())
                {
                    _logger.Error("SmsSettings section not found in appsettings.json");
                    return null;
                }

                // Reads keys Usr and Pswd into User and Password. A missing MsgType becomes "S",
                // MessageTemplate "{otp}", IntFlag 0 and Alert 1; Dcode and LangId may stay null.
                // A non-numeric IntFlag or Alert makes GetValue throw, which the catch below turns
                // into null.
                var config = new SmsConfig
                {
                    ApiUrl = smsSettings["ApiUrl"],
                    User = smsSettings["Usr"],
                    Password = smsSettings["Pswd"],
                    Sender = smsSettings["Sender"],
                    Dcode = smsSettings["Dcode"],
                    IntFlag = _configuration.GetValue<int>("SmsSettings:IntFlag", 0),
                    MsgType = smsSettings["MsgType"] ?? "S",
                    Alert = _configuration.GetValue<int>("SmsSettings:Alert", 1),
                    MessageTemplate = smsSettings["MessageTemplate"] ?? "{otp}",
                    LangId = smsSettings["LangId"]
                };

                // Validate required fields
                if (string.IsNullOrEmpty(config.ApiUrl))
                {
                    // Checks stop at the first missing value, and an empty string counts as
                    // missing, so "ApiUrl": "" fails like an absent key.
                    _logger.Error("SmsApiUrl is not configured");
                    return null;
                }

                if (string.IsNullOrEmpty(config.User))
                {
                    _logger.Error("SmsUser is not configured");
                    return null;
                }

                if (string.IsNullOrEmpty(config.Password))
                {
                    _logger.Error("SmsPassword is not configured");
                    return null;
                }

                if (string.IsNullOrEmpty(config.Sender))
                {
                    _logger.Error("SmsSender is not configured");
                    return null;
                }

                _logger.Information("SMS configuration loaded successfully");
                return config;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error getting SMS configuration");
                return null;
            }
        }

        /// <summary>
        /// Get message data from appsettings.json
        /// </summary>
        private static MessageData GetMessageData()
        {
            try
            {
                var messageData = _configuration.GetSection("MessageData");

                if (!messageData.Exists())
                {
                    _logger.Error("MessageData section not found in appsettings.json");
                    return null;
                }

                var data = new MessageData
                {
                    MobileNumber = messageData["MobileNumber"],
                    Message = messageData["Message"],
                    OTP = messageData["OTP"]
                };

                // Validate required fields
                if (string.IsNullOrEmpty(data.MobileNumber))
                {
                    _logger.Error("MobileNumber is not configured");
                    return null;
                }

                // Only one of the two is needed: an OTP alone or a message alone passes, while
                // both empty fails.
                if (string.IsNullOrEmpty(data.Message) && string.IsNullOrEmpty(data.OTP))
                {
                    _logger.Error("Either Message or OTP must be configured");
                    return null;
                }

                // Validate mobile number format
                var mobileNumber = data.MobileNumber.Trim();
                // The trimmed number must be exactly ten digits starting with 6 to 9: " 9876543210
                // " passes, while 5876543210 or 98765432101 fails.
                if (mobileNumber.Length != 10 || !System.Text.RegularExpressions.Regex.IsMatch(mobileNumber, @"^[6-9]\d{9}$"))
                {
                    _logger.Error($"Invalid mobile number format: {mobileNumber}");
                    return null;
                }

                // The trimmed value is stored back so SMSSend, which prefixes 91, gets the number
                // without spaces.
                data.MobileNumber = mobileNumber;
                _logger.Information("Message data loaded successfully");
                return data;
            }
            catch (Exception ex)
            {
                // Any exception here is logged and turned into null, so Main handles it like a
                // failed check.
                _logger.Error(ex, "Error getting message data");
                return null;
            }
        }
    }
}
