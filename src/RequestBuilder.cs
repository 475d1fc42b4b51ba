/*
 * Builds JSON POST requests for the REST service and passes them all through Post, which sends the
 * stored session token once a sign-in has set it. The single Instance holds that token for the
 * whole process, so any SendAlarm sent after a successful SignIn or SignInAg carries the same
 * session. Post turns HTTP errors and exceptions into status text and never throws, so callers
 * only compare that text to "SUCCESS".
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RenneVex
{
    // OnGuard OpenAccess REST calls at RenneVex.API_URL; each returns "SUCCESS" or the reason as text.
    public class RequestBuilder
    {
        public static readonly RequestBuilder Instance = new RequestBuilder();

        /// <summary>
        /// An empty token means no session is open; SignIn and Post both test its length.
        /// </summary>
        private String sessionToken = "";

        // Signs in unless a session is open already.
        public String SignIn(String userName, String password, String directoryId)
        {
            if (sessionToken.Length > 0)
            {
                return "SUCCESS";
            }
            return SignInAg(userName, password, directoryId);
        }

        // Signs in afresh and replaces the session.
        public String SignInAg(String userName, String password, String directoryId)
        {
            // Clearing the token first means this request goes out without the old Session-Token
            // header, and a failed sign-in leaves no stale token behind.
            sessionToken = "";
            JObject answer;
            String status = Post("authentication", new JObject(
                new JProperty("user_name", userName),
                new JProperty("password", password),
                new JProperty("directory_id", directoryId)), out answer);
            if (status == "SUCCESS")
            {
                // If a success answer has no session_token, the token stays empty, so the next
                // SignIn tries again instead of returning early.
                sessionToken = (String)answer["session_token"] ?? "";
            }
            return status;
        }

        public String SendAlarm(String message)
        {
            JObject answer;
            // Raises a Lnl_IncomingEvent with Source "RenneVex" and the caller's text as
            // Description; the returned status comes straight from Post.
            return Post("execute_method", new JObject(
                new JProperty("type_name", "Lnl_IncomingEvent"),
                new JProperty("method_name", "SendIncomingEvent"),
                new JProperty("property_value_map", new JObject(
                    new JProperty("Source", "RenneVex"),
                    new JProperty("Description", message)))), out answer);
        }

        private String Post(String method, JObject body, out JObject answer)
        {
            answer = null;
            try
            {
                // The method name is appended straight to API_URL, so a base ending in "/" gives
                // base + "authentication?version=1.0".
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(RenneVex.API_URL + method + "?version=1.0");
                request.Method = "POST";
                request.ContentType = "application/json";
                if (sessionToken.Length > 0)
                {
                    request.Headers.Add("Session-Token", sessionToken);
                }
                byte[] data = Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }
                WebResponse response;
                // GetResponse throws WebException on non-success codes; taking e.Response keeps
                // the status and body for the reply text. Errors with no response at all, such as
                // a refused connection, fall through to the outer catch.
                try
                {
                    response = request.GetResponse();
                }
                catch (WebException e) when (e.Response != null)
                {
                    response = e.Response;
                }
                using (response)
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    String text = reader.ReadToEnd();
                    int code = (int)((HttpWebResponse)response).StatusCode;
                    // Any code other than 200 returns the code, a space and the body, so a
                    // rejected sign-in gives "401 " followed by the server's text.
                    if (code != 200)
                    {
                        return code + " " + text;
                    }
                    // A 200 body that is not valid JSON throws here, and the catch below returns
                    // its message as the status.
                    answer = JObject.Parse(text);
                }
                return "SUCCESS";
            }
            catch (Exception e)
            {
                // Network, cast and parse failures all become their message text, so a caller sees
                // a non-"SUCCESS" string and never an exception.
                return e.Message;
            }
        }
    }
}
