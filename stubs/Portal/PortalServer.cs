// Stand-in written for the device manager: replaces the maker's web portal, login service and
// download server (not available). This file answers the HTTP requests.

using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DeviceManager.Portal
{
    /// <summary>
    /// Serves the program's portal, security and download addresses from one HttpListener, one request
    /// at a time. The endpoint is picked by the last path segment; other paths map to the download folder.
    /// </summary>
    public class PortalServer
    {
        private readonly HttpListener listener = new HttpListener();
        private PortalData data;
        private string downloadRoot;

        /// <summary>Listens on 127.0.0.1 and the program's host names that resolve to loopback; false when it cannot.</summary>
        public bool Start(int port, PortalData data, string downloadRoot)
        {
            try
            {
                this.data = data;
                this.downloadRoot = downloadRoot;
                this.listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                foreach (string host in new[] { "portal.alvivo.example", "alvivo.example" })
                {
                    try
                    {
                        IPAddress[] addresses = Dns.GetHostAddresses(host);
                        if (addresses.Length > 0 && addresses.All(IPAddress.IsLoopback))
                        {
                            this.listener.Prefixes.Add("http://" + host + ":" + port + "/");
                        }
                    }
                    catch (SocketException)
                    {
                        // Not in the hosts file and not known to DNS: not served.
                    }
                }

                this.listener.Start();
                foreach (string prefix in this.listener.Prefixes)
                {
                    Console.WriteLine("Listening on " + prefix);
                }

                Console.WriteLine("Devices: " + data.Devices.Count);
                new Thread(this.ListenLoop) { IsBackground = true }.Start();
                return true;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("An error occured starting the portal server (port in use, or on Windows run as administrator). Error: " + ex.Message);
                return false;
            }
        }

        /// <summary>Stops listening.</summary>
        public void Stop()
        {
            try
            {
                this.listener.Stop();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("An error occured stopping the portal server. Error: " + ex.ToString());
            }
        }

        /// <summary>Takes and answers requests until the listener is stopped.</summary>
        private void ListenLoop()
        {
            while (this.listener.IsListening)
            {
                try
                {
                    this.HandleRequest(this.listener.GetContext());
                }
                catch (Exception ex)
                {
                    if (this.listener.IsListening)
                    {
                        Console.Error.WriteLine("An error occured taking a request. Error: " + ex.ToString());
                    }
                }
            }
        }

        /// <summary>Picks the endpoint by the last path segment and sends its answer (500 null when it failed).</summary>
        private void HandleRequest(HttpListenerContext context)
        {
            try
            {
                NameValueCollection query = context.Request.QueryString;
                string endpoint = Uri.UnescapeDataString(context.Request.Url.Segments.Last()).ToLowerInvariant();
                string json = null;
                int? value = null;
                int status = 200;
                switch (endpoint)
                {
                    case "confirminternet":
                        json = "true";
                        break;
                    case "listblacklisteddevices":
                        json = this.EncryptedBlacklist();
                        break;
                    case "getdevicedetailsv4":
                        json = this.GetDeviceDetails(query);
                        break;
                    case "insertfirmwareloadlog":
                    case "insertupgradedowngradedevicelog":
                    case "classifydevicev4":
                        value = this.DeviceAction(endpoint, query);
                        break;
                    case "confirmserialisedevicev4":
                    case "insertserialisedevicev4":
                        value = this.SerialiseDevice(endpoint == "insertserialisedevicev4", query);
                        break;
                    case "authenticateuser":
                        json = this.AuthenticateUser(context.Request);
                        status = json == "null" ? 401 : 200;
                        break;
                    default:
                        this.ServeDownload(context);
                        return;
                }

                if (value.HasValue)
                {
                    json = JsonConvert.SerializeObject(new { Success = true, Value = value.Value });
                }

                this.Send(context, json == null ? 500 : status, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(json ?? "null"));
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("An error occured answering " + context.Request.RawUrl + ". Error: " + ex.ToString());
                this.Send(context, 500, "application/json; charset=utf-8", Encoding.UTF8.GetBytes("null"));
            }
        }

        /// <summary>
        /// ListBlacklistedDevices: the entries joined by commas, AES-256-CBC/PKCS7 encrypted with the SHA-256
        /// of the key text and a random IV, as a JSON string of Base64(IV + cipher bytes).
        /// </summary>
        private string EncryptedBlacklist()
        {
            try
            {
                using (SHA256 sha = SHA256.Create())
                using (Aes aes = Aes.Create())
                {
                    aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes("TuningLibrary blacklist key"));
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;
                    aes.GenerateIV();
                    byte[] plainBytes = Encoding.UTF8.GetBytes(string.Join(",", this.data.Blacklist));
                    using (ICryptoTransform encryptor = aes.CreateEncryptor())
                    {
                        byte[] cipherBytes = encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length);
                        return JsonConvert.SerializeObject(Convert.ToBase64String(aes.IV.Concat(cipherBytes).ToArray()));
                    }
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("An error occured encrypting the blacklist. Error: " + ex.ToString());
                return null;
            }
        }

        /// <summary>getDeviceDetailsV4: the device (SerialNo, and release when above 0) without its board serial and batch, or "null".</summary>
        private string GetDeviceDetails(NameValueCollection query)
        {
            try
            {
                int release;
                int.TryParse(query["hardwareReleaseTypeID"], out release);
                PortalDevice device = this.data.Devices.FirstOrDefault(d => d.SerialNo == query["serialNo"] && (release <= 0 || d.HardwareReleaseTypeID == release));
                if (device == null)
                {
                    return "null";
                }

                JObject json = JObject.FromObject(device);
                json.Remove("BoardSerialNumber");
                json.Remove("BatchNo");
                return json.ToString(Formatting.None);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("An error occured getting the device details. Error: " + ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// insertFirmwareLoadLog, insertUpgradeDowngradeDeviceLog, classifyDeviceV4: prints the record; classifying
        /// sets Classified and, when isUpgrade is false, clears ForceAllowClassification; an upgrade to another
        /// deviceSerialNo keeps the old SerialNo in OldSerialNo and takes the new one. 1, or 0 for an unknown device.
        /// </summary>
        private int? DeviceAction(string endpoint, NameValueCollection query)
        {
            try
            {
                int deviceID;
                bool isUpgrade = true;
                bool classify = endpoint == "classifydevicev4";
                PortalDevice device = int.TryParse(query["deviceID"], out deviceID) ? this.data.Devices.FirstOrDefault(d => d.DeviceID == deviceID) : null;
                if (device == null || (classify && !bool.TryParse(query["isUpgrade"], out isUpgrade)))
                {
                    return 0;
                }

                if (classify)
                {
                    device.Classified = true;
                    if (!isUpgrade)
                    {
                        device.ForceAllowClassification = false;
                    }
                    else if (!string.IsNullOrEmpty(query["deviceSerialNo"]) && query["deviceSerialNo"] != device.SerialNo)
                    {
                        device.OldSerialNo = device.SerialNo;
                        device.SerialNo = query["deviceSerialNo"];
                    }
                }

                Console.WriteLine("    record: " + endpoint + " " + string.Join(", ", query.AllKeys.Select(k => k + "=" + query[k])));
                return 1;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("An error occured recording " + endpoint + ". Error: " + ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// ConfirmSerialiseDeviceV4: 0 when a parameter is missing, -2 when a device of that release has the board
        /// serial, -1 when the serial number exists, else 1. insertSerialiseDeviceV4 (insert true): adds a new, not
        /// activated device; 1, or 0 when a parameter is missing or the serial number exists.
        /// </summary>
        private int? SerialiseDevice(bool insert, NameValueCollection query)
        {
            try
            {
                int release;
                string serialNumber = query["serialNumber"];
                if (!int.TryParse(query["hardwareReleaseTypeID"], out release) || (insert && string.IsNullOrEmpty(query["batchNo"]))
                    || new[] { "serialNumber", "logUserID", "boardSerialNumber" }.Any(n => string.IsNullOrEmpty(query[n])))
                {
                    return 0;
                }

                bool serialExists = this.data.Devices.Any(d => d.SerialNo == serialNumber);
                if (!insert)
                {
                    return this.data.Devices.Any(d => d.HardwareReleaseTypeID == release && d.BoardSerialNumber == query["boardSerialNumber"]) ? -2 : serialExists ? -1 : 1;
                }

                if (serialExists)
                {
                    return 0;
                }

                PortalDevice device = new PortalDevice
                {
                    DeviceID = this.data.Devices.Select(d => d.DeviceID).DefaultIfEmpty(0).Max() + 1,
                    SerialNo = serialNumber,
                    CustomerCode = 1,
                    HardwareReleaseTypeID = release,
                    OldSerialNo = "",
                    BoardSerialNumber = query["boardSerialNumber"],
                    BatchNo = query["batchNo"]
                };
                this.data.Devices.Add(device);
                Console.WriteLine("    record: serialised device #" + device.DeviceID + " " + string.Join(", ", query.AllKeys.Select(k => k + "=" + query[k])));
                return 1;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("An error occured serialising the device. Error: " + ex.ToString());
                return null;
            }
        }

        /// <summary>AuthenticateUser: the user without password for a POSTed known e-mail and its password; otherwise "null".</summary>
        private string AuthenticateUser(HttpListenerRequest request)
        {
            try
            {
                JObject login = null;
                if (request.HttpMethod == "POST")
                {
                    using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
                    {
                        login = JsonConvert.DeserializeObject<JObject>(reader.ReadToEnd());
                    }
                }

                PortalUser user = login == null ? null : this.data.Users.FirstOrDefault(u => u.Password != null && u.Password == (string)login["Password"]
                    && string.Equals(u.EmailAddress, (string)login["EmailAddress"], StringComparison.OrdinalIgnoreCase));
                if (user == null)
                {
                    return "null";
                }

                JObject json = JObject.FromObject(user);
                json.Remove("Password");
                return json.ToString(Formatting.None);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("An error occured reading the login (refused). Error: " + ex.Message);
                return "null";
            }
        }

        /// <summary>
        /// Any other path, under the download folder: a folder gives an HTML listing (one link per entry, folders
        /// first and ending in "/"), a file its bytes, anything else 404.
        /// </summary>
        private void ServeDownload(HttpListenerContext context)
        {
            try
            {
                string path = Path.Combine(this.downloadRoot, Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/'));
                if (Directory.Exists(path))
                {
                    StringBuilder html = new StringBuilder("<html><body>\n");
                    foreach (string name in Directory.GetDirectories(path).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).Select(n => n + "/")
                        .Concat(Directory.GetFiles(path).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal)))
                    {
                        string href = Uri.EscapeDataString(name.TrimEnd('/')) + (name.EndsWith("/") ? "/" : "");
                        html.Append("<a href=\"" + href + "\">" + WebUtility.HtmlEncode(name) + "</a><br>\n");
                    }

                    this.Send(context, 200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(html.Append("</body></html>\n").ToString()));
                }
                else if (File.Exists(path))
                {
                    this.Send(context, 200, "application/octet-stream", File.ReadAllBytes(path));
                }
                else
                {
                    this.Send(context, 404, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("Not found"));
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("An error occured serving " + context.Request.RawUrl + ". Error: " + ex.ToString());
                this.Send(context, 404, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("Not found"));
            }
        }

        /// <summary>Prints one line about the request, then writes the answer and closes it.</summary>
        private void Send(HttpListenerContext context, int status, string contentType, byte[] body)
        {
            try
            {
                Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + context.Request.HttpMethod + " " + context.Request.Url.Host + context.Request.RawUrl + " -> " + status);
                context.Response.StatusCode = status;
                context.Response.ContentType = contentType;
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
            catch (Exception ex)
            {
                // Usually the client went away.
                Console.Error.WriteLine("An error occured sending the answer to " + context.Request.RawUrl + ". Error: " + ex.Message);
            }
        }
    }
}
