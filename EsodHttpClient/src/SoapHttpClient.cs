/*
 * Uploads a local file to the portal through a SOAP SubmitAuth call and returns the message id the
 * portal assigns. sendMessage checks and reads the file, base64-encodes it and hands it to
 * soapSubmitAuth. That method builds the envelope, posts it over HttpWebRequest with Basic
 * authentication and pulls the single SubmitAuthResult element from the reply, which must parse as
 * a GUID. Failures come back in result with an empty id: -1 for a missing file, -2 for a
 * WebException, -3 for anything else.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Configuration;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security;
using System.Text;
using System.Xml;

namespace EsodHttpClient
{
    public class SoapHttpClient
    {
        private String url;
        private String username;
        private String password;


        public SoapHttpClient(String url, String username, String password)
        {
            this.url = url;
            this.username = username;
            this.password = password;
        }

        public String sendMessage(String filePath, String taskName, out EsodResult result)
        {
            result = new EsodResult();

            String messageId = "";

            try
            {
                if (String.IsNullOrEmpty(filePath))
                {
                    result.set(-1, "Не задан файл для отправки");
                    return messageId;
                }

                if (!File.Exists(filePath))
                {
                    result.set(-1, "Не найден файл для отправки");
                    return messageId;
                }

                byte[] content = File.ReadAllBytes(filePath);
                if (content == null)
                {
                    result.set(-1, "Файл для отправки не содержит данных");
                    return messageId;
                }

                // Only the file name, without its directory, is sent as the name element.
                messageId = soapSubmitAuth(Path.GetFileName(filePath), Convert.ToBase64String(content), taskName);
            }
            catch (WebException ex)
            {
                // HttpWebRequest.GetResponse throws WebException both for connection failures and
                // for non-success HTTP statuses, so those land here as -2.
                result.set(-2, ex.Message);
                messageId = "";
            }
            catch (Exception ex)
            {
                // Malformed XML, a missing result element or a non-GUID id all arrive here as -3.
                result.set(-3, ex.Message);
                messageId = "";
            }

            return messageId;
        }

        private String soapSubmitAuth(String fileName, String fileBody, String taskName)
        {
            XmlDocument soapEnvelopeXml = processSoapEnvelope(CreateSoapEnvelopeSubmitAuth(fileName, fileBody, taskName));

            // Matched by tag name across the whole reply; zero or several matches count as no
            // result, and the full reply is quoted in the message.
            XmlNodeList nodeList = soapEnvelopeXml.GetElementsByTagName("SubmitAuthResult");
            if (nodeList.Count != 1)
            {
                throw new Exception("Не найден результат в ответе портала: " + xml2string(soapEnvelopeXml));
            }

            String messageId = nodeList.Item(0).InnerText;
            Guid parsedGuid;
            if (Guid.TryParse(messageId, out parsedGuid))
            {
                return messageId;
            }
            else
            {
                throw new Exception("Не найден идентификатор сообщения в ответе: " + messageId);
            }
        }

        private String xml2string(XmlDocument xmlDocument)
        {
            using (var sw = new StringWriter())
            {
                using (var xw = XmlWriter.Create(sw))
                {
                    xmlDocument.WriteTo(xw);
                    xw.Flush();

                    return sw.GetStringBuilder().ToString();
                }
            }
        }

        private HttpWebRequest CreateWebRequest()
        {
            // Process-wide setting, reapplied before each request.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(url);
            webRequest.ContentType = "text/xml;charset=\"utf-8\"";
            webRequest.Accept = "text/xml";
            webRequest.Method = "POST";
            webRequest.PreAuthenticate = true;
            webRequest.Credentials = new NetworkCredential(username, password);
            webRequest.AuthenticationLevel = AuthenticationLevel.MutualAuthRequested;

            // Besides the credential pair, this explicit Basic header makes the first POST carry
            // the credentials without waiting for a 401 challenge.
            webRequest.Headers.Add("Authorization", "Basic " + UserNameAndPassword);

            return webRequest;
        }

        private XmlDocument CreateSoapEnvelopeSubmitAuth(String fileName, String fileBody, String taskName)
        {
            XmlDocument soapEnvelopeDocument = new XmlDocument();
            // A null resolver keeps external resources such as DTDs from being fetched while
            // parsing.
            soapEnvelopeDocument.XmlResolver = null;

            StringBuilder body = new StringBuilder();
            body.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n");
            body.Append("<soap:Envelope xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\">\r\n");
            body.Append("  <soap:Body>\r\n");
            body.Append("    <SubmitAuth xmlns=\"urn:cbr-ru:nfosoap:v1.1\">\r\n");

            // The name and task name are escaped because they are caller text; the base64 body
            // needs no escaping, since its alphabet holds no XML special characters.
            body.Append(String.Format("      <name>{0}</name>\r\n", SecurityElement.Escape(fileName)));
            // A null or empty task name leaves the element out entirely.
            if (!String.IsNullOrEmpty(taskName))
            {
                body.Append(String.Format("      <taskName>{0}</taskName>\r\n", SecurityElement.Escape(taskName)));
            }
            body.Append(String.Format("      <body>{0}</body>\r\n", fileBody));
            
            body.Append("    </SubmitAuth>\r\n");
            body.Append("  </soap:Body>\r\n");
            body.Append("</soap:Envelope>");

            // Parsing the built string throws XmlException if it is not well-formed, before any
            // network call.
            soapEnvelopeDocument.LoadXml(body.ToString());

            return soapEnvelopeDocument;
        }

        private XmlDocument processSoapEnvelope(XmlDocument soapEnvelopeXml)
        {
            XmlDocument soapResult = null;

            HttpWebRequest webRequest = CreateWebRequest();
            // The using block closes the request stream before GetResponse, which sends the
            // request and waits for the reply.
            using (Stream stream = webRequest.GetRequestStream())
            {
                soapEnvelopeXml.Save(stream);
            }

            using (WebResponse Serviceres = webRequest.GetResponse())
            {
                using (StreamReader rd = new StreamReader(Serviceres.GetResponseStream()))
                {
                    soapResult = new XmlDocument();
                    soapResult.XmlResolver = null;
                    soapResult.LoadXml(rd.ReadToEnd());
                }
            }

            return soapResult;
        }


        private String UserNameAndPassword
        {
            get
            {
                // Base64 of "username:password" encoded as UTF-8, sent in the explicit
                // Authorization header.
                return Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Format("{0}:{1}", username, password)));
            }
        }
    }
}
