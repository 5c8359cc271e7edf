using System;
using FluentFTP;

namespace Misadex.RotyreEDI
{
    public static class FtpFactory
    {
        /// <summary>
        /// An FTP client for the server's host and port with these credentials; it connects on its
        /// first command.
        /// </summary>
        public static FtpClient GetClient(Uri server, string username, string password)
        {
            return new FtpClient(server.Host, server.Port, username, password);
        }
    }
}
