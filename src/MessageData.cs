/*
 * Holds the recipient number, message text and OTP read from configuration.
 */
namespace SmsClientConsole
{
    public class MessageData
    {
        public string MobileNumber { get; set; }
        public string Message { get; set; }
        public string OTP { get; set; }
    }
}
