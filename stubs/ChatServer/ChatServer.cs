// Replacement of the messenger server (not its code): answers the chat client's protocol from chats.json,
// holding posted messages in memory, and logs each request with its fields.
using System.Collections.Specialized;
using System.Net;
using System.Security;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Web;

public static class ChatServer
{
    public class Member { public string login, password, token; }
    public class Message { public string quid = Guid.NewGuid().ToString(), login, text; public DateTime time; }
    public class Chat { public string password; public bool initialized; public List<Member> members = new(); public List<Message> messages = new(); }

    static void Main(string[] args)
    {
        var port = args.Length > 0 ? int.Parse(args[0]) : 5080;
        Start(port);
        Console.WriteLine($"Listening on http://127.0.0.1:{port}");
        Thread.Sleep(Timeout.Infinite);
    }

    public static HttpListener Start(int port)
    {
        var chats = JsonSerializer.Deserialize<Dictionary<string, Chat>>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "chats.json")),
            new JsonSerializerOptions { IncludeFields = true });
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                var fields = HttpUtility.ParseQueryString(new StreamReader(context.Request.InputStream).ReadToEnd());
                fields.Add(context.Request.QueryString);
                var path = context.Request.Url.AbsolutePath;
                Console.WriteLine($"{context.Request.HttpMethod} {path} {string.Join(" ", fields.AllKeys.Select(key => key + "=" + fields[key]))}");
                var (status, body) = Answer(chats, path, fields);
                context.Response.StatusCode = status;
                context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(body));
                context.Response.Close();
            }
        });
        return listener;
    }

    static (int, string) Answer(Dictionary<string, Chat> chats, string path, NameValueCollection fields)
    {
        var chat = chats.GetValueOrDefault(fields["quid"] ?? fields["chatQuid"] ?? "");
        switch (path)
        {
            case "/Chat/Status":
                return (200, chat?.initialized == true ? "1" : "0");
            case "/Tetra/Ini":
                if (chat == null) return (404, "Unknown chat");
                chat.initialized = true;
                return (200, "The chat is initialized. You may close this page.");
            case "/Password":
                return (200, chat?.members.Any(m => m.login == fields["login"] && m.password == fields["password"]) == true ? "1" : "0");
            case "/Chat/Password":
                return (200, chat != null && chat.password == fields["password"] ? "1" : "0");
            case "/Tetra/":
                var member = chat?.members.Find(m => m.token == fields["token"]);
                if (member == null) return (403, "Unknown token");
                chat.messages.Add(new Message { login = member.login, text = fields["message"], time = DateTime.UtcNow });
                return (200, "1");
            case "/Chat/IndexOfflineClient":
                if (chat == null) return (404, "Unknown chat");
                var clear = chat.password == fields["password"];
                var xml = new StringBuilder();
                for (var order = chat.messages.Count; order > 0; order--)
                {
                    var message = chat.messages[order - 1];
                    var status = DateTime.UtcNow - message.time < TimeSpan.FromSeconds(5) ? -1 : clear ? 1 : 0;
                    var text = clear ? message.text : Regex.Replace(message.text, @"\S", "*");
                    xml.Append($"<message><quid>en_{message.quid}</quid><login>{SecurityElement.Escape(message.login)}</login>" +
                        $"<text>{SecurityElement.Escape(text)}</text><status>{status}</status><order>{order}</order></message>");
                }
                return (200, xml.ToString());
        }
        return (404, "Not found");
    }
}
