/*
 * Wraps the HTTP calls a Unity game makes to a business server for calibration records, phone and
 * email verification codes, registration, password reset, login, user profile and leaderboards.
 * Almost every public method builds a URL from serverURL, puts its arguments in the query string
 * or a WWWForm, and starts the static Post coroutine. Post decodes the JSON reply into a
 * RequestResult, or hands back a default RequestResult (code -9999, network error message) when
 * the request does not succeed. Login stores a token that the profile and leaderboard calls need;
 * without it they answer locally and send nothing. SetLocal switches every later URL to a plain
 * HTTP address on a fixed port.
 */
using System;
using System.Collections;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;
using BelraLio;

namespace BelraLio
{
    /// <summary>
    /// 请求结果
    /// </summary>
    public class RequestResult
    {
        /// <summary>
        /// 返回的数据对象
        /// </summary>
        public object data;

        /// <summary>
        /// 返回码
        /// </summary>
        public int code = -9999;

        /// <summary>
        /// 返回的消息
        /// </summary>
        public string msg = "网络出错";
    }

    /// <summary>
    /// LoginNotify json数据
    /// </summary>
    public class LoginResult
    {
        /// <summary>
        /// 登录是否成功
        /// </summary>
        public bool success;

        /// <summary>
        /// 登录的提示信息
        /// </summary>
        public string message;
    }
    /// <summary>
    /// GetUserInfo json数据
    /// </summary>
    public class GetUserInfoResult
    {
        /// <summary>
        /// 获取用户信息是否成功
        /// </summary>
        public bool success;

        /// <summary>
        /// 获取用户信息的提示
        /// </summary>
        public string message;

        /// <summary>
        /// 用户信息对象，当success是true的时候有效
        /// </summary>
        public UserInfo userInfo;
    }
    /// <summary>
    /// 用户信息
    /// </summary>
    public class UserInfo
    {
        /// <summary>
        /// 昵称
        /// </summary>
        public string nickname;
        /// <summary>
        /// 头像图标的URL
        /// </summary>
        public string avatarUrl;
        /// <summary>
        /// 性别: 0=未知 1=男 2=女
        /// </summary>
        public int gender;
    }
    /// <summary>
    /// 扩展的用户信息
    /// </summary>
    public class UserInfoExtended
    {
        /// <summary>
        /// 头像URL
        /// </summary>
        public string avatarUrl;
        /// <summary>
        /// 昵称
        /// </summary>
        public string nickname;
        /// <summary>
        /// 性别: 0=未知 1=男 2=女
        /// </summary>
        public int gender;
        /// <summary>
        /// 生日，yyyy-MM-dd格式的字符串
        /// </summary>
        public string birthday;
        /// <summary>
        /// 国家
        /// </summary>
        public string country;
        /// <summary>
        /// 省
        /// </summary>
        public string state;
        /// <summary>
        /// 市
        /// </summary>
        public string city;
    }

    /// <summary>
    /// 负责网络服务的对象
    /// </summary>
    public class ValsaNiaNetwork : MonoBehaviour
    {
        /// <summary>
        /// Supplies calibrateDataStorageMode, which decides whether calibration records go to
        /// PlayerPrefs or to the server; it must be assigned before either calibration method is
        /// called.
        /// </summary>
        public ValsaNiaHelper valsaNiaHelper;

        /// <summary>
        /// Static, so the choice of host is shared by every ValsaNiaNetwork instance; while isLocal
        /// is false the online host is used and this value is ignored.
        /// </summary>
        private static string localIPAddress = "192.168.0.108";
        private static bool isLocal = false;

        /// <summary>
        /// Takes effect for every URL built afterwards, since serverURL is recomputed on each read;
        /// no method here sets isLocal back to false.
        /// </summary>
        public static void SetLocal(string ip)
        {
            isLocal = true;
            localIPAddress = ip;

            Debug.Log($"[ValsaNiaNetwork] 设置IP: {ip}");
        }

        /// <summary>
        /// 本地调试时为IP加端口，线上环境为域名
        /// </summary>
        static string serverURL
        {
            get
            {
                if (isLocal)
                {
                    return "http://" + localIPAddress + ":11432" + serverPath;
                }
                return "https://business-server.example" + serverPath;
            }
        }
        static string serverPath = "/ValsaNiaBusinessServer";

        /// <summary>
        /// Null means not logged in; Login sets it when the reply code is 0 and Logout clears it.
        /// It is per instance, so each component keeps its own session.
        /// </summary>
        private string loginToken;
        internal void SaveCalibrateRecord(string mac, string record)
        {
            // Any mode other than Local or Remote does nothing, and the remote branch passes a
            // null callback, so the server's reply is never seen by the caller.
            if (valsaNiaHelper.calibrateDataStorageMode == CalibrateDataStorageMode.Local)
            {
                // A null record is stored as an empty string, which reads back the same as a key
                // that was never written.
                PlayerPrefs.SetString(GetCalibrateDataStorageLocalKey(mac), record == null ? "" : record);
            }
            else if (valsaNiaHelper.calibrateDataStorageMode == CalibrateDataStorageMode.Remote)
            {
                WWWForm form = new WWWForm();
                form.AddField("mac", mac);
                form.AddField("record", record == null ? "" : record);

                string url = serverURL + "/BelraLio/saveCalibrateRecord";
                StartCoroutine(Post(url, form, null));
            }
        }
        /// <summary>
        /// In Local mode the callback runs at once, with an empty string when nothing is stored. In
        /// Remote mode it runs later, and only when the reply code is 0, so after a failed request
        /// the callback is never called.
        /// </summary>
        internal void GetCalibrateRecord(string mac, System.Action<string> callback)
        {
            if (valsaNiaHelper.calibrateDataStorageMode == CalibrateDataStorageMode.Local)
            {
                string record = PlayerPrefs.GetString(GetCalibrateDataStorageLocalKey(mac), "");
                callback?.Invoke(record);
            }
            else if (valsaNiaHelper.calibrateDataStorageMode == CalibrateDataStorageMode.Remote)
            {
                WWWForm form = new WWWForm();
                form.AddField("mac", mac);

                string url = serverURL + "/BelraLio/getCalibrateRecord";
                StartCoroutine(Post(url, form, (res) => {
                    // The record is taken from data as a string; data of another JSON type gives
                    // null.
                    if (res.code == 0)
                        callback?.Invoke(res.data as string);
                }));
            }
        }

        /// <summary>
        /// The key joins a fixed prefix, the mac and a fixed version string with underscores, so
        /// records are kept per device. Changing either constant makes previously saved records
        /// unreachable under the new key.
        /// </summary>
        private string GetCalibrateDataStorageLocalKey(string mac)
        {
            string keyName = "CalibrateDataStorage";
            string version = "1.0.0";
            return keyName + "_" + mac + "_" + version;
        }

        /// <summary>
        /// 发送短信验证码
        /// </summary>
        /// <param name="phone"></param>
        /// <param name="callback"></param>
        public void SendPhoneValidateCode(string phone, int language, Action<RequestResult> callback)
        {
            // The phone is URL-escaped and language goes in as its integer value; the empty form
            // still makes the request a POST.
            string url = serverURL + "/phoneValidate/sendPhoneValidateCode" +
                string.Format("?phone={0}&language={1}",
                UnityWebRequest.EscapeURL(phone), language);
            StartCoroutine(Post(url, new WWWForm(), callback));
        }
        /// <summary>
        /// 验证短信验证码
        /// </summary>
        /// <param name="phone"></param>
        /// <param name="code"></param>
        /// <param name="callback"></param>
        public void ValidatePhoneCode(string phone, int code, Action<RequestResult> callback)
        {
            // The code is sent as a plain integer, so a code entered with leading zeros loses them
            // before it reaches the server.
            string url = serverURL + "/phoneValidate/validatePhone" +
                string.Format("?phone={0}&code={1}",
                UnityWebRequest.EscapeURL(phone), code);
            StartCoroutine(Post(url, new WWWForm(), callback));
        }

        /// <summary>
        /// 发送邮箱验证码
        /// </summary>
        /// <param name="email"></param>
        /// <param name="language">语言<see cref="LanguageValues"/></param>
        /// <param name="callback"></param>
        public void SendEmailValidateCode(string email, int language, Action<RequestResult> callback)
        {
            // Same shape as the phone version, with the escaped email in place of the phone.
            string url = serverURL + "/emailValidate/sendEmailValidateCode" +
                string.Format("?email={0}&language={1}",
                UnityWebRequest.EscapeURL(email), language);
            StartCoroutine(Post(url, new WWWForm(), callback));
        }
        /// <summary>
        /// 验证邮箱验证码
        /// </summary>
        /// <param name="email"></param>
        /// <param name="code"></param>
        /// <param name="callback"></param>
        public void ValidateEmailCode(string email, int code, Action<RequestResult> callback)
        {
            string url = serverURL + "/emailValidate/validateEmail" +
                string.Format("?email={0}&code={1}",
                UnityWebRequest.EscapeURL(email), code);
            StartCoroutine(Post(url, new WWWForm(), callback));
        }

        /// <summary>
        /// 验证码注册
        /// </summary>
        /// <param name="serverIndex">服务器索引</param>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <param name="email"></param>
        /// <param name="phone">手机号</param>
        /// <param name="code">验证码</param>
        /// <param name="callback">注册结果</param>
        public void RegisterByCode(int serverIndex,
            string username, string password, string email, string phone, int code,
            Action<RequestResult> callback)
        {
            // Text fields are escaped in the query string, while the password alone travels in the
            // form body.
            string url = serverURL + "/gameLogin/registerByCode" +
                string.Format("?serverIndex={0}", serverIndex) +
                "&username=" + UnityWebRequest.EscapeURL(username) +
                "&email=" + UnityWebRequest.EscapeURL(email) +
                "&phone=" + UnityWebRequest.EscapeURL(phone) +
                string.Format("&code={0}", code);
            WWWForm form = new WWWForm();
            form.AddField("password", password);
            StartCoroutine(Post(url, form, callback));
        }

        /// <summary>
        /// 通过手机号或者邮箱重置密码
        /// </summary>
        /// <param name="serverIndex">服务器索引</param>
        /// <param name="account">游戏账户名</param>
        /// <param name="codeAccount">手机号或者邮箱账户</param>
        /// <param name="code">验证码</param>
        /// <param name="newPassword">新密码</param>
        /// <param name="callback">结果回调</param>
        public void ResetPasswordByAccount(int serverIndex,
            string account, string codeAccount, int code, string newPassword,
            Action<RequestResult> callback)
        {
            // Runs as a coroutine because the reset needs three requests in order, each depending
            // on the previous reply.
            StartCoroutine(ResetPasswordByAccountCoroutine(
                serverIndex, account, codeAccount, code, newPassword, callback));
        }

        private IEnumerator ResetPasswordByAccountCoroutine(int serverIndex,
            string account, string codeAccount, int code, string newPassword,
            Action<RequestResult> callback)
        {
            // Only indexes 0, 1 and 2 are accepted; anything else reports code -10 without sending
            // a request.
            if (serverIndex < 0 || serverIndex > 2)
            {
                callback?.Invoke(new RequestResult() { code = -10, msg = "serverIndex 错误！" });
                yield break;
            }

            // Index 0 takes the phone route, while 1 and 2 both take the email route.
            bool isPhone = serverIndex == 0;
            // 1. 先校验验证码
            string validateUrl = isPhone
                ? $"{serverURL}/phoneValidate/validatePhone?phone={UnityWebRequest.EscapeURL(codeAccount)}&code={code}"
                : $"{serverURL}/emailValidate/validateEmail?email={UnityWebRequest.EscapeURL(codeAccount)}&code={code}";

            RequestResult validateResult = null;

            // Yielding Post's enumerator runs it inside this coroutine, so execution resumes only
            // after the reply, with the result captured through the lambda.
            yield return Post(validateUrl, new WWWForm(), result =>
            {
                validateResult = result;
            });

            // A failed request, a failed decode or a non-zero code all end the chain with code -10
            // and a phone- or email-specific message.
            if (validateResult == null || validateResult.code != 0)
            {
                callback?.Invoke(new RequestResult() { code = -10, msg = isPhone ? "手机号验证码验证失败" : "邮箱验证码验证失败" });
                yield break;
            }
            // 2. 验证码验证成功后，调用查询列表接口
            JObject data = validateResult.data as JObject;
            // The verified account, timestamp and sign from the validation reply's data are passed
            // on unchanged to the list request.
            string verifiedAccount = data.Value<string>(isPhone ? "phone" : "email");
            long timestamp = data.Value<long>("timestamp");
            string sign = data.Value<string>("sign");
            RequestResult listResult = null;

            string listUrl = isPhone
                ? $"{serverURL}/gameLogin/listUsernamesByPhone"
                : $"{serverURL}/gameLogin/listUsernamesByEmail";

            WWWForm listForm = new WWWForm();
            listForm.AddField(isPhone ? "phone" : "email", verifiedAccount);
            listForm.AddField("timestamp", timestamp.ToString());
            listForm.AddField("sign", sign);

            // Sends the verified account with its timestamp and sign to the phone or email list
            // endpoint, depending on isPhone.
            yield return Post(listUrl, listForm, result =>
            {
                listResult = result;
            });

            // Any failure of the list request is reported to the caller as code -11.
            if (listResult == null || listResult.code != 0)
            {
                callback?.Invoke(new RequestResult() { code = -11, msg = "未找到绑定的账号" });
                yield break;
            }

            // 3. 在账号列表中查找是否包含要修改的账号
            JArray users = listResult.data as JArray;
            bool matched = false;
            // Each entry of the returned array is expected to carry its own username, timestamp
            // and sign; only the matching entry's values are used for the reset.
            foreach (JToken item in users)
            {
                string username = item.Value<string>("username");
                long ts = item.Value<long>("timestamp");
                string sgn = item.Value<string>("sign");
                ValsaNiaLogger.Log(this, "server: " + username + " vs account: " + account);
                // The match ignores case, so an account of "Alice" matches a listed username of
                // "alice"; only the first match is used.
                if (account.ToLower() == username.ToLower())
                {
                    matched = true;
                    ValsaNiaLogger.Log(this, "匹配成功：" + username.ToLower());
                    string resetUrl = $"{serverURL}/gameLogin/resetPassword";

                    WWWForm resetForm = new WWWForm();
                    resetForm.AddField("sign", sgn);
                    resetForm.AddField("timestamp", ts.ToString());
                    resetForm.AddField("username", username);
                    resetForm.AddField("password", newPassword);

                    // The caller's callback goes straight to Post, so on a match the caller
                    // receives the server's reset reply rather than a locally built result.
                    yield return Post(resetUrl, resetForm, callback);

                    yield break;
                }
            }
            // 4. 未匹配到账号
            if (!matched)
            {
                // Reached when the list is empty or no username matched, and reports code -12.
                callback?.Invoke(new RequestResult() { code = -12, msg = "未找到对应账号绑定" });
                yield break;
            }
        }

        /// <summary>
        /// 登录
        /// </summary>
        public void Login(string gameID, string channelID, string username, string password, Action<LoginResult> callback)
        {
            // Credentials go in the form body together with the game and channel identifiers.
            WWWForm form = new WWWForm();
            form.AddField("gameID", gameID);
            form.AddField("channelID", channelID);
            form.AddField("username", username);
            form.AddField("password", password);

            string url = serverURL + "/BelraLio/login";
            StartCoroutine(Post(url, form,
                res => {
                    // Only code 0 counts as success; the token is then read from data as a string,
                    // so data of any other type leaves the token null.
                    bool success = res.code == 0;
                    if (success)
                        loginToken = res.data as string;

                    LoginResult result = new LoginResult();
                    result.success = success;
                    // The message is copied for both outcomes, so a failed request passes on the
                    // default network error message.
                    result.message = res.msg;
                    callback?.Invoke(result);
                }));
        }

        /// <summary>
        /// 退出登录
        /// </summary>
        /// <param name="callback"></param>
        public void Logout(System.Action<bool> callback)
        {
            // Purely local: no request is sent and the callback always receives true.
            this.loginToken = null;

            callback?.Invoke(true);
        }

        /// <summary>
        /// 获取用户信息
        /// </summary>
        /// <param name="callback"></param>
        public void GetUserInfo(System.Action<GetUserInfoResult> callback)
        {
            // success starts false, so every path except a code-0 reply reports failure.
            GetUserInfoResult result = new GetUserInfoResult();
            if(loginToken == null)
            {
                result.message = "尚未登录";
                callback?.Invoke(result);
                return;
            }

            WWWForm form = new WWWForm();
            form.AddField("token", loginToken);

            string url = serverURL + "/BelraLio/getUserInfo";
            StartCoroutine(Post(url, form,
                res => {
                    if (res.code == 0)
                    {
                        // The data object is mapped onto UserInfo by field name, so JSON keys must
                        // match nickname, avatarUrl and gender.
                        JObject json = res.data as JObject;
                        UserInfo info = json.ToObject<UserInfo>();
                        result.success = true;
                        result.userInfo = info;
                    }

                    // The message is set for success and failure alike, after userInfo is filled
                    // in.
                    result.message = res.msg;
                    callback?.Invoke(result);
                }));
        }

        /// <summary>
        /// 保存用户昵称
        /// </summary>
        /// <param name="nickname"></param>
        /// <param name="callback"></param>
        public void SaveUserName(string nickname, Action<RequestResult> callback)
        {
            if(loginToken == null)
            {
                // The returned code stays at its default of -9999, the same as a network failure,
                // so callers can tell this case apart only by the message.
                callback?.Invoke(new RequestResult() { msg = "尚未登录" });
                return;
            }

            // The nickname is escaped; the token is appended as it is.
            string url = serverURL + "/BelraLio/saveUserName?token=" + loginToken +
                "&nickname=" + UnityWebRequest.EscapeURL(nickname);
            StartCoroutine(Post(url, new WWWForm(), callback));
        }

        /// <summary>
        /// 保存用户信息
        /// </summary>
        /// <param name="userInfo"></param>
        /// <param name="callback">回调 ，jsondata不为0表示成功</param>
        public void SaveUserInfo(UserInfoExtended userInfo, Action<RequestResult> callback)
        {
            if (loginToken == null)
            {
                callback?.Invoke(new RequestResult() { msg = "尚未登录" });
                return;
            }
            // Unlike the other calls, the profile is sent as a JSON body with UserInfoExtended's
            // field names as keys.
            string body = JsonConvert.SerializeObject(userInfo);

            // Built by hand because Post only sends form data; the raw upload handler and the JSON
            // content type carry the body, and SendRequest disposes the request afterwards.
            UnityWebRequest request = new UnityWebRequest
                (serverURL + "/BelraLio/saveUserInfo?token="+ loginToken , "POST");
            byte[] byteBody = Encoding.UTF8.GetBytes(body);
            request.uploadHandler = new UploadHandlerRaw(byteBody);
            request.downloadHandler = new DownloadHandlerBuffer();
            request.SetRequestHeader("Content-Type", "application/json");

            StartCoroutine(SendRequest(request, callback));
        }

        /// <summary>
        /// 上传单机游戏成绩
        /// </summary>
        /// <param name="secret"></param>
        /// <param name="score"></param>
        /// <param name="callback"></param>
        public void UploadSeasonSinglePlayerGameRes(string secret, int score, Action<RequestResult> callback)
        {
            if (loginToken == null)
            {
                callback?.Invoke(new RequestResult() { msg = "尚未登录" });
                return;
            }

            // The secret is escaped while the score goes in as a plain integer.
            string url = serverURL + string.Format("/BelraLio/UploadSeasonSinglePlayerGameRes?" +
                "token={0}&secret={1}&score={2}",
                loginToken, UnityWebRequest.EscapeURL(secret), score);
            StartCoroutine(Post(url, new WWWForm(), callback));
        }

        /// <summary>
        /// 上传PK对战积分
        /// </summary>
        /// <param name="roomKey"></param>
        /// <param name="secret"></param>
        /// <param name="p2ID"></param>
        /// <param name="gameRes"></param>
        /// <param name="callback"></param>
        public void UploadSeasonPKGameRes(string roomKey, string secret, int p2ID, int gameRes,
            Action<RequestResult> callback)
        {
            if (loginToken == null)
            {
                callback?.Invoke(new RequestResult() { msg = "尚未登录" });
                return;
            }

            // The opponent ID and game result are integers; the room key and secret are escaped.
            string url = serverURL + "/BelraLio/UploadSeasonPKGameRes?" +
                "token=" + loginToken +
                "&roomKey=" + UnityWebRequest.EscapeURL(roomKey) +
                "&secret=" + UnityWebRequest.EscapeURL(secret) +
                string.Format("&p2ID={0}", p2ID) +
                string.Format("&gameRes={0}", gameRes);
            StartCoroutine(Post(url, new WWWForm(), callback));
        }

        /// <summary>
        /// 获取单机类型的游戏榜单
        /// </summary>
        /// <param name="secret"></param>
        /// <param name="rankArea"></param>
        /// <param name="country"></param>
        /// <param name="state"></param>
        /// <param name="city"></param>
        /// <param name="callback"></param>
        public void GetSeasonRankListByGameType(string secret, int rankArea,
            string country, string state, string city,
            Action<RequestResult> callback)
        {
            if (loginToken == null)
            {
                callback?.Invoke(new RequestResult() { msg = "尚未登录" });
                return;
            }

            // rankArea goes in as an integer next to the escaped country, state and city codes,
            // which the server receives under keys ending in Code.
            string url = serverURL + "/BelraLio/GetSeasonRankListByGameType?" +
                "token=" + loginToken +
                string.Format("&rankArea={0}", rankArea) +
                "&secret=" + UnityWebRequest.EscapeURL(secret) +
                "&countryCode=" + UnityWebRequest.EscapeURL(country) +
                "&stateCode=" + UnityWebRequest.EscapeURL(state) +
                "&cityCode=" + UnityWebRequest.EscapeURL(city);
            StartCoroutine(Post(url, new WWWForm(), callback));
        }

        /// <summary>
        /// 获取某个段位某个范围的单机类型的游戏榜单
        /// </summary>
        /// <param name="secret"></param>
        /// <param name="rankArea"></param>
        /// <param name="country"></param>
        /// <param name="state"></param>
        /// <param name="city"></param>
        /// <param name="rankType"></param>
        /// <param name="count"></param>
        /// <param name="callback"></param>
        public void GetSeasonRankListByCustom(string secret, int rankArea,
            string country, string state, string city,
            int rankType, int count,
            Action<RequestResult> callback)
        {
            if (loginToken == null)
            {
                callback?.Invoke(new RequestResult() { msg = "尚未登录" });
                return;
            }

            // Adds rankType and count to the same query as GetSeasonRankListByGameType.
            string url = serverURL + "/BelraLio/GetSeasonRankListByCustom?" +
                "token=" + loginToken +
                string.Format("&rankArea={0}", rankArea) +
                "&secret=" + UnityWebRequest.EscapeURL(secret) +
                "&countryCode=" + UnityWebRequest.EscapeURL(country) +
                "&stateCode=" + UnityWebRequest.EscapeURL(state) +
                "&cityCode=" + UnityWebRequest.EscapeURL(city) +
                string.Format("&rankType={0}", rankType) +
                string.Format("&count={0}", count);
            StartCoroutine(Post(url, new WWWForm(), callback));
        }

        /// <summary>
        /// 获取自己的单机类型游戏榜单
        /// </summary>
        /// <param name="secret"></param>
        /// <param name="rankArea"></param>
        /// <param name="country"></param>
        /// <param name="state"></param>
        /// <param name="city"></param>
        /// <param name="rankType"></param>
        /// <param name="count"></param>
        /// <param name="callback"></param>
        public void GetUserRankByGameType(string secret, int rankArea,
            string country, string state, string city,
            int rankType, int count,
            Action<RequestResult> callback)
        {
            if (loginToken == null)
            {
                callback?.Invoke(new RequestResult() { msg = "尚未登录" });
                return;
            }

            // Sends the same parameters as GetSeasonRankListByCustom to a different endpoint.
            string url = serverURL + "/BelraLio/getUserRankByGameType?" +
                "token=" + loginToken +
                string.Format("&rankArea={0}", rankArea) +
                "&secret=" + UnityWebRequest.EscapeURL(secret) +
                "&countryCode=" + UnityWebRequest.EscapeURL(country) +
                "&stateCode=" + UnityWebRequest.EscapeURL(state) +
                "&cityCode=" + UnityWebRequest.EscapeURL(city) +
                string.Format("&rankType={0}", rankType) +
                string.Format("&count={0}", count);
            StartCoroutine(Post(url, new WWWForm(), callback));
        }

        /// <summary>
        /// 上传玩家分数到某个游戏自定义排行榜
        /// </summary>
        /// <param name="secret">游戏的密钥</param>
        /// <param name="taskId">任务 ID</param>
        /// <param name="difficultType">任务难度</param>
        /// <param name="modeType">任务子模式</param>
        /// <param name="deviceType">游戏设备类型</param>
        /// <param name="score">玩家分数，只上传最高分数</param>
        /// <param name="callback">回调</param>
        public void UploadCustomLeaderboardScore(string secret, int taskId, int difficultType,
            int modeType, int deviceType, int score, Action<RequestResult> callback)
        {
            if (loginToken == null)
            {
                callback?.Invoke(new RequestResult() { msg = "尚未登录" });
                return;
            }
            // Negative scores are rejected locally with the default code -9999 and a message, and
            // no request is sent.
            if(score < 0)
            {
                callback?.Invoke(new RequestResult() { msg = "分数不能小于0" });
                return;
            }

            string url = serverURL + "/BelraLio/UploadCustomLeaderboardScore";

            // Here all values go in the form body instead of the query string, using the integer
            // overload of AddField.
            WWWForm form = new WWWForm();
            form.AddField("token", loginToken);
            form.AddField("secret", secret);
            form.AddField("taskId", taskId);
            form.AddField("difficultType", difficultType);
            form.AddField("modeType", modeType);
            form.AddField("deviceType", deviceType);
            form.AddField("score", score);

            StartCoroutine(Post(url, form, callback));
        }

        /// <summary>
        /// 获取自定义榜单
        /// </summary>
        /// <param name="callback">回调<see cref="LBCustom"/>对象的列表是其data字段</param>
        public void GetCustomLeaderboard(string secret, int taskId, int difficultType,
            int modeType, int deviceType, int timeType,
            Action<RequestResult> callback)
        {
            if (loginToken == null)
            {
                callback?.Invoke(new RequestResult() { msg = "尚未登录" });
                return;
            }

            string url = serverURL + "/BelraLio/GetCustomLeaderboard";

            // Same fields as the upload, with timeType in place of score.
            WWWForm form = new WWWForm();
            form.AddField("token", loginToken);
            form.AddField("secret", secret);
            form.AddField("taskId", taskId);
            form.AddField("difficultType", difficultType);
            form.AddField("modeType", modeType);
            form.AddField("deviceType", deviceType);
            form.AddField("timeType", timeType);

            StartCoroutine(Post(url, form, callback));
        }

        /// <summary>
        /// Static so that it can be started by StartCoroutine or yielded inside another coroutine,
        /// as the password reset does. Any result other than Success, including HTTP error
        /// statuses, produces a default RequestResult, and the using block disposes the request
        /// once the callback has returned.
        /// </summary>
        public static IEnumerator Post(string url, WWWForm form, Action<RequestResult> callback)
        {
            using (UnityWebRequest request = UnityWebRequest.Post(url, form))
            {
                yield return request.SendWebRequest();
                if (request.result == UnityWebRequest.Result.Success)
                    callback?.Invoke(JsonConvert.DeserializeObject<RequestResult>(request.downloadHandler.text));
                else
                    callback?.Invoke(new RequestResult());
            }
        }

        /// <summary>
        /// On failure the coroutine ends without calling the callback, so callers get no signal
        /// that the load failed.
        /// </summary>
        public static IEnumerator LoadSprite(string url, Action<Sprite> callback)
        {
            using (UnityWebRequest uwr = new UnityWebRequest(url, UnityWebRequest.kHttpVerbGET))
            {
                uwr.downloadHandler = new DownloadHandlerTexture();

                yield return uwr.SendWebRequest();

                if (uwr.result != UnityWebRequest.Result.Success)
                {
                    yield break;
                }

                Texture2D texture = DownloadHandlerTexture.GetContent(uwr);

                // The sprite covers the whole texture with its pivot at the centre.
                Sprite sprite = Sprite.Create(
                    texture,
                    new Rect(0f,
                    0f,
                    texture.width,
                    texture.height),
                    new Vector2(0.5f, 0.5f));

                callback?.Invoke(sprite);
            }
        }


        /// <summary>
        /// Handles the reply exactly as Post does, but for a request built by the caller; since
        /// there is no using block, the request is disposed only when the coroutine runs to its
        /// end.
        /// </summary>
        private IEnumerator SendRequest(UnityWebRequest request, Action<RequestResult> callback)
        {
            yield return request.SendWebRequest();
            if (request.result == UnityWebRequest.Result.Success)
                callback?.Invoke(JsonConvert.DeserializeObject<RequestResult>(request.downloadHandler.text));
            else
                callback?.Invoke(new RequestResult());
            request.Dispose();
        }
    }
}
