using System;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Net;
using System.IO;
using System.Diagnostics;

using System.ServiceProcess;
using Syromex.SharpUpgrade;

namespace Syromex.UpgradeWrap.Helpers
{
    internal static class ClientSocket
    {
        /// <summary>
        /// 请求SvrConn服务，安装某个产品的更新
        /// </summary>
        /// <param name="packagePath">需要安装的包的目录</param>
        /// <param name="arguments">更新参数</param>
        /// <param name="portPath">端口配置文件所在的目录</param>
        /// <returns>返回更新进程的进程ID，失败返回0</returns>
        public static int RequestService(string packagePath, string arguments, string portPath)
        {
            int pid = 0;
            using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                // The port file must hold a plain integer, since a missing file or non-numeric
                // text makes the method throw.
                string strPort = File.ReadAllText(Path.Combine(portPath, "port"));
                int port = int.Parse(strPort);
                Trace.WriteLine("port: " + port, "ClientSocket.RequestService");
                IPAddress addr = IPAddress.Parse("127.0.0.1");
                IPEndPoint toBind = new IPEndPoint(addr, port);
                EndPoint ep = toBind;
                // An empty or null arguments value is replaced by "test", so the service always
                // receives a non-empty second field.
                if (string.IsNullOrEmpty(arguments)) arguments = "test";
                // Fields are joined by " \n ", so for example "C:\pkg", "/S" and process 100 give
                // "C:\pkg \n /S \n Admin \n 100".
                string msg = packagePath + " \n " + arguments + " \n Admin \n " + Process.GetCurrentProcess().Id;
                Trace.WriteLine("msg: " + msg, "ClientSocket.RequestService");
                byte[] b = Encoding.UTF8.GetBytes(msg);
                socket.SendTo(b, ep);

                byte[] recv = new byte[1024];
                // This call blocks with no timeout set here, and only the first 1024 bytes of the
                // reply are read.
                int recvLen = socket.ReceiveFrom(recv, ref ep);
                string strRecv = Encoding.ASCII.GetString(recv, 0, recvLen);
                Trace.WriteLine("Server: " + strRecv, "ClientSocket.RequestService");

                // For example, the reply "<ok>:4242" yields 4242, and any reply without the marker
                // leaves pid at 0. Any other text left beside the number after the marker is
                // removed makes int.Parse throw.
                if (strRecv.Contains("<ok>:"))
                {
                    string strPid = strRecv.Replace("<ok>:", "");
                    pid = int.Parse(strPid);
                }
            }

            return pid;
        } 
    }
}
