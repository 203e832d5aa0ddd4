/*
 * Turns "host" or "host:port" text into an IPEndPoint, accepting either a literal address or a
 * name resolved through DNS, and formats an endpoint as text for a directory name. Text that
 * ToIPEndPoint cannot turn into an endpoint gives null instead of an exception.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;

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

            // Empty pieces are dropped, so "host:" counts as one part and "a::b" as two; text with
            // more than two pieces, such as an IPv6 literal, returns null.
            string[] t = hostNameOrAddress.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
            if (t.Length == 1)
            {
                IPAddress ip;
                // Without a ":port" part, the endpoint uses port 20006.
                int port = 20006;
                try
                {
                    // Text that parses as an address is used as it is; otherwise the exception
                    // sends it to name resolution.
                    ip = IPAddress.Parse(t[0]);
                }
                catch
                {
                    try
                    {
                        // A name uses its first IPv4 address, the family the links' sockets
                        // use, else its first address; a name with no address gives null.
                        IPAddress[] ips = Dns.GetHostEntry(t[0]).AddressList;
                        ip = ips.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? ips[0];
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
                    // ushort.Parse refuses values outside 0 to 65535, which IPEndPoint would
                    // throw on.
                    port = ushort.Parse(t[1]);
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
                        ip = ips.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? ips[0];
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
