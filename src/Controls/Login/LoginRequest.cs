using System;
using System.IO;
using System.Net;
using System.Text;
using DeviceManager.WPF.Entities.User;
using Newtonsoft.Json;
using TuningLibrary.BL.Factories.Tuning;

namespace DeviceManager.WPF.Controls.Login
{
    /// <summary>
    /// The outcome of a login request.
    /// </summary>
    internal enum LoginOutcome
    {
        Accepted,
        Refused,
        Unreachable
    }

    /// <summary>
    /// Asks the security service to sign a user in. Kept apart from the window so that it holds no
    /// WPF code.
    /// </summary>
    internal static class LoginRequest
    {
        private const int Timeout = 10000;

        /// <summary>
        /// POSTs {"EmailAddress":..,"Password":..} as JSON to securityServiceUrl + "/AuthenticateUser";
        /// the service answers the User as JSON, or 401 for a refusal. Any other failure counts as
        /// the service not being reached.
        /// </summary>
        internal static LoginOutcome Authenticate(string securityServiceUrl, string emailAddress, string password, out User user)
        {
            user = null;
            try
            {
                byte[] body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { EmailAddress = emailAddress, Password = password }));
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(securityServiceUrl + "/AuthenticateUser");
                request.Method = "POST";
                request.ContentType = "application/json";
                request.Timeout = Timeout;
                using (Stream requestStream = request.GetRequestStream())
                {
                    requestStream.Write(body, 0, body.Length);
                }
                using (WebResponse response = request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    user = JsonConvert.DeserializeObject<User>(reader.ReadToEnd());
                    return user != null ? LoginOutcome.Accepted : LoginOutcome.Refused;
                }
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse && ((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.Unauthorized)
            {
                return LoginOutcome.Refused;
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured asking the security service to sign in. Error: " + ex.ToString());
                return LoginOutcome.Unreachable;
            }
        }
    }
}
