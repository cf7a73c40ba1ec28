using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

// Shared bits: a fresh folder, a stand-in copier on a loopback address, a raw HTTP request from a chosen address.
static class Lab
{
    public static string Folder()
    {
        string d = Path.Combine(Path.GetTempPath(), "ft-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    public static StandIn.Copier Copier(string ip, string kind, string model = "Generic 36c-0i", bool fax = true)
    {
        return new StandIn.Copier(ip, kind, model, fax).Start();
    }

    public static byte[] Fax(string text) { return StandIn.Copier.MakeFax(text); }

    /// <summary>Sends one HTTP request from address `from` and returns the status line.</summary>
    public static string Http(string from, int port, string head, byte[] body)
    {
        using (var c = new TcpClient(new IPEndPoint(IPAddress.Parse(from), 0)))
        {
            c.Connect("127.0.0.1", port);
            var s = c.GetStream();
            var h = Encoding.ASCII.GetBytes(head + "Content-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
            s.Write(h, 0, h.Length); s.Write(body, 0, body.Length);
            return new StreamReader(s).ReadLine();
        }
    }
}
