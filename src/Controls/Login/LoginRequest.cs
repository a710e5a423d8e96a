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
    /// The outcome of an AuthenticateUser request.
    /// </summary>
    internal enum LoginOutcome
    {
        /// <summary>The service accepted the e-mail address and password and returned the user.</summary>
        Accepted,

        /// <summary>The service refused the e-mail address and password (401, or no user in the answer).</summary>
        Refused,

        /// <summary>The service could not be reached (no answer, name not resolved, timed out).</summary>
        Unreachable,

        /// <summary>The service answered, but with an error or an answer that could not be read.</summary>
        Failed
    }

    /// <summary>
    /// Sends the login request to the security service's AuthenticateUser endpoint.
    /// Kept apart from the window so that it holds no WPF code.
    /// </summary>
    internal static class LoginRequest
    {
        /// <summary>
        /// The time allowed for connecting and for the answer, in milliseconds.
        /// </summary>
        private const int TimeoutMilliseconds = 10000;

        /// <summary>
        /// POSTs {"EmailAddress":..,"Password":..} as JSON to securityServiceUrl + "/AuthenticateUser"
        /// and reads the user from the answer.
        /// </summary>
        /// <param name="securityServiceUrl">The address of the security service (no trailing endpoint).</param>
        /// <param name="emailAddress">The e-mail address to log in with.</param>
        /// <param name="password">The password to log in with.</param>
        /// <param name="user">The user the service returned when the outcome is Accepted, else null.</param>
        /// <returns>Whether the login was accepted, refused, or why it could not be decided.</returns>
        internal static LoginOutcome Authenticate(string securityServiceUrl, string emailAddress, string password, out User user)
        {
            user = null;
            try
            {
                string body = JsonConvert.SerializeObject(new { EmailAddress = emailAddress, Password = password });
                byte[] bodyBytes = Encoding.UTF8.GetBytes(body);

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(securityServiceUrl.TrimEnd('/') + "/AuthenticateUser");
                request.Method = "POST";
                request.ContentType = "application/json";
                request.Accept = "application/json";
                request.Timeout = TimeoutMilliseconds;
                request.ReadWriteTimeout = TimeoutMilliseconds;
                request.ContentLength = bodyBytes.Length;

                using (Stream requestStream = request.GetRequestStream())
                {
                    requestStream.Write(bodyBytes, 0, bodyBytes.Length);
                }

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        TuningFactory.LogError("An error occured authenticating the user. The security service answered " + ((int)response.StatusCode).ToString() + ".");
                        return LoginOutcome.Failed;
                    }

                    string result;
                    using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    {
                        result = reader.ReadToEnd();
                    }

                    // The service answers "null" (or nothing) when it does not know the user.
                    user = JsonConvert.DeserializeObject<User>(result);
                    return user != null ? LoginOutcome.Accepted : LoginOutcome.Refused;
                }
            }
            catch (WebException ex)
            {
                user = null;
                HttpWebResponse errorResponse = ex.Response as HttpWebResponse;
                if (errorResponse != null)
                {
                    using (errorResponse)
                    {
                        if (errorResponse.StatusCode == HttpStatusCode.Unauthorized || errorResponse.StatusCode == HttpStatusCode.Forbidden)
                        {
                            return LoginOutcome.Refused;
                        }

                        TuningFactory.LogError("An error occured authenticating the user. The security service answered " + ((int)errorResponse.StatusCode).ToString() + ". Error: " + ex.ToString());
                        return LoginOutcome.Failed;
                    }
                }

                TuningFactory.LogError("An error occured authenticating the user. The security service cannot be reached. Error: " + ex.ToString());
                return LoginOutcome.Unreachable;
            }
            catch (Exception ex)
            {
                user = null;
                TuningFactory.LogError("An error occured authenticating the user. Error: " + ex.ToString());
                return LoginOutcome.Failed;
            }
        }
    }
}
