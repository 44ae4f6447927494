// Stand-in for the CRM's REST API: serves GET /{resource}/list from records.xml beside it, for the
// system name and access token it is started with. It is reached as the https proxy: it answers
// CONNECT api.carerix.com:443, then speaks TLS inside the tunnel with a self-signed certificate for
// that name, made at start and written as PEM for SSL_CERT_FILE.
// Usage: CrmApi SYSTEMNAME ACCESSTOKEN PORT CERTIFICATEFILE
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Xml.Linq;

namespace CrmApi
{
    public static class Program
    {
        private const string host = "api.carerix.com";
        private static readonly string[] resources = { "CRUser", "CRCompany", "CREmployee" };

        public static void Main(string[] args)
        {
            string credential = Convert.ToBase64String(Encoding.UTF8.GetBytes(args[0] + ":" + args[1]));
            XDocument records = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "records.xml"));
            CertificateRequest request = new CertificateRequest("CN=" + host, ECDsa.Create(), HashAlgorithmName.SHA256);
            SubjectAlternativeNameBuilder names = new SubjectAlternativeNameBuilder();
            names.AddDnsName(host);
            request.CertificateExtensions.Add(names.Build());
            X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(30));

            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[2]));
            listener.Start();
            // Written once listening, so that the file tells a waiting caller that the stand-in is ready.
            File.WriteAllText(args[3] + ".tmp", certificate.ExportCertificatePem());
            File.Move(args[3] + ".tmp", args[3], true);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Task.Run(() => Serve(client, certificate, records, credential));
            }
        }

        private static void Serve(TcpClient client, X509Certificate2 certificate, XDocument records, string credential)
        {
            try
            {
                using (client)
                using (NetworkStream network = client.GetStream())
                {
                    if (!ReadHead(network)[0].StartsWith(String.Format("CONNECT {0}:443 ", host)))
                    {
                        Write(network, "HTTP/1.1 502 Bad Gateway\r\nConnection: close\r\n\r\n");
                        return;
                    }
                    Write(network, "HTTP/1.1 200 Connection established\r\n\r\n");
                    using (SslStream tls = new SslStream(network))
                    {
                        tls.AuthenticateAsServer(certificate);
                        string body;
                        HttpStatusCode status = Answer(ReadHead(tls), records, credential, out body);
                        byte[] content = Encoding.UTF8.GetBytes(body);
                        Write(tls, String.Format("HTTP/1.1 {0} {1}\r\nContent-Type: application/xml\r\nContent-Length: {2}\r\nConnection: close\r\n\r\n", (int)status, status, content.Length));
                        tls.Write(content);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(String.Format("CrmApi: {0}", ex.Message));
            }
        }

        private static HttpStatusCode Answer(string[] head, XDocument records, string credential, out string body)
        {
            body = "";
            string[] target = head[0].Split(' ')[1].Split('?');
            string[] path = target[0].Trim('/').Split('/');
            if (!head.Contains("Authorization: Basic " + credential))
            {
                return HttpStatusCode.Unauthorized;
            }
            if (path.Length != 2 || path[1] != "list" || !resources.Contains(path[0]))
            {
                return HttpStatusCode.NotFound;
            }

            NameValueCollection query = HttpUtility.ParseQueryString(target.Length > 1 ? target[1] : "");
            string[] show = query.GetValues("show") ?? new string[0];
            IEnumerable<XElement> page = records.Root.Elements(path[0]).Skip(query["start"] == null ? 0 : int.Parse(query["start"]));
            if (query["count"] != null)
            {
                page = page.Take(int.Parse(query["count"]));
            }
            XElement array = new XElement("array", page.Select((r) => new XElement(r.Name, r.Attribute("id"), r.Elements().Where((e) => show.Contains(e.Name.LocalName)))));
            body = array.ToString(SaveOptions.DisableFormatting);
            return HttpStatusCode.OK;
        }

        /// <summary>
        /// Reads a request's line and headers, byte by byte, so that nothing after them is taken.
        /// </summary>
        private static string[] ReadHead(Stream stream)
        {
            StringBuilder head = new StringBuilder();
            while (!head.ToString().EndsWith("\r\n\r\n"))
            {
                int b = stream.ReadByte();
                if (b < 0)
                {
                    throw new IOException("Connection closed before the request's end");
                }
                head.Append((char)b);
            }
            return head.ToString().Split("\r\n");
        }

        private static void Write(Stream stream, string text)
        {
            stream.Write(Encoding.ASCII.GetBytes(text));
        }
    }
}
