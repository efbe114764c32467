// Plain stand-in of the sign-in service's UI manager (Autodesk.WebServicesUI): signing in asks no
// one; it opens the process-wide session and raises the login event. The host stand-in signs in
// through it too.
using System;
using Autodesk.WebServices;

namespace Autodesk.WebServicesUI
{
    public class CWebServicesUIManager
    {
        public void Initialize()
        {
        }

        /// <summary>
        /// False until Login is called, and again after Logout.
        /// </summary>
        public bool IsLoginValid()
        {
            return Session.IsSignedIn;
        }

        public bool Login()
        {
            Session.AccessToken = Guid.NewGuid().ToString("N");
            CWebServicesOberverWrapper.GetInstance().RaiseLogin();
            return true;
        }

        public bool Logout()
        {
            Session.AccessToken = null;
            CWebServicesOberverWrapper.GetInstance().RaiseLogout();
            return true;
        }
    }
}
