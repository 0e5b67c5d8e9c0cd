/*
 * Fetches the account quota and one message's details from the portal's REST interface using HTTP
 * Basic authentication. Each public method creates an EsodResult and calls a private worker that
 * builds a fresh HttpClient, blocks on the GET, checks the status and deserializes the JSON body.
 * Any exception becomes an error code in result (-11 bad id; -12 connection, authorization or not
 * found; -13 other HTTP errors or an unreadable body), and null is returned.
 */
using Newtonsoft.Json;
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Text;

namespace EsodHttpClient
{
    public class RestHttpClient
    {
        private String url;
        private String username;
        private String password;


        public RestHttpClient(String url, String username, String password)
        {
            this.url = url;
            this.username = username;
            this.password = password;
        }

        public Quota getQuota(out EsodResult result)
        {
            result = new EsodResult();

            // EsodException is caught before the general handler so its own code and texts
            // survive; AggregateException comes from blocking on .Result and is flattened together
            // with its inner messages, because its own Message alone is generic.
            try
            {
                return getProfileQuota();
            }
            catch (EsodException ex)
            {
                result.set(ex);
                return null;
            }
            catch (AggregateException ex)
            {
                result.set(-12, "Ошибка выполнения запроса к порталу", Utils.getFullMessage(ex));
                return null;
            }
            catch (Exception ex)
            {
                result.set(-12, "Ошибка подключения к порталу", ex.Message);
                return null;
            }
        }

        public Message getMessageInfo(String messageId, out EsodResult result)
        {
            Message message = null;
            result = new EsodResult();

            try
            {
                // Validation runs before any request, so an empty or non-GUID id such as "abc"
                // yields -11 without contacting the portal.
                checkMessageId(messageId);
                message = getMessageRest(messageId);
            }
            catch (EsodException ex)
            {
                result.set(ex);
                return null;
            }
            catch (AggregateException ex)
            {
                result.set(-12, "Ошибка выполнения запроса к порталу", Utils.getFullMessage(ex));
                return null;
            }
            catch (Exception ex)
            {
                result.set(-12, "Ошибка подключения к порталу", ex.Message);
                return null;
            }

            return message;
        }

        private void checkMessageId(String messageId)
        {
            if (String.IsNullOrEmpty(messageId))
            {
                throw new EsodException(-11, "Не задан идентификатор для проверки", "");
            }

            Guid parsedGuid;
            if (!Guid.TryParse(messageId, out parsedGuid))
            {
                throw new EsodException(-11, "Идентификатор для проверки имеет неправильный формат", "");
            }
        }

        private Message getMessageRest(String messageId)
        {
            Message message = null;

            using (var httpClient = createHttpClient())
            {
                var messageInfoUrl = url + String.Format("/messages/{0}", messageId);
                // .Result blocks the calling thread until the response arrives and wraps transport
                // failures in AggregateException, which the public methods catch.
                using (var result = httpClient.GetAsync(messageInfoUrl).Result)
                {
                    // Checked before the body is read, so an HTTP error surfaces as an
                    // EsodException naming the status rather than as a JSON parse failure.
                    checkStatusCode(result);

                    using (var info = result.Content.ReadAsStringAsync())
                    {
                        try
                        {
                             message = JsonConvert.DeserializeObject<Message>(info.Result);
                            // Replaces a null TotalSize with 0, and nulls in the text fields that
                            // Message, Sender, Files and Receipt normalize with empty strings.
                            message.normalize();
                        }
                        catch (Exception ex)
                        {
                            throw new EsodException(-13, "Ошибка обработки ответа портала", ex.Message);
                        }
                    }
                }
            }
            return message;
        }


        private Quota getProfileQuota()
        {
            Quota quota = null;

            using (var httpClient = createHttpClient())
            {
                var messageInfoUrl = url + String.Format("/profile/quota");
                using (var result = httpClient.GetAsync(messageInfoUrl).Result)
                {
                    checkStatusCode(result);

                    using (var info = result.Content.ReadAsStringAsync())
                    {
                        try
                        {
                            quota = JsonConvert.DeserializeObject<Quota>(info.Result);
                        }
                        catch (Exception ex)
                        {
                            throw new EsodException(-13, "Ошибка обработки ответа портала", ex.Message);
                        }
                    }
                }
            }
            return quota;
        }


        /// <summary>
        /// Turns a non-2xx response into an EsodException: 401 maps to -12 with an authorization
        /// message, 404 to -12 and anything else to -13, both naming the code, so a 500 reads "...:
        /// 500 (InternalServerError)"; ReasonPhrase goes into the extended text.
        /// </summary>
        private void checkStatusCode(HttpResponseMessage result)
        {
            if (!result.IsSuccessStatusCode)
            {
                if (HttpStatusCode.Unauthorized.Equals(result.StatusCode))
                {
                    throw new EsodException(-12, "Неправильные параметры авторизации (Учетная запись или Пароль)", result.ReasonPhrase);
                }
                else if (HttpStatusCode.NotFound.Equals(result.StatusCode))
                {
                    throw new EsodException(-12, "Ошибка выполнения запроса: " + ((int)(result.StatusCode)) + " (" + result.StatusCode + ")", result.ReasonPhrase);
                }
                else
                {
                    throw new EsodException(-13, "Ошибка выполнения запроса: " + ((int)(result.StatusCode)) + " (" + result.StatusCode + ")", result.ReasonPhrase);
                }
            }
        }

        private HttpClient createHttpClient()
        {
            HttpClient httpClient = new HttpClient();

            // ServicePointManager.SecurityProtocol is process-wide, so each call resets the
            // allowed TLS versions for every connection in the process.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            // Credentials go in a preset Basic header on every request made by this client.
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", UserNameAndPassword);
            httpClient.DefaultRequestHeaders.Add("Accept", "application/json");
            httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 10.0; Win64; x64; rv:68.0) Gecko/20100101 Firefox/68.0");

            return httpClient;
        }

        private String UserNameAndPassword
        {
            get
            {
                // Base64 of "username:password" taken as ASCII bytes; user "a" with password "b"
                // gives "YTpi".
                return Convert.ToBase64String(Encoding.ASCII.GetBytes(string.Format("{0}:{1}", username, password)));
            }
        }


    }
}
