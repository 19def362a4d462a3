/*
 * Tests the helper's account, profile, leaderboard and calibration-record calls against a local
 * business server, and the network helper's Post and LoadSprite coroutines. LocalServer.Await runs
 * a callback-style call and returns what the callback received. Fresh phones, emails, users,
 * secrets and MACs keep each test apart from data left by other tests. Some calls are expected to
 * answer synchronously without any request, so their tests read the callback result right after
 * the call.
 */
using System;
using System.Collections;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Stubs;
using UnityEngine;
using Xunit;

namespace BelraLio.Tests
{
    public class NetworkTests : EngineTest
    {
        /// <summary>
        /// The base URL that StoredRecord posts to when reading a calibration record.
        /// </summary>
        private const string ServerUrl = "http://127.0.0.1:11432/ValsaNiaBusinessServer";

        public NetworkTests()
        {
            // xUnit builds a new instance for each test, so the server is ensured before every
            // test.
            LocalServer.Ensure();
        }

        [Fact]
        public void PhoneCodeMadeByTheServerValidatesAndAWrongOneDoesNot()
        {
            var helper = ValsaNiaHelper.GetInstance();
            string phone = FreshPhone();
            int code = SendCode(helper, 0, phone);
            Assert.NotEqual(0, LocalServer.Await<RequestResult>(cb => helper.ValidatePhone(phone, Wrong(code), cb)).code);
            Assert.Equal(0, LocalServer.Await<RequestResult>(cb => helper.ValidatePhone(phone, code, cb)).code);
        }

        [Fact]
        public void EmailCodeMadeByTheServerValidatesAndAWrongOneDoesNot()
        {
            var helper = ValsaNiaHelper.GetInstance();
            string email = FreshEmail();
            int code = SendCode(helper, 1, email);
            Assert.NotEqual(0, LocalServer.Await<RequestResult>(cb => helper.ValidateEmail(email, Wrong(code), cb)).code);
            var valid = LocalServer.Await<RequestResult>(cb => helper.ValidateEmail(email, code, cb));
            Assert.Equal(0, valid.code);
            // A successful validation returns data holding the validated email.
            Assert.Equal(email, ((JObject)valid.data).Value<string>("email"));
        }

        [Fact]
        public void RegisteredAccountLogsInKeepsItsTokenOnAWrongPasswordAndLogsOut()
        {
            var helper = ValsaNiaHelper.GetInstance();
            var (user, password) = Register(helper, 0, FreshPhone());
            Assert.True(Login(helper, user, password).success);
            // A failed login must not drop the earlier session; GetUserInfo still succeeds
            // afterwards.
            Assert.False(Login(helper, user, password + "x").success);
            Assert.True(LocalServer.Await<GetUserInfoResult>(helper.GetUserInfo).success);

            bool loggedOut = false;
            helper.Logout(ok => loggedOut = ok);
            // The assert comes right after the call, so Logout must invoke its callback before it
            // returns.
            Assert.True(loggedOut);
            // After logout the server answers GetUserInfo with its not-logged-in message.
            Assert.Equal("尚未登录", LocalServer.Await<GetUserInfoResult>(helper.GetUserInfo).message);
        }

        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        public void ResetPasswordByVerifiedPhoneOrEmailLetsTheNewPasswordLogIn(int serverIndex)
        {
            var helper = ValsaNiaHelper.GetInstance();
            // Server index 0 uses a phone number and index 1 uses an email address.
            string account = serverIndex == 0 ? FreshPhone() : FreshEmail();
            var (user, password) = Register(helper, serverIndex, account);
            // A second code is requested after registering, and the reset must use it.
            int code = SendCode(helper, serverIndex, account);

            var reset = LocalServer.Await<RequestResult>(cb => helper.ResetPassword(serverIndex, user, account, code, "new-pass", cb));

            Assert.Equal(0, reset.code);
            Assert.False(Login(helper, user, password).success);
            Assert.True(Login(helper, user, "new-pass").success);
        }

        [Fact]
        public void ResetPasswordRefusesABadCodeAnUnboundAccountAndABadServerIndex()
        {
            var helper = ValsaNiaHelper.GetInstance();
            string phone = FreshPhone();
            var (user, _) = Register(helper, 0, phone);
            int code = SendCode(helper, 0, phone);

            // A wrong code gives -10, and an unknown user (the name with "x" appended) gives -12.
            Assert.Equal(-10, LocalServer.Await<RequestResult>(cb => helper.ResetPassword(0, user, phone, Wrong(code), "p", cb)).code);
            Assert.Equal(-12, LocalServer.Await<RequestResult>(cb => helper.ResetPassword(0, user + "x", phone, code, "p", cb)).code);
            RequestResult badIndex = null;
            // Server index 3 is refused with -10 at once, through the callback and with no
            // request.
            helper.ResetPassword(3, user, phone, code, "p", r => badIndex = r);
            Assert.Equal(-10, badIndex.code);
        }

        [Fact]
        public void ResetPasswordFindsTheAccountIgnoringCase()
        {
            var helper = ValsaNiaHelper.GetInstance();
            string phone = FreshPhone();
            var (user, _) = Register(helper, 0, phone);
            int code = SendCode(helper, 0, phone);

            // An upper-cased user name must still find the account.
            Assert.Equal(0, LocalServer.Await<RequestResult>(cb => helper.ResetPassword(0, user.ToUpperInvariant(), phone, code, "new-pass", cb)).code);
            Assert.True(Login(helper, user, "new-pass").success);
        }

        [Fact]
        public void UserInfoReturnsWhatWasSavedAndNeedsALogin()
        {
            var helper = ValsaNiaHelper.GetInstance();
            // The nickname holds spaces and '&', and a later one holds '+', so values must survive
            // being sent as form fields.
            var info = new UserInfoExtended { nickname = "弓手 一号&", avatarUrl = "http://a/b.png", gender = 2, city = "Wuhan" };
            Assert.Equal("尚未登录", LocalServer.Await<GetUserInfoResult>(helper.GetUserInfo).message);
            // GetUserInfoResult reports the message in message, while RequestResult uses msg.
            Assert.Equal("尚未登录", LocalServer.Await<RequestResult>(cb => helper.SaveUserName("n", cb)).msg);
            Assert.Equal("尚未登录", LocalServer.Await<RequestResult>(cb => helper.SaveUserInfo(info, cb)).msg);
            var (user, password) = Register(helper, 0, FreshPhone());
            Login(helper, user, password);

            Assert.Equal(0, LocalServer.Await<RequestResult>(cb => helper.SaveUserName("射手 + 二号", cb)).code);
            Assert.Equal("射手 + 二号", LocalServer.Await<GetUserInfoResult>(helper.GetUserInfo).userInfo.nickname);
            Assert.Equal(0, LocalServer.Await<RequestResult>(cb => helper.SaveUserInfo(info, cb)).code);
            var saved = LocalServer.Await<GetUserInfoResult>(helper.GetUserInfo).userInfo;
            // Only the nickname, avatar and gender are compared after the save.
            Assert.Equal((info.nickname, info.avatarUrl, info.gender), (saved.nickname, saved.avatarUrl, saved.gender));
        }

        [Fact]
        public void SeasonRankQueriesListUploadedResultsInScoreOrder()
        {
            var (a, userA) = LoggedIn(ValsaNiaHelper.GetInstance());
            // NewInstance gives a second helper with its own login, so there are two players on
            // the same secret.
            var (b, userB) = LoggedIn(ValsaNiaHelper.NewInstance());
            string secret = Fresh("s");
            Assert.Equal(0, LocalServer.Await<RequestResult>(cb => a.UploadSeasonSinglePlayerGameRes(secret, 50, cb)).code);
            Assert.Equal(0, LocalServer.Await<RequestResult>(cb => b.UploadSeasonSinglePlayerGameRes(secret, 80, cb)).code);
            var before = (JArray)LocalServer.Await<RequestResult>(cb => a.GetSeasonRankListByGameType(secret, 0, "", "", "", cb)).data;
            // Scores 50 for A and 80 for B list B first.
            Assert.Equal(new[] { userB, userA }, before.Select(e => (string)e["nickname"]));
            int idB = (int)before[0]["userId"];

            // A PK result of 100 against B is added to A's total, giving 150, while B stays at 80.
            Assert.Equal(0, LocalServer.Await<RequestResult>(cb => a.UploadSeasonPKGameRes("room", secret, idB, 100, cb)).code);

            var all = (JArray)LocalServer.Await<RequestResult>(cb => b.GetSeasonRankListByGameType(secret, 0, "", "", "", cb)).data;
            Assert.Equal(new[] { (userA, 150L), (userB, 80L) }, all.Select(e => ((string)e["nickname"], (long)e["score"])));
            // The custom range 0 to 1 returns only the top entry.
            var top = (JArray)LocalServer.Await<RequestResult>(cb => b.GetSeasonRankListByCustom(secret, 0, "", "", "", 0, 1, cb)).data;
            Assert.Equal(userA, (string)Assert.Single(top)["nickname"]);
            var mine = (JObject)LocalServer.Await<RequestResult>(cb => b.GetUserRankByGameType(secret, 0, "", "", "", 0, 10, cb)).data;
            // B's own rank is second, with 80.
            Assert.Equal((2, 80L), ((int)mine["rank"], (long)mine["score"]));
        }

        [Fact]
        public void CustomLeaderboardKeepsEachPlayersBestAndRefusesANegativeScoreWithoutARequest()
        {
            var (a, userA) = LoggedIn(ValsaNiaHelper.GetInstance());
            var (b, userB) = LoggedIn(ValsaNiaHelper.NewInstance());
            string secret = Fresh("s");
            foreach (int score in new[] { 10, 30, 20 })
                Assert.Equal(0, LocalServer.Await<RequestResult>(cb => a.UploadCustomLeaderboardScore(secret, 7, 1, 2, 3, score, cb)).code);
            Assert.Equal(0, LocalServer.Await<RequestResult>(cb => b.UploadCustomLeaderboardScore(secret, 7, 1, 2, 3, 0, cb)).code);
            RequestResult refused = null;
            // A negative score is refused in the callback before any request is sent.
            b.UploadCustomLeaderboardScore(secret, 7, 1, 2, 3, -40, r => refused = r);
            Assert.Equal("分数不能小于0", refused.msg);

            var board = (JArray)LocalServer.Await<RequestResult>(cb => b.GetCustomLeaderboard(secret, 7, 1, 2, 3, 0, cb)).data;

            Assert.Equal(new[] { (userA, 30), (userB, 0) }, board.Select(e => ((string)e["nickname"], (int)e["score"])));
        }

        [Fact]
        public void LeaderboardCallsAnswerNotLoggedInWithoutARequest()
        {
            var helper = ValsaNiaHelper.GetInstance();
            var calls = new Action<Action<RequestResult>>[]
            {
                cb => helper.UploadSeasonSinglePlayerGameRes("s", 1, cb),
                cb => helper.UploadSeasonPKGameRes("r", "s", 1, 1, cb),
                cb => helper.GetSeasonRankListByGameType("s", 0, "", "", "", cb),
                cb => helper.GetSeasonRankListByCustom("s", 0, "", "", "", 0, 1, cb),
                cb => helper.GetUserRankByGameType("s", 0, "", "", "", 0, 1, cb),
                cb => helper.UploadCustomLeaderboardScore("s", 1, 1, 1, 1, 1, cb),
                cb => helper.GetCustomLeaderboard("s", 1, 1, 1, 1, 0, cb),
            };
            // Each call must answer synchronously. result?.msg turns a missing callback into a
            // failed comparison with null instead of a NullReferenceException.
            foreach (var call in calls)
            {
                RequestResult result = null;
                call(r => result = r);
                Assert.Equal("尚未登录", result?.msg);
            }
        }

        [Fact]
        public void PostToAnUnreachableServerAnswersTheNetworkError()
        {
            var helper = ValsaNiaHelper.GetInstance();
            var result = LocalServer.Await<RequestResult>(cb => helper.StartCoroutine(
                ValsaNiaNetwork.Post("http://127.0.0.1:" + FreePort() + "/x", new WWWForm(), cb)));
            Assert.Equal((-9999, "网络出错"), (result.code, result.msg));
        }

        [Fact]
        public void RemoteCalibrationRecordIsSavedWhenCompleteAndRestoredForTheSameMac()
        {
            string mac = FreshMac();
            var (helper, bow) = ConnectBow();
            // The bow sends its MAC string first, which links the calibration record to that MAC.
            bow.Send(mac);
            EngineStandIn.RunFrames(3);
            helper.StartGyrCalibration();
            int time = 0;
            // 2001 identity packets at 10 ms steps. Completing the gyro calibration alone must not
            // store a record.
            for (int i = 0; i <= 2000; i++)
                bow.Send(NineAxisPacket.Encode(Quaternion.identity, Vector3.zero, time += 10));
            EngineStandIn.RunFrames(3);
            Assert.True(helper.IsGyrCompleted());
            Assert.Null(StoredRecord(helper, mac));

            helper.StartMagCalibration();
            // 24 yaws times 7 pitches gives 168 orientations to complete the magnetometer
            // calibration, after which a record is stored.
            for (int yaw = 0; yaw < 360; yaw += 15)
                for (int pitch = -75; pitch <= 75; pitch += 25)
                    bow.Send(NineAxisPacket.Encode(Quaternion.Euler(pitch, yaw, 0), Vector3.zero, time += 10));
            EngineStandIn.RunFrames(3);
            Assert.True(helper.IsMagCompleted());
            Assert.NotEmpty(StoredRecord(helper, mac));

            // After the engine reset and a reconnect, the calibration starts incomplete. Once the
            // same MAC is sent, both parts must be restored within five seconds.
            EngineStandIn.Reset();
            SimulatedBleDevice.ClearNearby();
            var (again, sameBow) = ConnectBow();
            Assert.False(again.IsGyrCompleted());
            sameBow.Send(mac);
            Assert.True(EngineStandIn.RunUntil(() => again.IsGyrCompleted() && again.IsMagCompleted(), 5f));
        }

        [Fact]
        public void LoadSpriteGivesAnImageSizedSpriteAndNothingForAFailingUrl()
        {
            int port = FreePort();
            byte[] png = Png(256, 128);
            using var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            // Serves the PNG at one path and answers 404 everywhere else.
            Task.Run(() => Serve(listener, "/bow.png", png));
            var helper = ValsaNiaHelper.GetInstance();

            var sprite = LocalServer.Await<Sprite>(cb => helper.StartCoroutine(ValsaNiaNetwork.LoadSprite("http://127.0.0.1:" + port + "/bow.png", cb)));
            // The sprite covers the whole 256×128 image from the origin.
            Assert.Equal((0f, 0f, 256f, 128f), (sprite.rect.x, sprite.rect.y, sprite.rect.width, sprite.rect.height));

            bool ended = false, called = false;
            // Then marks when the coroutine ends, so the test can see that the failing URL
            // finished without calling back.
            helper.StartCoroutine(Then(ValsaNiaNetwork.LoadSprite("http://127.0.0.1:" + port + "/missing.png", s => called = true), () => ended = true));
            Assert.True(EngineStandIn.RunUntil(() => ended, 10f));
            Assert.False(called);
        }

        // ---- helpers ----

        private static string Fresh(string prefix) => prefix + Guid.NewGuid().ToString("N").Substring(0, 12);

        /// <summary>
        /// "139" followed by a non-negative hash modulo 10^8, without zero padding, so it has up to
        /// eight more digits.
        /// </summary>
        private static string FreshPhone() => "139" + (Guid.NewGuid().GetHashCode() & 0x7FFFFFFF) % 100000000;

        private static string FreshEmail() => Fresh("m") + "@example.com";

        private static string FreshMac() =>
            "{" + string.Join(":", Guid.NewGuid().ToByteArray().Take(6).Select(b => b.ToString("X2"))) + "}";

        /// <summary>
        /// Gives a code that never equals the input: 123456 becomes 123457, and 999999 wraps to 1.
        /// </summary>
        private static int Wrong(int code) => code % 999999 + 1;

        /// <summary>Has the server send a code to the phone (serverIndex 0) or mail address, and reads it off.</summary>
        private static int SendCode(ValsaNiaHelper helper, int serverIndex, string account)
        {
            var sent = LocalServer.Await<RequestResult>(cb =>
            {
                if (serverIndex == 0)
                    helper.SendPhoneValidateCode(account, 0, cb);
                else
                    helper.SendEmailValidateCode(account, 0, cb);
            });
            Assert.Equal(0, sent.code);
            // The code is read from the server's record for that account.
            return LocalServer.LastCode(account);
        }

        private static (string user, string password) Register(ValsaNiaHelper helper, int serverIndex, string account)
        {
            bool phone = serverIndex == 0;
            int code = SendCode(helper, serverIndex, account);
            string user = Fresh("u"), password = Fresh("p");
            // The same attempt is made twice: a wrong code must be refused before the right one
            // registers. Phone accounts go in the phone argument, and email accounts go in the
            // email argument.
            RequestResult Attempt(int sentCode) => LocalServer.Await<RequestResult>(cb =>
                helper.Register(serverIndex, user, password, phone ? "" : account, phone ? account : "", sentCode, cb));
            Assert.NotEqual(0, Attempt(Wrong(code)).code);
            Assert.Equal(0, Attempt(code).code);
            return (user, password);
        }

        private static LoginResult Login(ValsaNiaHelper helper, string user, string password) =>
            LocalServer.Await<LoginResult>(cb => helper.Login("game", "channel", user, password, cb));

        private static (ValsaNiaHelper helper, string user) LoggedIn(ValsaNiaHelper helper)
        {
            var (user, password) = Register(helper, 0, FreshPhone());
            Assert.True(Login(helper, user, password).success);
            return (helper, user);
        }

        private static string StoredRecord(ValsaNiaHelper helper, string mac)
        {
            var form = new WWWForm();
            form.AddField("mac", mac);
            var result = LocalServer.Await<RequestResult>(cb =>
                helper.StartCoroutine(ValsaNiaNetwork.Post(ServerUrl + "/BelraLio/getCalibrateRecord", form, cb)));
            // A non-zero code means no record is stored, which is reported as null.
            return result.code == 0 ? (string)result.data : null;
        }

        private static IEnumerator Then(IEnumerator routine, Action after)
        {
            // Yielding the inner routine makes the runner finish it before after runs.
            yield return routine;
            after();
        }

        private static int FreePort()
        {
            // Binding to port 0 lets the operating system pick a free port, which is read back and
            // then released.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private static async Task Serve(HttpListener listener, string path, byte[] body)
        {
            try
            {
                while (true)
                {
                    // GetContextAsync throws once the listener is disposed at the end of the test,
                    // which ends the loop.
                    var context = await listener.GetContextAsync();
                    if (context.Request.Url.AbsolutePath == path)
                        context.Response.OutputStream.Write(body);
                    else
                        context.Response.StatusCode = 404;
                    context.Response.Close();
                }
            }
            catch (Exception)
            {
                // the listener was closed
            }
        }

        /// <summary>A black RGB PNG of the given size.</summary>
        private static byte[] Png(int width, int height)
        {
            var pixels = new MemoryStream();
            // Each row is a zero filter byte followed by three zero bytes per pixel, so 256×128
            // gives 128 × 769 = 98432 bytes. leaveOpen keeps pixels readable after the zlib stream
            // flushes on dispose.
            using (var zlib = new ZLibStream(pixels, CompressionLevel.Fastest, true))
                zlib.Write(new byte[height * (1 + width * 3)]);
            var png = new MemoryStream();
            png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
            // The PNG signature comes first. IHDR holds width and height big-endian, then bit
            // depth 8, colour type 2 (RGB) and zero compression, filter and interlace.
            Chunk(png, "IHDR", BigEndian(width).Concat(BigEndian(height)).Concat(new byte[] { 8, 2, 0, 0, 0 }).ToArray());
            Chunk(png, "IDAT", pixels.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        private static void Chunk(Stream png, string type, byte[] data)
        {
            // The CRC covers the type and data. The length field counts only the data.
            byte[] typed = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            uint crc = 0xFFFFFFFF;
            // Standard CRC-32: it starts at 0xFFFFFFFF, shifts each byte through the reflected
            // polynomial 0xEDB88320, and the result is inverted when written.
            foreach (byte b in typed)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++)
                    crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            png.Write(BigEndian(data.Length));
            png.Write(typed);
            png.Write(BigEndian((int)~crc));
        }

        /// <summary>
        /// Most significant byte first, so 256 becomes 00 00 01 00.
        /// </summary>
        private static byte[] BigEndian(int value) =>
            new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
    }
}
