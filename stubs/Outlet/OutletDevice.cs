// Stand-in for a Prinodor power outlet with four outputs: it answers on 127.0.0.1, over HTTP or
// HTTPS, the XML API at POST /xml that src/PrinodorCommunicator.cs speaks.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Outlet
{
    public class OutletDevice
    {
        /// <summary>
        /// The outputs' states, output 1 first; all start off.
        /// </summary>
        public readonly bool[] Outputs = new bool[4];
        public WebApplication Server { get; private set; }
        private readonly HashSet<string> _sessions = new HashSet<string>();
        private readonly string _username;
        private readonly string _password;

        private OutletDevice(string username, string password)
        {
            _username = username;
            _password = password;
        }

        /// <summary>
        /// Starts an outlet on 127.0.0.1:port; with https, under a self-signed certificate made now,
        /// which this user's trusted root certificates hold until the outlet stops, as a phone does
        /// once its user installs the device's certificate.
        /// </summary>
        public static OutletDevice Start(int port, bool https, string username = "admin", string password = "admin")
        {
            var outlet = new OutletDevice(username, password);
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            X509Certificate2 certificate = https ? SelfSignedCertificate() : null;
            builder.WebHost.ConfigureKestrel(options => options.Listen(IPAddress.Loopback, port, listen =>
            {
                if (https)
                {
                    listen.UseHttps(certificate);
                }
            }));
            outlet.Server = builder.Build();
            outlet.Server.MapPost("/xml", async (HttpRequest request) =>
                Results.Content(outlet.Answer(await new StreamReader(request.Body).ReadToEndAsync()), "application/xml"));
            outlet.Server.Start();
            if (https)
            {
                Trust(certificate, true);
                outlet.Server.Lifetime.ApplicationStopped.Register(() => Trust(certificate, false));
            }
            return outlet;
        }

        private static void Trust(X509Certificate2 certificate, bool trusted)
        {
            using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                X509Certificate2 publicPart = X509CertificateLoader.LoadCertificate(certificate.RawData);
                if (trusted)
                {
                    store.Add(publicPart);
                }
                else
                {
                    store.Remove(publicPart);
                }
            }
        }

        private static X509Certificate2 SelfSignedCertificate()
        {
            var request = new CertificateRequest("CN=127.0.0.1", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        }

        private string Answer(string body)
        {
            // The app sends some requests with a malformed declaration ("<? xml ...?>").
            XElement request = XElement.Parse(Regex.Replace(body, @"^\s*<\?.*?\?>", ""));
            XElement session = request.Element("session");
            XElement device = request.Element("device");
            lock (Outputs)
            {
                if ((string)session?.Attribute("action") == "login")
                {
                    XElement credentials = session.Element("credentials");
                    if ((string)credentials?.Element("username") != _username || (string)credentials?.Element("password") != _password)
                    {
                        return Log("login refused", "<response><error>wrong user name or password</error></response>");
                    }
                    string id = Guid.NewGuid().ToString("N");
                    _sessions.Add(id);
                    return Log("login: session " + id, $"<response><sessionID>{id}</sessionID></response>");
                }
                if (!_sessions.Contains((string)request.Attribute("sessionID") ?? ""))
                {
                    return Log("refused: unknown session", "<response><error>unknown session</error></response>");
                }
                if ((string)device?.Attribute("action") == "get")
                {
                    var names = Enumerable.Range(1, 4).Select(n => $"<do><description>Outlet {n}</description></do>");
                    var states = Enumerable.Range(1, 4).Select(n => $"<var key=\"output{n}_state\">{(Outputs[n - 1] ? "on" : "off")}</var>");
                    return Log("get: " + States(), $"<response><device><digitalOutputs>{string.Concat(names)}</digitalOutputs><variables>{string.Concat(states)}</variables></device></response>");
                }
                if ((string)device?.Attribute("action") == "doAction" && (string)device.Attribute("actionName") == "SetOut")
                {
                    var parameters = device.Elements("param").ToDictionary(p => (string)p.Attribute("name"));
                    XElement output = parameters["output"];
                    var numbers = output.HasElements ? output.Elements("value").Select(v => (int)v) : new[] { (int)output };
                    int value = (int)parameters["value"];
                    foreach (int number in numbers)
                    {
                        Outputs[number - 1] = value == 1;
                    }
                    return Log($"SetOut {string.Join(",", numbers)} to {value}: " + States(), "<response><result>ok</result></response>");
                }
                return Log("refused: unknown request", "<response><error>unknown request</error></response>");
            }
        }

        private string States()
        {
            return string.Join(" ", Outputs.Select((on, i) => $"{i + 1}:{(on ? "on" : "off")}"));
        }

        private static string Log(string what, string response)
        {
            Console.WriteLine(what);
            return response;
        }
    }
}
