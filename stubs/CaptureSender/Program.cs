// Stand-in for the ASP.NET web servers that multicast a capture for every page they serve.
// CaptureSender <server> <client IP> <user> <aspx> [page text]: sends one capture to 224.0.0.1:8324.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web;

namespace CaptureSender {
    public static class Program {
        public static int Main(string[] args) {
            if (args.Length < 4) {
                Console.Error.WriteLine("usage: CaptureSender <server> <client IP> <user> <aspx> [page text]");
                return 2;
            }
            Console.WriteLine(Send(args[0], args[1], args[2], args[3], args.Length > 4 ? args[4] : ""));
            return 0;
        }

        // Multicasts the capture of one page and returns its address.
        public static string Send(string server, string clientIP, string user, string aspx, string page) {
            string fields = string.Join("<%!%>", page, user, clientIP, server, aspx);
            string address = "http://" + server + "/ASPNETCAPTURELOG/" + HttpUtility.UrlEncode(HttpUtility.UrlEncode(fields));
            Multicast(address);
            return address;
        }

        // Multicasts one datagram holding text.
        public static void Multicast(string text) {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            using (UdpClient client = new UdpClient()) {
                client.Send(bytes, bytes.Length, new IPEndPoint(IPAddress.Parse("224.0.0.1"), 8324));
            }
        }
    }
}
