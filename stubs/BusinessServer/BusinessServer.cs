// Stand-in for the business server that ValsaNiaNetwork talks to: an in-memory HTTP server
// (System.Net.HttpListener) under http://127.0.0.1:{port}/ValsaNiaBusinessServer/ that answers every
// endpoint the SDK calls in the RequestResult shape {"code":0,"msg":"...","data":...} (code 0 on
// success). Verification codes are random numbers it makes and prints to Output, as an SMS or mail
// would deliver them ("SMS to {phone}: code {code}", "Mail to {email}: code {code}").
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;
using Newtonsoft.Json.Linq;

namespace BusinessServer
{
    public class Server : IDisposable
    {
        public const string BasePath = "/ValsaNiaBusinessServer";

        /// <summary>Where the server prints what an SMS or mail would deliver.</summary>
        public TextWriter Output = Console.Out;

        public int Port { get; }
        public string BaseUrl { get { return "http://127.0.0.1:" + Port + BasePath + "/"; } }

        private class User
        {
            public int Id;
            public string Username, Password, Phone, Email;
            public string Nickname, AvatarUrl = "", Birthday, Country, State, City;
            public int Gender;
        }

        private class Request
        {
            public NameValueCollection Args;
            public string Body;
        }

        private class Answer
        {
            public int Code;
            public string Msg;
            public JToken Data;
            public Answer(int code, string msg, JToken data = null) { Code = code; Msg = msg; Data = data; }
        }

        private static Answer Ok(JToken data = null) { return new Answer(0, "ok", data); }

        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, Func<Request, Answer>> handlers;
        private readonly object gate = new object();
        private readonly byte[] signKey = RandomNumberGenerator.GetBytes(32);
        private Thread loop;

        private readonly Dictionary<string, User> usersByName = new Dictionary<string, User>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<int, User> usersById = new Dictionary<int, User>();
        private readonly Dictionary<string, User> tokens = new Dictionary<string, User>();
        // "phone:..." / "email:..." -> the last code sent.
        private readonly Dictionary<string, int> codes = new Dictionary<string, int>();
        // secret -> userId -> season points
        private readonly Dictionary<string, Dictionary<int, long>> season = new Dictionary<string, Dictionary<int, long>>();
        // secret|taskId|difficultType|modeType|deviceType -> every upload
        private readonly Dictionary<string, List<(int userId, int score, DateTime time)>> custom =
            new Dictionary<string, List<(int, int, DateTime)>>();
        private readonly Dictionary<string, string> calibrate = new Dictionary<string, string>();

        public Server(int port = 11432)
        {
            Port = port;
            listener.Prefixes.Add(BaseUrl);
            handlers = new Dictionary<string, Func<Request, Answer>>
            {
                ["/phoneValidate/sendPhoneValidateCode"] = r => SendCode("phone", r.Args["phone"]),
                ["/phoneValidate/validatePhone"] = r => Validate("phone", r.Args["phone"], r.Args["code"]),
                ["/emailValidate/sendEmailValidateCode"] = r => SendCode("email", r.Args["email"]),
                ["/emailValidate/validateEmail"] = r => Validate("email", r.Args["email"], r.Args["code"]),
                ["/gameLogin/registerByCode"] = RegisterByCode,
                ["/gameLogin/listUsernamesByPhone"] = r => ListUsernames("phone", r),
                ["/gameLogin/listUsernamesByEmail"] = r => ListUsernames("email", r),
                ["/gameLogin/resetPassword"] = ResetPassword,
                ["/BelraLio/login"] = Login,
                ["/BelraLio/getUserInfo"] = WithUser(GetUserInfo),
                ["/BelraLio/saveUserName"] = WithUser(SaveUserName),
                ["/BelraLio/saveUserInfo"] = WithUser(SaveUserInfo),
                ["/BelraLio/UploadSeasonSinglePlayerGameRes"] = WithUser(UploadSeasonSingle),
                ["/BelraLio/UploadSeasonPKGameRes"] = WithUser(UploadSeasonPK),
                ["/BelraLio/GetSeasonRankListByGameType"] = WithUser((r, u) => SeasonList(r, 100)),
                ["/BelraLio/GetSeasonRankListByCustom"] = WithUser((r, u) => SeasonList(r, Int(r, "count"))),
                ["/BelraLio/getUserRankByGameType"] = WithUser(UserRank),
                ["/BelraLio/UploadCustomLeaderboardScore"] = WithUser(UploadCustom),
                ["/BelraLio/GetCustomLeaderboard"] = WithUser(GetCustom),
                ["/BelraLio/saveCalibrateRecord"] = SaveCalibrate,
                // No record is not code 0: the client takes every code-0 answer as a record to restore.
                ["/BelraLio/getCalibrateRecord"] = r => calibrate.TryGetValue(r.Args["mac"] ?? "", out string rec) ? Ok(rec) : new Answer(12, "no record"),
            };
        }

        public void Start()
        {
            listener.Start();
            loop = new Thread(Serve) { IsBackground = true, Name = "BusinessServer" };
            loop.Start();
        }

        public void Stop()
        {
            if (!listener.IsListening) return;
            listener.Stop();
            loop?.Join(2000);
        }

        public void Dispose()
        {
            Stop();
            listener.Close();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); }
                catch (Exception) { return; } // stopped
                try { Handle(ctx); }
                catch (Exception e) { Console.Error.WriteLine("[BusinessServer] " + e); }
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            string path = ctx.Request.Url.AbsolutePath;
            string sub = path.StartsWith(BasePath) ? path.Substring(BasePath.Length) : path;
            HttpListenerResponse resp = ctx.Response;
            if (!handlers.TryGetValue(sub, out Func<Request, Answer> handler))
            {
                resp.StatusCode = 404;
                resp.Close();
                return;
            }

            string body;
            using (StreamReader reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                body = reader.ReadToEnd();
            // Query string and url-encoded form fields together; the form wins on a clash. A JSON
            // body (saveUserInfo) is kept as it is.
            NameValueCollection args = HttpUtility.ParseQueryString(ctx.Request.Url.Query);
            if (!(ctx.Request.ContentType ?? "").StartsWith("application/json"))
            {
                NameValueCollection form = HttpUtility.ParseQueryString(body);
                foreach (string name in form.AllKeys)
                    if (name != null) args[name] = form[name];
            }
            Request req = new Request { Args = args, Body = body };

            Answer answer;
            lock (gate)
                answer = handler(req);

            JObject json = new JObject { ["code"] = answer.Code, ["msg"] = answer.Msg, ["data"] = answer.Data ?? JValue.CreateNull() };
            byte[] bytes = Encoding.UTF8.GetBytes(json.ToString(Newtonsoft.Json.Formatting.None));
            resp.ContentType = "application/json; charset=utf-8";
            resp.ContentLength64 = bytes.Length;
            resp.OutputStream.Write(bytes, 0, bytes.Length);
            resp.Close();
        }

        // ---- helpers ----

        private static int Int(Request r, string name)
        {
            int.TryParse(r.Args[name], out int v);
            return v;
        }

        private static long Long(Request r, string name)
        {
            long.TryParse(r.Args[name], out long v);
            return v;
        }

        private Func<Request, Answer> WithUser(Func<Request, User, Answer> handler)
        {
            return r =>
            {
                string token = r.Args["token"];
                if (token == null || !tokens.TryGetValue(token, out User user))
                    return new Answer(401, "unknown token");
                return handler(r, user);
            };
        }

        private string Sign(string text)
        {
            using (HMACSHA256 hmac = new HMACSHA256(signKey))
                return Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
        }

        private bool CheckSign(string text, string sign)
        {
            return !string.IsNullOrEmpty(sign) &&
                CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(Sign(text)), Encoding.ASCII.GetBytes(sign));
        }

        private static long Now() { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); }

        private void Print(string line)
        {
            lock (Output)
            {
                Output.WriteLine(line);
                Output.Flush();
            }
        }

        // ---- verification codes ----

        private Answer SendCode(string kind, string account)
        {
            if (string.IsNullOrEmpty(account)) return new Answer(1, kind + " is empty");
            int code = RandomNumberGenerator.GetInt32(100000, 1000000);
            string key = kind + ":" + account;
            codes[key] = code;
            Print((kind == "phone" ? "SMS to " : "Mail to ") + account + ": code " + code);
            return Ok();
        }

        private Answer Validate(string kind, string account, string code)
        {
            string key = kind + ":" + account;
            if (string.IsNullOrEmpty(account) || !codes.TryGetValue(key, out int sent) || code != sent.ToString())
                return new Answer(2, "wrong code");
            long ts = Now();
            return Ok(new JObject { [kind] = account, ["timestamp"] = ts, ["sign"] = Sign(kind + "|" + account + "|" + ts) });
        }

        // ---- accounts ----

        private Answer RegisterByCode(Request r)
        {
            int serverIndex = Int(r, "serverIndex");
            if (serverIndex < 0 || serverIndex > 2) return new Answer(3, "bad serverIndex");
            // As the client's reset does: index 0 is a phone account, 1 and 2 email accounts.
            string kind = serverIndex == 0 ? "phone" : "email";
            string account = r.Args[kind];
            string key = kind + ":" + account;
            if (string.IsNullOrEmpty(account) || !codes.TryGetValue(key, out int sent) || r.Args["code"] != sent.ToString())
                return new Answer(2, "wrong code");
            string username = r.Args["username"], password = r.Args["password"];
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
                return new Answer(4, "username and password required");
            if (usersByName.ContainsKey(username)) return new Answer(5, "username taken");

            codes.Remove(key);
            User user = new User { Id = usersById.Count + 1, Username = username, Password = password, Nickname = username };
            if (kind == "phone") user.Phone = account; else user.Email = account;
            usersByName[username] = user;
            usersById[user.Id] = user;
            return Ok(username);
        }

        private Answer ListUsernames(string kind, Request r)
        {
            string account = r.Args[kind];
            long ts = Long(r, "timestamp");
            if (!CheckSign(kind + "|" + account + "|" + ts, r.Args["sign"])) return new Answer(6, "bad sign");
            JArray list = new JArray();
            long now = Now();
            foreach (User u in usersById.Values.Where(u => (kind == "phone" ? u.Phone : u.Email) == account))
                list.Add(new JObject { ["username"] = u.Username, ["timestamp"] = now, ["sign"] = Sign("reset|" + u.Username + "|" + now) });
            return Ok(list);
        }

        private Answer ResetPassword(Request r)
        {
            string username = r.Args["username"], password = r.Args["password"];
            if (!CheckSign("reset|" + username + "|" + Long(r, "timestamp"), r.Args["sign"])) return new Answer(6, "bad sign");
            if (!usersByName.TryGetValue(username, out User user)) return new Answer(7, "unknown user");
            if (string.IsNullOrEmpty(password)) return new Answer(4, "password required");
            user.Password = password;
            return Ok();
        }

        private Answer Login(Request r)
        {
            string username = r.Args["username"] ?? "";
            if (!usersByName.TryGetValue(username, out User user) || user.Password != r.Args["password"])
                return new Answer(8, "wrong username or password");
            string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            tokens[token] = user;
            return Ok(token);
        }

        private Answer GetUserInfo(Request r, User u)
        {
            return Ok(new JObject
            {
                ["id"] = u.Id, ["username"] = u.Username, ["nickname"] = u.Nickname, ["avatarUrl"] = u.AvatarUrl,
                ["gender"] = u.Gender, ["birthday"] = u.Birthday, ["country"] = u.Country, ["state"] = u.State, ["city"] = u.City,
            });
        }

        private Answer SaveUserName(Request r, User u)
        {
            if (string.IsNullOrEmpty(r.Args["nickname"])) return new Answer(4, "nickname required");
            u.Nickname = r.Args["nickname"];
            return Ok();
        }

        private Answer SaveUserInfo(Request r, User u)
        {
            JObject info;
            try { info = JObject.Parse(r.Body); }
            catch (Exception) { return new Answer(9, "body is not a JSON object"); }
            u.AvatarUrl = (string)info["avatarUrl"];
            u.Nickname = (string)info["nickname"];
            u.Gender = (int?)info["gender"] ?? 0;
            u.Birthday = (string)info["birthday"];
            u.Country = (string)info["country"];
            u.State = (string)info["state"];
            u.City = (string)info["city"];
            return Ok();
        }

        // ---- season ranks: each single-player upload adds its score, each PK upload adds gameRes ----

        private void AddSeason(string secret, int userId, long points)
        {
            if (!season.TryGetValue(secret, out Dictionary<int, long> table))
                season[secret] = table = new Dictionary<int, long>();
            table.TryGetValue(userId, out long old);
            table[userId] = old + points;
        }

        private Answer UploadSeasonSingle(Request r, User u)
        {
            AddSeason(r.Args["secret"] ?? "", u.Id, Int(r, "score"));
            return Ok();
        }

        private Answer UploadSeasonPK(Request r, User u)
        {
            int p2 = Int(r, "p2ID");
            if (p2 == u.Id || !usersById.ContainsKey(p2)) return new Answer(10, "unknown opponent");
            AddSeason(r.Args["secret"] ?? "", u.Id, Int(r, "gameRes"));
            return Ok();
        }

        /// <summary>The season table for the secret, limited to the area (rankArea 1 country, 2 +state,
        /// 3 +city, else everyone), best first, ranked from 1.</summary>
        private List<JObject> SeasonRanks(Request r)
        {
            int area = Int(r, "rankArea");
            string country = r.Args["countryCode"], state = r.Args["stateCode"], city = r.Args["cityCode"];
            season.TryGetValue(r.Args["secret"] ?? "", out Dictionary<int, long> table);
            IEnumerable<KeyValuePair<int, long>> rows = table ?? new Dictionary<int, long>();
            rows = rows.Where(kv =>
            {
                User p = usersById[kv.Key];
                return (area < 1 || p.Country == country) && (area < 2 || p.State == state) && (area < 3 || p.City == city);
            });
            int rank = 0;
            return rows.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key)
                .Select(kv => new JObject
                {
                    ["rank"] = ++rank, ["userId"] = kv.Key, ["nickname"] = usersById[kv.Key].Nickname,
                    ["avatarUrl"] = usersById[kv.Key].AvatarUrl, ["score"] = kv.Value,
                }).ToList();
        }

        private Answer SeasonList(Request r, int count)
        {
            List<JObject> ranks = SeasonRanks(r);
            return Ok(new JArray(count > 0 ? ranks.Take(count) : ranks));
        }

        private Answer UserRank(Request r, User u)
        {
            JObject mine = SeasonRanks(r).FirstOrDefault(e => (int)e["userId"] == u.Id) ?? new JObject
            {
                ["rank"] = 0, ["userId"] = u.Id, ["nickname"] = u.Nickname, ["avatarUrl"] = u.AvatarUrl, ["score"] = 0,
            };
            return Ok(mine);
        }

        // ---- custom leaderboards: best score per player ----

        private static string CustomKey(Request r)
        {
            return string.Join("|", r.Args["secret"], Int(r, "taskId"), Int(r, "difficultType"), Int(r, "modeType"), Int(r, "deviceType"));
        }

        private Answer UploadCustom(Request r, User u)
        {
            int score = Int(r, "score");
            if (score < 0) return new Answer(11, "score must not be negative");
            string key = CustomKey(r);
            if (!custom.TryGetValue(key, out var list)) custom[key] = list = new List<(int, int, DateTime)>();
            list.Add((u.Id, score, DateTime.UtcNow));
            return Ok();
        }

        /// <summary>timeType 1: the last day, 2: the last 7 days, 3: the last 30 days, else all time.</summary>
        private Answer GetCustom(Request r, User u)
        {
            int timeType = Int(r, "timeType");
            DateTime since = timeType == 1 ? DateTime.UtcNow.AddDays(-1)
                : timeType == 2 ? DateTime.UtcNow.AddDays(-7)
                : timeType == 3 ? DateTime.UtcNow.AddDays(-30)
                : DateTime.MinValue;
            custom.TryGetValue(CustomKey(r), out var list);
            int rank = 0;
            var rows = (list ?? new List<(int userId, int score, DateTime time)>())
                .Where(e => e.time >= since)
                .GroupBy(e => e.userId)
                .Select(g => g.OrderByDescending(e => e.score).ThenBy(e => e.time).First())
                .OrderByDescending(e => e.score).ThenBy(e => e.time)
                .Select(e => new JObject
                {
                    ["rank"] = ++rank, ["userId"] = e.userId, ["nickname"] = usersById[e.userId].Nickname,
                    ["avatarUrl"] = usersById[e.userId].AvatarUrl, ["score"] = e.score,
                    ["time"] = new DateTimeOffset(e.time).ToUnixTimeSeconds(),
                });
            return Ok(new JArray(rows));
        }

        // ---- calibration records (no token: the client sends none) ----

        private Answer SaveCalibrate(Request r)
        {
            string mac = r.Args["mac"];
            if (string.IsNullOrEmpty(mac)) return new Answer(4, "mac required");
            calibrate[mac] = r.Args["record"] ?? "";
            return Ok();
        }
    }
}
