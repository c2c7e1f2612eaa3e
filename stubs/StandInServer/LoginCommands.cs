// Part of the stand-in for the service's server (see StandInServer.cs): login, special login and ping.
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Security;
using System.Text;
using System.Threading;

namespace StandIn
{
    /// <summary>login, special_login, special_login_verify and ping.</summary>
    public partial class StandInServer
    {
        private int _sequence;

        private class SpecialLogin
        {
            public string UserName;
            public string Challenge;
        }

        [Command("login", BeforeLogin = true)]
        private void Login(Request request)
        {
            Account account = FindAccount(request["username"]);
            string state = null == account ? "bad username"
                : account.Password != (request["password"] ?? "") ? "bad password"
                : null;
            AnswerLogin(request, account, state);
        }

        [Command("special_login", BeforeLogin = true)]
        private void StartSpecialLogin(Request request)
        {
            var special = request.Client.State<SpecialLogin>("special_login");
            special.UserName = request["special_username"];
            special.Challenge = Hex(Guid.NewGuid().ToByteArray());
            request.Reply("<API><VERIFY CHALLENGE=\"" + special.Challenge + "\" RESPONSE=\"" +
                Md5Hex("toserver:" + request["client_challenge"] + ":" + ClientToServerKey) + "\"/></API>");
        }

        [Command("special_login_verify", BeforeLogin = true)]
        private void VerifySpecialLogin(Request request)
        {
            var special = request.Client.State<SpecialLogin>("special_login");
            Account account = FindAccount(special.UserName);
            bool proved = null != special.Challenge &&
                request["response"] == Md5Hex("fromserver:" + special.Challenge + ":" + ServerToClientKey);
            special.Challenge = null;
            AnswerLogin(request, account, null == account ? "bad username" : proved ? null : "bad password");
        }

        [Command("ping", BeforeLogin = true)]
        private void Ping(Request request)
        {
            request.Reply("<API><PONG TIME=\"" + DateTimeOffset.UtcNow.ToUnixTimeSeconds() + "\"/></API>");
        }

        /// <summary>The account reply; a null state means the password (or key) was right.</summary>
        private void AnswerLogin(Request request, Account account, string state)
        {
            if (null == state)
                state = account.Paid ? "good" : "require payment";
            bool good = state == "good";
            request.Client.Account = good ? account : null;
            request.Client.LoggedIn = good;
            int read = 0, unread = 0, acknowledge = 0;
            if (good)
            {
                lock (account.Notices)
                {
                    read = account.Notices.Count(notice => notice.Item2);
                    unread = account.Notices.Count(notice => !notice.Item2);
                    acknowledge = account.Notices.Count(notice => notice.Item3);
                }
            }
            long nextPayment = good ? DateTimeOffset.UtcNow.AddDays(30).ToUnixTimeSeconds() : 0;
            request.Reply("<API><ACCOUNT_STATUS STATE=\"" + SecurityElement.Escape(state) + "\" NEXT_PAYMENT=\"" + nextPayment +
                "\" ODDSMAKER=\"" + (good ? 1 : 0) + "\" USER_ID=\"" + (good ? account.UserId : 0) + "\"/>" +
                "<RESTART SEQUENCE=\"" + Interlocked.Increment(ref _sequence).ToString(CultureInfo.InvariantCulture) + "\"/>" +
                "<MESSAGES_TO_USER read_count=\"" + read + "\" unread_count=\"" + unread +
                "\" requires_acknowledgement_count=\"" + acknowledge + "\"/><STATUS/></API>");
        }

        private static string Md5Hex(string text)
        {
            using (MD5 md5 = MD5.Create())
                return Hex(md5.ComputeHash(Encoding.UTF8.GetBytes(text)));
        }

        private static string Hex(byte[] bytes)
        {
            return string.Concat(bytes.Select(b => b.ToString("x2")));
        }
    }
}
