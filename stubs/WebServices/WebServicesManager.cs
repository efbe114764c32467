// Plain stand-in of the sign-in service's manager (Autodesk.WebServices): user id, access token and
// server of the signed-in session, and request/browser URL signing. No sign-in server is reached.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace Autodesk.WebServices
{
    public enum CServer
    {
        kInvalid = -1,
        kProduction = 0
    }

    /// <summary>
    /// Matched by name, case-insensitively, from the method a page asks to sign.
    /// </summary>
    public enum CHttpMethod
    {
        GET,
        POST,
        PUT,
        DELETE
    }

    public enum CParsingMode
    {
        kJson
    }

    public class LoginEventArgs : EventArgs
    {
    }

    public class LogoutEventArgs : EventArgs
    {
    }

    /// <summary>
    /// The process-wide session, shared by every manager; the sign-in UI manager changes it.
    /// </summary>
    internal static class Session
    {
        internal static string AccessToken;

        internal static bool IsSignedIn
        {
            get { return AccessToken != null; }
        }
    }

    /// <summary>
    /// Process-wide source of the sign-in notifications.
    /// </summary>
    public class CWebServicesOberverWrapper
    {
        private static readonly CWebServicesOberverWrapper _sInstance = new CWebServicesOberverWrapper();

        public static CWebServicesOberverWrapper GetInstance()
        {
            return _sInstance;
        }

        public event EventHandler<LoginEventArgs> LoginEvent;
        public event EventHandler<LogoutEventArgs> LogoutEvent;
        public event EventHandler TokenRefreshedEvent;

        internal void RaiseLogin()
        {
            LoginEvent?.Invoke(this, new LoginEventArgs());
        }

        internal void RaiseLogout()
        {
            LogoutEvent?.Invoke(this, new LogoutEventArgs());
        }
    }

    public class CWebServicesManager
    {
        public void Initialize()
        {
        }

        /// <summary>
        /// The signed-in user is the user of this machine; empty when signed out.
        /// </summary>
        public void GetUserId(out string userId)
        {
            userId = Session.IsSignedIn ? Environment.UserName : string.Empty;
        }

        public void GetAccessToken(out string accessToken)
        {
            accessToken = Session.AccessToken ?? string.Empty;
        }

        public CServer GetServer()
        {
            return Session.IsSignedIn ? CServer.kProduction : CServer.kInvalid;
        }

        /// <summary>
        /// Returns the signature query that the caller appends to the URL: a hash of the method and
        /// the URL, keyed by the session's access token.
        /// </summary>
        public string SignRequest(string url, string body, CHttpMethod method, CParsingMode parsingMode, string contentType, IDictionary<string, string> headers)
        {
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(Session.AccessToken ?? string.Empty)))
            {
                byte[] hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(method + " " + url));
                return (url.Contains("?") ? "&" : "?") + "signature=" + BitConverter.ToString(hash).Replace("-", string.Empty).ToLowerInvariant();
            }
        }

        /// <summary>
        /// Returns the whole URL, signed for a GET from the browser; an encoded URL is signed in
        /// its decoded form.
        /// </summary>
        public string SignUrlForBrowser(string url, bool isEncoded)
        {
            return url + SignRequest(isEncoded ? Uri.UnescapeDataString(url) : url, null, CHttpMethod.GET, CParsingMode.kJson, null, null);
        }
    }
}
