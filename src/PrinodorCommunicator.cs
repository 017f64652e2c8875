/*
 * Talks to a device's XML interface. Each method builds a request document, posts it to the device
 * address plus /xml through XmlRequest, and reads values from the reply. GetSessionId logs in and
 * returns the session id that every other request carries in its sessionID attribute, so it has to
 * run first. A network failure comes back from XmlRequest as an empty string. GetSessionId and
 * both state readers absorb the parse error that follows, while GetUsageVariables and
 * GetOutputNames let it reach the caller. OutletSet and OutletSetAll ignore the reply.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Xml;

namespace RennoTia
{
    internal class PrinodorCommunicator
    {
        private readonly string _ipAddress;
        private readonly string _port;
        private readonly bool _isSecure;

        public PrinodorCommunicator(string ip, string port, bool isSecure)
        {
            _ipAddress = ip;
            _port = port;
            _isSecure = isSecure;
        }

        /// <summary>
        /// Send an XML request to the selected IP
        /// </summary>
        /// <param name="xmlRequest">Prinodor Compliant XML Request</param>
        /// <returns></returns>
        public string XmlRequest(string xmlRequest)
        {
            string protocol;
            if (_isSecure)
                protocol = "https://";
            else
                protocol = "http://";
            // Only WebException is turned into an empty string; this covers connection errors,
            // timeouts and HTTP error statuses. Other exceptions, such as the
            // InvalidOperationException below, propagate. The certificate callback is set on
            // ServicePointManager, so it applies to every HttpWebRequest in the process.
            try
            {
                //Accepts only a certificate that is trusted and issued for the device's address
                ServicePointManager.ServerCertificateValidationCallback =
                    new RemoteCertificateValidationCallback((s, cert, chain, ssl) =>
                        ssl == SslPolicyErrors.None);
                var request =
                    (HttpWebRequest) WebRequest.Create(protocol + _ipAddress + "/xml");
                request.Method = "POST";
                request.KeepAlive = true;
                // Timeout is in milliseconds and covers both GetRequestStream and GetResponse, so
                // an unreachable device fails after about five seconds.
                request.Timeout = 5000;
                byte[] postbytes = Encoding.UTF8.GetBytes(xmlRequest);
                request.ContentType = "application/xml";
                // The body must be written in full and the request stream closed before
                // GetResponse sends the request.
                Stream reqStream = request.GetRequestStream();
                reqStream.Write(postbytes, 0, postbytes.Length);
                reqStream.Close();
                WebResponse response = request.GetResponse();
                // reqStream is reused to hold the response stream. A null stream throws
                // InvalidOperationException, which the WebException catch does not handle.
                reqStream = response.GetResponseStream();
                StreamReader reader = new StreamReader(reqStream ?? throw new InvalidOperationException());
                string responseString = reader.ReadToEnd(); //this is the reponse you are getting..
                reader.Close(); //Close
                reqStream.Close();
                response.Close();
                return responseString;
            }
            catch (WebException)
            {
                return "";
            }
        }

        /// <summary>
        /// Logs in and returns the text of the first sessionID element in the reply. Any failure is
        /// caught: LoadXml rejects an empty reply, and tag[0] is null when the reply has no
        /// sessionID. In every such case it shows an alert and returns an empty string, which
        /// PrinodorDevice treats as an unavailable device.
        /// </summary>
        public string GetSessionId(string username, string password, string deviceAddress)
        {
            try
            {
                string request =
                    "<?xml version =\"1.0\" encoding=\"utf-8\"?><request sessionID=\"\"><session action=\"login\"><credentials><username>{0}</username><password>{1}</password></credentials><usedAddress>{2}</usedAddress></session></request>";
                // SecurityElement.Escape turns ampersands, angle brackets, quotes and apostrophes
                // into entities. A password such as a<b becomes a&lt;b, so credentials cannot
                // change the document's structure.
                request = string.Format(request, SecurityElement.Escape(username), SecurityElement.Escape(password), SecurityElement.Escape(deviceAddress));
                XmlDocument doc = new XmlDocument();
                // With a null XmlResolver, LoadXml fetches no external DTD or entity that the
                // reply references.
                doc.XmlResolver = null;
                doc.LoadXml(XmlRequest(request));
                XmlNodeList tag = doc.GetElementsByTagName("sessionID");
                return tag[0].InnerText;
            }
            catch (Exception)
            {
                // DisplayAlert returns a Task that is not awaited, so the empty string is returned
                // while the alert is still on screen.
                Xamarin.Forms.Application.Current.MainPage.DisplayAlert("Unable to connect to your device.",
                    "The application was unable to establish a conntection to your device. Asure you are connected to the same network and all data is correct then try again.",
                    "Okay");
                return "";
            }
        }

        /// <summary>
        /// Switches one output to outletState. PrinodorDevice passes outlet numbers 1 to 4, with 1
        /// for on and 0 for off. The reply is discarded, so a command that fails goes unreported.
        /// </summary>
        public void OutletSet(int outletNumber, int outletState, string sessionId)
        {
            string request =
                $"<?xml version=\"1.0\" encoding=\"UTF-8\"?><request sessionID=\"{sessionId}\"><device action=\"doAction\" deviceName=\"system\" actionName=\"SetOut\"><param name=\"output\" type=\"integer\">{outletNumber}</param><param name=\"value\" type=\"integer\">{outletState}</param></device></request>";
            XmlRequest(request);
        }

        public void OutletSetAll(int outletState, string sessionId)
        {
            // The output parameter is an integer array listing outputs 1 to 4, so one request sets
            // all four to the same value.
            string request =
                $"<?xml version=\"1.0\" encoding=\"UTF-8\"?><request sessionID=\"{sessionId}\"><device action=\"doAction\" deviceName=\"system\" actionName=\"SetOut\"><param name=\"output\" type=\"integerArray\"><value>1</value><value>2</value><value>3</value><value>4</value></param><param name=\"value\" type=\"integer\">{outletState}</param></device></request>";
            XmlRequest(request);
        }

        /// <summary>
        /// Returns the first var whose key contains target, using a case-sensitive ordinal match,
        /// as its text, a space, then its defaultUnit attribute. Text 5 with defaultUnit u gives "5
        /// u". A missing defaultUnit leaves a trailing space, and when no key matches the result is
        /// "none". Parse errors, including an empty reply, are not caught here.
        /// </summary>
        public string GetUsageVariables(string target, string sId)
        {
            string request =
                "<? xml version =\"1.0\" encoding=\"UTF-8\"?><request sessionID=\"{0}\"><device action=\"get\"><selector><name>system</name></selector><sections><digitalOutputs/><variables/></sections></device></request>";
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(XmlRequest(string.Format(request, sId)));
            XmlNodeList elemlist = doc.GetElementsByTagName("var");

            foreach (XmlElement element in elemlist)
            {
                if (element.GetAttribute("key").Contains(target))
                {
                    return element.InnerText + " " + element.GetAttribute("defaultUnit");
                }
            }

            return "none";
        }

        /// <summary>
        /// Returns one entry for each var whose key contains state, in document order, true when
        /// its text is on. If the reply cannot be parsed, the document stays empty and so does the
        /// list. Callers that index four entries therefore need the device to report at least four.
        /// </summary>
        public List<bool> OutStates(string sId)
        {
            string request =
                "<? xml version =\"1.0\" encoding=\"UTF-8\"?><request sessionID=\"{0}\"><device action=\"get\"><selector><name>system</name></selector><sections><digitalOutputs/><variables/></sections></device></request>";
            List<bool> states = new List<bool>();
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;

            // Swallows parse failures, including the empty string XmlRequest returns on network
            // errors, so the method yields an empty list and does not throw.
            try
            {
                doc.LoadXml(XmlRequest(string.Format(request, sId)));
            }
            catch (Exception)
            {
            }

            XmlNodeList elemlist = doc.GetElementsByTagName("var");
            foreach (XmlElement element in elemlist)
            {
                if (!element.GetAttribute("key").Contains("state"))
                    continue;
                states.Add(element.InnerText == "on");
            }

            return states;
        }
        

        /// <summary>
        /// Returns the text of the first description child of each do element, in document order. A
        /// do element without a description makes desc[0] null and throws. Parse errors also reach
        /// the caller.
        /// </summary>
        public List<string> GetOutputNames(string sId)
        {
            string request =
                "<? xml version =\"1.0\" encoding=\"UTF-8\"?><request sessionID=\"{0}\"><device action=\"get\"><selector><name>system</name></selector><sections><digitalOutputs/></sections></device></request>";
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(XmlRequest(string.Format(request, sId)));
            XmlNodeList elemList = doc.GetElementsByTagName("do");
            List<string> names = new List<string>();

            foreach (XmlElement element in elemList)
            {
                XmlNodeList desc = element.GetElementsByTagName("description");
                names.Add(desc[0].InnerText);
            }

            return names;
        }

        /// <summary>
        /// Fills exactly four slots matched by the keys output1_state to output4_state, so the
        /// result has four entries whatever the reply holds. Outputs that are not found stay false.
        /// XmlRequest runs synchronously before the first await, so the HTTP round trip blocks the
        /// calling thread and only the parsing is asynchronous.
        /// </summary>
        public async Task<List<bool>> OutStatesAsync(string sId)
        {
            string request =
                "<? xml version =\"1.0\" encoding=\"UTF-8\"?><request sessionID=\"{0}\"><device action=\"get\"><selector><name>system</name></selector><sections><digitalOutputs/><variables/></sections></device></request>";
            var states = new List<bool>();

            for (int i = 0; i < 4; i++)
                states.Add(false);

            var settings = new XmlReaderSettings();
            settings.Async = true;

            // An empty reply makes the first ReadAsync throw XmlException, which the outer catch
            // absorbs, so the result is four false values. If parsing stops partway, the slots
            // already set keep their values.
            using (var reader = XmlReader.Create(new StringReader(XmlRequest(string.Format(request, sId))), settings))
            {
                try
                {
                    while (await reader.ReadAsync())
                    {
                        // Name is var for both the start tag and the end tag. An end tag has no
                        // attributes, so GetAttribute returns null and the key check skips it.
                        if (reader.Name == "var")
                        {
                            try
                            {
                                string key = reader.GetAttribute("key");
                                if (key == null || !key.Contains("state"))
                                    continue;
                                // Moves to the element's content, which is expected to be its text
                                // node; that node's Value is then compared with on.
                                reader.Read();
                                if (key.Contains("output1_state"))
                                {
                                    states[0] = reader.Value == "on";
                                }

                                if (key.Contains("output2_state"))
                                {
                                    states[1] = reader.Value == "on";
                                }

                                if (key.Contains("output3_state"))
                                {
                                    states[2] = reader.Value == "on";
                                }

                                if (key.Contains("output4_state"))
                                {
                                    states[3] = reader.Value == "on";
                                }
                            }
                            catch (NullReferenceException)
                            {
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            }

            return states;
        }
    }
}
