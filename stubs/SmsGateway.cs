// Stand-in for the real SMS gateway: a small local server for the gateway's send API, written from
// the client's side only (the GET URL that SMSSend builds). It holds one account, checks the query,
// numbers and prints each message it accepts, and stores nothing.
// Start: dotnet run stubs/SmsGateway.cs [port] [user] [password]; it runs until stopped (Ctrl+C).
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

var port = args.Length > 0 ? int.Parse(args[0]) : 5080;
var user = args.Length > 1 ? args[1] : "demo";
var password = args.Length > 2 ? args[2] : "demo123";

var listener = new HttpListener();
listener.Prefixes.Add($"http://localhost:{port}/sendsms/");
listener.Start();
Console.WriteLine($"SMS gateway stand-in listening on http://localhost:{port}/sendsms (user {user})");

var messageNumber = 0;
while (true)
{
    var context = listener.GetContext();
    var query = context.Request.QueryString;
    int status;
    string answer;
    if (query["subuid"] != user || query["pwd"] != password)
    {
        (status, answer) = (401, "Invalid user or password");
    }
    else if (new[] { "sender", "pno", "msgtxt" }.FirstOrDefault(name => string.IsNullOrEmpty(query[name])) is string missing)
    {
        (status, answer) = (400, $"Missing {missing}");
    }
    else if (!Regex.IsMatch(query["pno"]!, @"^91\d{10}$"))
    {
        (status, answer) = (400, "Invalid pno: must be 91 followed by ten digits");
    }
    else
    {
        messageNumber++;
        var langId = string.IsNullOrEmpty(query["langid"]) ? "" : $" langid={query["langid"]}";
        Console.WriteLine($"SMS {messageNumber}: pno={query["pno"]} sender={query["sender"]}{langId} text={query["msgtxt"]}");
        (status, answer) = (200, $"Message {messageNumber} accepted for {query["pno"]}");
    }

    var body = Encoding.UTF8.GetBytes(answer);
    context.Response.StatusCode = status;
    context.Response.ContentType = "text/plain; charset=utf-8";
    context.Response.OutputStream.Write(body);
    context.Response.Close();
}
