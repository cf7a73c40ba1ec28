using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace Syderio
{
    /// <summary>쿠키를 기억하는 HTTP 손님 — 복사기 웹 화면과 이야기할 때 씀. Headers는 다음 요청부터 함께 보냄.</summary>
    public class Web
    {
        readonly CookieContainer jar = new CookieContainer();
        public readonly Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public string Get(string url, int ms) { string ct; return Text(Send(url, "GET", null, null, ms, out ct), ct); }

        public string Post(string url, string body, string contentType, int ms)
        {
            string ct;
            return Text(Send(url, "POST", Encoding.UTF8.GetBytes(body ?? ""), contentType, ms, out ct), ct);
        }

        public byte[] GetBytes(string url, out string contentType, int ms) { return Send(url, "GET", null, null, ms, out contentType); }

        /// <summary>url-encoded 폼 본문 (UTF-8)</summary>
        public static string Form(Dictionary<string, string> f)
        {
            return string.Join("&", f.Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value ?? "")));
        }

        byte[] Send(string url, string method, byte[] body, string contentType, int ms, out string ct)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = method;
            req.Timeout = ms; req.ReadWriteTimeout = ms;
            req.CookieContainer = jar;
            req.Proxy = null;
            req.AllowAutoRedirect = true;
            req.ServicePoint.Expect100Continue = false;
            foreach (var h in Headers)
            {
                if (h.Key.Equals("Referer", StringComparison.OrdinalIgnoreCase)) req.Referer = h.Value;
                else if (h.Key.Equals("User-Agent", StringComparison.OrdinalIgnoreCase)) req.UserAgent = h.Value;
                else req.Headers[h.Key] = h.Value;
            }
            if (body != null)
            {
                req.ContentType = contentType;
                req.ContentLength = body.Length;
                using (var s = req.GetRequestStream()) s.Write(body, 0, body.Length);
            }
            using (var r = (HttpWebResponse)req.GetResponse())
            using (var s = r.GetResponseStream())
            using (var m = new MemoryStream())
            {
                ct = r.ContentType ?? "";
                s.CopyTo(m);
                return m.ToArray();
            }
        }

        static string Text(byte[] b, string ct)
        {
            var cs = System.Text.RegularExpressions.Regex.Match(ct ?? "", "charset=\"?([^\";]+)");
            Encoding e = Encoding.UTF8;
            if (cs.Success) try { e = Encoding.GetEncoding(cs.Groups[1].Value.Trim()); } catch { }
            return e.GetString(b);
        }
    }

    /// <summary>JPEG들을 한 쪽에 한 장씩 담은 PDF를 만든다 (DCTDecode, 쪽 크기는 그림 비율로 A4 폭).</summary>
    public static class Pdf
    {
        public static void FromJpegs(string path, List<byte[]> jpegs)
        {
            var objs = new List<byte[]>();   // 1: Catalog, 2: Pages, 그 뒤로 쪽마다 Page·Contents·Image
            var kids = new StringBuilder();
            int n = jpegs.Count;
            for (int i = 0; i < n; i++)
            {
                int w, h;
                using (var ms = new MemoryStream(jpegs[i]))
                using (var img = Image.FromStream(ms)) { w = img.Width; h = img.Height; }
                double pw = 595.28, ph = Math.Round(pw * h / w, 2);
                int page = 3 + i * 3, cont = page + 1, im = page + 2;
                kids.Append(page).Append(" 0 R ");
                objs.Add(Ascii("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + Num(pw) + " " + Num(ph) + "] /Resources << /XObject << /Im0 " + im + " 0 R >> >> /Contents " + cont + " 0 R >>"));
                string draw = "q " + Num(pw) + " 0 0 " + Num(ph) + " 0 0 cm /Im0 Do Q";
                objs.Add(Ascii("<< /Length " + draw.Length + " >>\nstream\n" + draw + "\nendstream"));
                objs.Add(Cat(Ascii("<< /Type /XObject /Subtype /Image /Width " + w + " /Height " + h +
                    " /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode /Length " + jpegs[i].Length + " >>\nstream\n"), jpegs[i], Ascii("\nendstream")));
            }
            objs.Insert(0, Ascii("<< /Type /Pages /Kids [" + kids.ToString().Trim() + "] /Count " + n + " >>"));
            objs.Insert(0, Ascii("<< /Type /Catalog /Pages 2 0 R >>"));
            using (var f = File.Create(path))
            {
                var offs = new List<long>();
                Write(f, Ascii("%PDF-1.4\n%\xE2\xE3\xCF\xD3\n"));
                for (int i = 0; i < objs.Count; i++)
                {
                    offs.Add(f.Position);
                    Write(f, Ascii((i + 1) + " 0 obj\n")); Write(f, objs[i]); Write(f, Ascii("\nendobj\n"));
                }
                long xref = f.Position;
                var x = new StringBuilder("xref\n0 " + (objs.Count + 1) + "\n0000000000 65535 f \n");
                foreach (var o in offs) x.Append(o.ToString("D10")).Append(" 00000 n \n");
                x.Append("trailer\n<< /Size " + (objs.Count + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
                Write(f, Ascii(x.ToString()));
            }
        }

        static string Num(double v) { return v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture); }
        static byte[] Ascii(string s) { return Encoding.GetEncoding("ISO-8859-1").GetBytes(s); }
        static byte[] Cat(params byte[][] a) { return a.SelectMany(x => x).ToArray(); }
        static void Write(Stream s, byte[] b) { s.Write(b, 0, b.Length); }
    }
}
