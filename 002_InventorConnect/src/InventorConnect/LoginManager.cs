/*
 * Lazily created singleton that wraps a web-services UI manager and a web-services manager. It
 * signs the user in and out, reads the signed-in user's id, access token and server, and signs
 * request URLs. The constructor initializes both managers and subscribes to the shared observer's
 * login, logout and token-refresh events. Each handler pushes the current auth status through the
 * communicator given to SetCommunicator, so events that arrive before that call are dropped. Most
 * getters check IsLoginValid first and return an empty string or kInvalid when no login is valid.
 */
using Autodesk.WebServices;
using Autodesk.WebServicesUI;
using System;

namespace InventorConnect
{
    class LoginManager
    {
        private readonly CWebServicesUIManager _webServicesUiMgr;
        private readonly CWebServicesManager _webServicesMgr;
        /// <summary>
        /// Created by the first GetInstance call and reused by every later call.
        /// </summary>
        private static LoginManager _sInstance;
        /// <summary>
        /// Stays null until SetCommunicator is called; every event handler checks it before
        /// sending.
        /// </summary>
        private InventorConnectLwsCommunicator _lwsCommunicator;

        private LoginManager()
        {
            _webServicesUiMgr = new CWebServicesUIManager();
            _webServicesMgr = new CWebServicesManager();
            _webServicesUiMgr.Initialize();
            // Initialize runs only here, and the constructor is private and reached only through
            // GetInstance.
            _webServicesMgr.Initialize();

            CWebServicesOberverWrapper observer = CWebServicesOberverWrapper.GetInstance();
            observer.LoginEvent += OnLoggedInNotification;
            observer.LogoutEvent += OnLoggedOutNotification;
            observer.TokenRefreshedEvent += OnTokenRefreshedNotification;
        }

        public static LoginManager GetInstance()
        {
            if (_sInstance == null)
            {
                _sInstance = new LoginManager();
            }

            return _sInstance;
        }

        /// <summary>
        /// Returns true without prompting when a login is already valid; otherwise it returns
        /// whatever Login reports.
        /// </summary>
        public bool SignOn()
        {
            bool bResult = true;
            if (!_webServicesUiMgr.IsLoginValid())
            {
                bResult = _webServicesUiMgr.Login();
            }

            return bResult;
        }

        /// <summary>
        /// Returns true without doing anything when no login is valid, so signing out twice is
        /// harmless.
        /// </summary>
        public bool SignOut()
        {
            bool bResult = true;
            if (_webServicesUiMgr.IsLoginValid())
            {
                bResult = _webServicesUiMgr.Logout();
            }

            return bResult;
        }

        public void SetCommunicator(InventorConnectLwsCommunicator lwsCommunicator)
        {
            _lwsCommunicator = lwsCommunicator;
        }

        public void OnLoggedInNotification(object sender, LoginEventArgs e)
        {
            if (_lwsCommunicator != null)
            {
                _lwsCommunicator.SendAuthStatus();
            }
        }

        public void OnLoggedOutNotification(object sender, LogoutEventArgs e)
        {
            if (_lwsCommunicator != null)
            {
                _lwsCommunicator.SendAuthStatus();
            }
        }

        public void OnTokenRefreshedNotification(object sender, EventArgs e)
        {
            if (_lwsCommunicator != null)
            {
                _lwsCommunicator.SendAuthStatus();
            }
        }

        public string GetUserId()
        {
            if (_webServicesUiMgr.IsLoginValid())
            {
                string userId = string.Empty;
                _webServicesMgr.GetUserId(out userId);

                return userId;
            }

            return string.Empty;
        }

        public string GetAccessToken()
        {
            if (_webServicesUiMgr.IsLoginValid())
            {
                string accessToken = string.Empty;
                _webServicesMgr.GetAccessToken(out accessToken);

                return accessToken;
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns kInvalid instead of querying the manager when no login is valid.
        /// </summary>
        public CServer GetServer()
        {
            CServer server = CServer.kInvalid;
            if (_webServicesUiMgr.IsLoginValid())
            {
                server = _webServicesMgr.GetServer();
            }

            return server;
        }

        public bool IsLoginValid()
        {
            return _webServicesUiMgr.IsLoginValid();
        }

        /// <summary>
        /// The method name is parsed case-insensitively, and a numeric string such as "1" also
        /// parses. A name that fails to parse gives null instead of a signed string. The request is
        /// signed for JSON parsing, with the remaining arguments passed as null.
        /// </summary>
        public string SignRequest(string url, string method)
        {
            CHttpMethod httpMethod;
            if (Enum.TryParse<CHttpMethod>(method, true, out httpMethod))
            {
                return _webServicesMgr.SignRequest(url, null, httpMethod, CParsingMode.kJson, null, null);
            }

            return null;
        }

        /// <summary>
        /// Unlike the getters above, this calls the manager without checking IsLoginValid first.
        /// </summary>
        public string SignUrlForBrowser(string url, bool isEncoded = false)
        {
            return _webServicesMgr.SignUrlForBrowser(url, isEncoded);
        }
    }
}
