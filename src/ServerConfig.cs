/*
 * Central constants for the endpoints the launcher contacts: lobby and download hosts with their
 * ports, plus URLs for client files, server status, news, the news API and the launcher download.
 */
namespace DDO_Launcher
{
    public static class ServerConfig
    {
        public const string LobbyIP = "game-server.example";
        public const ushort LPort = 52100;
        public const string DLIP = "game-server.example";
        public const ushort DLPort = 52099;
        public const string DLBaseUrl = "https://game-server.example";
        public const string ClientFilesUrl = "https://game-server.example/files/client/";
        public const string ServerStatusUrl = "https://game-server.example/rpc/status";
        public const string NewsUrl = "https://game-server.example/news";
        public const string NewsApiUrl = "https://game-server.example/api/news";
        /// <summary>
        /// Unlike the full URLs above, this and DownloadWinPath hold only a path part starting with
        /// a slash.
        /// </summary>
        public const string AccountApiPath = "/api/account";
        public const string DownloadWinPath = "/win/";
        public const string LauncherDownloadUrl = "https://game-server.example/files/DDO_Launcher.exe";
    }
}
