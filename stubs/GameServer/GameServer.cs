// Stand-in for the game's server: an HTTP server on 127.0.0.1 that answers each request path from
// a JSON file under Data/answers (the path without the version prefix, plus ".json"; the query is
// not read, but for client/rooms/getRoom, answered from getRoom/<roomId>.json, and
// client/rooms/collectResources, from collectResources/<resource>.json). Sessions are real: every
// call but authentication and the asset bundle downloads (paths under /bundles/, the bundle
// store's) needs the cookie that authentication handed out, or it gets 401 as from the real server;
// the admin paths but admin/getAiShips need the admin session that admin/authenticate hands to
// whoever signs in with a name and a password. In a data file, {{ADDRESS}} stands for the server's
// address, {{NOW}} and {{NOW+seconds}} / {{NOW-seconds}} for its current UTC time, and {{ROOM_ID}}
// for the id of the room that a createRoom call creates. The one other thing computed: each created
// room gets a new id (room-11, room-12, ...) and getRoom answers it with the room that the client
// posted, as its build's finish leaves it. Otherwise the same path always gets the same answer.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;

namespace GameServer
{
    public sealed class Server : IDisposable
    {
        public const string VersionPrefix = "/v2";
        public const string AuthenticatePath = "/client/authenticate";
        public const string GetRoomPath = "/client/rooms/getRoom";
        public const string CreateRoomPath = "/client/rooms/createRoom";
        public const string CollectResourcesPath = "/client/rooms/collectResources";
        public const string AdminAuthenticatePath = "/admin/authenticate";
        public const string AiShipsPath = "/admin/getAiShips";
        public const int FirstCreatedRoom = 11;

        private readonly HttpListener listener = new HttpListener();
        private readonly HashSet<string> sessions = new HashSet<string>();
        private readonly HashSet<string> adminSessions = new HashSet<string>();
        private readonly Dictionary<string, string> createdRooms = new Dictionary<string, string>();
        private readonly string answers;

        public int Port { get; }
        public string Address { get { return "http://127.0.0.1:" + Port; } }
        private readonly List<string> requests = new List<string>();

        /// <summary>Each call so far as "METHOD path?query", in the order received (a copy).</summary>
        public List<string> Requests { get { lock (requests) return new List<string>(requests); } }

        public static string DataDirectory { get { return Path.Combine(AppContext.BaseDirectory, "Data"); } }

        public Server(int port, string dataDirectory = null)
        {
            Port = port;
            answers = Path.Combine(dataDirectory ?? DataDirectory, "answers");
            listener.Prefixes.Add(Address + "/");
            listener.Start();
            Task.Run(Serve);
        }

        public static int Main(string[] args)
        {
            int port = args.Length > 1 && args[0] == "--port" ? int.Parse(args[1]) : 8080;
            using (Server server = new Server(port))
            {
                Console.WriteLine("Game server stand-in listening on " + server.Address);
                Task.Delay(-1).Wait();
            }
            return 0;
        }

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    Answer(context);
                }
                catch (Exception e)
                {
                    Write(context.Response, 500, Error(e.Message, 500));
                }
            }
        }

        private void Answer(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string path = request.Url.AbsolutePath;
            if (path.StartsWith(VersionPrefix)) path = path.Substring(VersionPrefix.Length);
            lock (requests) requests.Add(request.HttpMethod + " " + path + request.Url.Query);

            if (path == AuthenticatePath)
            {
                string session = Guid.NewGuid().ToString("N");
                lock (sessions) sessions.Add(session);
                context.Response.Headers.Add("Set-Cookie", "SESSION=" + session + "; Path=/");
                Write(context.Response, 200, Read(path));
                return;
            }
            if (path.StartsWith("/bundles/"))
            {
                Write(context.Response, 200, Read(path));
                return;
            }
            string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            if (path == AdminAuthenticatePath)
            {
                NameValueCollection form = HttpUtility.ParseQueryString(body);
                if (form["name"] == null || form["pass"] == null)
                {
                    Write(context.Response, 401, Error("no name or password", 401));
                    return;
                }
                string session = Guid.NewGuid().ToString("N");
                lock (adminSessions) adminSessions.Add(session);
                context.Response.Headers.Add("Set-Cookie", "ADMIN=" + session + "; Path=/");
                Write(context.Response, 200, "{}");
                return;
            }
            bool admin = path.StartsWith("/admin/") && path != AiShipsPath;
            if (!Known(request.Headers["Cookie"], admin ? "ADMIN" : "SESSION", admin ? adminSessions : sessions))
            {
                Write(context.Response, 401, Error("not authenticated", 401));
                return;
            }
            string answer;
            if (path == GetRoomPath)
            {
                string roomId = request.QueryString["roomId"] ?? "";
                lock (createdRooms) createdRooms.TryGetValue(roomId, out answer);
                answer = answer ?? Read(path + "/" + roomId);
            }
            else if (path == CollectResourcesPath) answer = Read(path + "/" + request.QueryString["resource"]);
            else answer = Read(path);
            if (answer != null && path.StartsWith(CreateRoomPath)) answer = answer.Replace("{{ROOM_ID}}", CreateRoom(body));
            if (answer == null) Write(context.Response, 404, Error("no data for " + path, 404));
            else Write(context.Response, 200, answer);
        }

        // Keeps the posted room under a new id, as its build's finish leaves it, and returns the id.
        private string CreateRoom(string body)
        {
            JsonObject room = JsonNode.Parse(body).AsObject();
            lock (createdRooms)
            {
                string id = "room-" + (FirstCreatedRoom + createdRooms.Count);
                room["roomId"] = id;
                room["buildFinished"] = true;
                room["upgradeLevel"] = (int)room["upgradeLevel"] + 1;
                createdRooms[id] = room.ToJsonString();
                return id;
            }
        }

        private static bool Known(string cookie, string name, HashSet<string> known)
        {
            Match m = Regex.Match(cookie ?? "", "(?:^|[ ;])" + name + "=([0-9a-f]+)");
            lock (known) return m.Success && known.Contains(m.Groups[1].Value);
        }

        private string Read(string path)
        {
            string file = Path.GetFullPath(Path.Combine(answers, path.Trim('/') + ".json"));
            if (!file.StartsWith(Path.GetFullPath(answers)) || !File.Exists(file)) return null;
            string text = File.ReadAllText(file).Replace("{{ADDRESS}}", Address);
            return Regex.Replace(text, @"\{\{NOW([+-]\d+)?\}\}", match =>
            {
                int seconds = match.Groups[1].Success ? int.Parse(match.Groups[1].Value) : 0;
                return DateTime.UtcNow.AddSeconds(seconds).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
            });
        }

        private static string Error(string message, int status)
        {
            return "{\"message\":\"" + message.Replace("\"", "'") + "\",\"code\":" + status + ",\"status\":" + status + "}";
        }

        private static void Write(HttpListenerResponse response, int status, string body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body ?? "");
            response.StatusCode = status;
            response.ContentType = "application/json";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        public void Dispose()
        {
            listener.Stop();
            listener.Close();
        }
    }
}
