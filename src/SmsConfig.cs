/*
 * Carries the SMS API settings read from the SmsSettings section; Program fills and validates it,
 * and SMSSend puts the values into the request query string, with MessageTemplate shaping the
 * text.
 */
namespace SmsClientConsole
{
    public class SmsConfig
    {
        // SMS API Configuration
        public string ApiUrl { get; set; }
        public string User { get; set; }
        public string Password { get; set; }
        public string Sender { get; set; }
        public string Dcode { get; set; }
        public int IntFlag { get; set; }
        public string MsgType { get; set; }
        public int Alert { get; set; }

        // Message Template
        public string MessageTemplate { get; set; }

        // Language
        public string LangId { get; set; }
    }
}
