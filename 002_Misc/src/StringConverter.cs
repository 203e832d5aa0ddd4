using System;
using System.Net;

namespace Misc
{
    public static class StringConverter
    {
        private const string blank = @"\s*";        //空格的正则表达式函数
        private const string num = @"\d+";        //数字的正则表达式函数

        /// <summary>
        /// 将字符串hostNameOrAddress转换为IPEndPoint
        /// </summary>
        /// <param name="hostNameOrAddress">字符串</param>
        public static IPEndPoint ToIPEndPoint(this string hostNameOrAddress)
        {
            if (string.IsNullOrEmpty(hostNameOrAddress))
                return null;

            // Empty parts are dropped, so "host:" is read like "host" and takes the default port.
            // Any IPv6 literal containing ':' splits into more than two parts and returns null.
            string[] t = hostNameOrAddress.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
            if (t.Length == 1)
            {
                IPAddress ip;
                int port = 20006;
                try
                {
                    ip = IPAddress.Parse(t[0]);
                }
                catch
                {
                    try
                    {
                        // A name that resolves to exactly one address uses it; a name that
                        // resolves to zero or several addresses falls back to loopback.
                        IPAddress[] ips = Dns.GetHostEntry(t[0]).AddressList;
                        if (ips.Length == 1)
                            ip = ips[0];
                        else
                            ip = IPAddress.Parse("127.0.0.1");
                    }
                    catch
                    {

                        return null;
                    }
                }
                return new IPEndPoint(ip, port);
            }
            else if (t.Length == 2)
            {
                IPAddress ip;
                int port;
                try
                {
                    // int.Parse allows values outside 0 to 65535, and the IPEndPoint constructor
                    // then throws outside this try.
                    port = int.Parse(t[1]);
                }
                catch
                {
                    return null;
                }


                try
                {
                    ip = IPAddress.Parse(t[0]);
                }
                catch
                {
                    try
                    {
                        IPAddress[] ips = Dns.GetHostEntry(t[0]).AddressList;
                        if (ips.Length == 1)
                            ip = ips[0];
                        else
                            ip = IPAddress.Parse("127.0.0.1");
                    }
                    catch
                    {

                        return null;
                    }
                }
                return new IPEndPoint(ip, port);

            }
            else
                return null;
        }


        public static string IPEndPoint2DirectoryName(IPEndPoint ipep)
        {
            return ipep.Address.ToString() + "_" + ipep.Port.ToString();
        }
    }
}
