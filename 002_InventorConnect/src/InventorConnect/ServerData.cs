/*
 * Static settings for reaching the local server. Ports start at default constants and can be
 * overwritten at run time, and file paths are built under the common documents folder.
 */
using System;

namespace InventorConnect
{
    public class ServerData
    {
        public const string ServerIp = "ws://localhost:";
        public const string ServerRoom = "inv-connect";
        /// <summary>
        /// The defaults are const values, so they can be used before their declarations below.
        /// </summary>
        public static string HttpPort = DefaultHttpPort;
        public static string SocketPort = DefaultSocketPort;
        private const string DefaultHttpPort = "44441";
        private const string DefaultSocketPort = "44442";

        public static string LwsDocStorePath()
        {
            string result = Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments);
            // The path ends with a backslash, so ServerPortConfigFile simply appends "ports.json".
            result += "\\Autodesk\\.desktop-connect\\";

            return result;
        }

        public static string ServerPortConfigFile()
        {
            string result = LwsDocStorePath();
            result += "ports.json";

            return result;
        }

        public static bool IsDefaultSocketPort()
        {
            return (DefaultSocketPort == SocketPort);
        }

        public static void SetAsDefaultSocketPort()
        {
            SocketPort = DefaultSocketPort;
        }

        public static string GetServerUrl()
        {
            return "http://localhost:" + HttpPort;
        }
    }
}
