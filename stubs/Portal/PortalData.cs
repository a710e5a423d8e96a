// Stand-in written for the device manager: replaces the maker's web portal, login service and
// download server (not available). This file holds the portal's data and its JSON forms.

using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using TuningLibrary.BL.Entities.Device;

namespace DeviceManager.Portal
{
    /// <summary>The portal's state: devices, users and blacklist entries ("SerialNo|HardwareReleaseTypeID").</summary>
    public class PortalData
    {
        public List<PortalDevice> Devices { get; set; } = new List<PortalDevice>();
        public List<PortalUser> Users { get; set; } = new List<PortalUser>();
        public List<string> Blacklist { get; set; } = new List<string>();

        /// <summary>Reads the state file; null when it is missing or unreadable.</summary>
        public static PortalData Load(string path)
        {
            try
            {
                return JsonConvert.DeserializeObject<PortalData>(File.ReadAllText(path));
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("An error occured reading the state file " + path + ". Error: " + ex.ToString());
                return null;
            }
        }
    }

    /// <summary>A device: the library's Device plus BoardSerialNumber and BatchNo (not sent with it).</summary>
    public class PortalDevice : Device
    {
        public string BoardSerialNumber { get; set; }
        public string BatchNo { get; set; }
    }

    /// <summary>A user that may log in; the password is never sent back.</summary>
    public class PortalUser
    {
        public int UserID { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string EmailAddress { get; set; }
        public string Password { get; set; }
        public int UserTypeID { get; set; }
        public PortalCompany Company { get; set; }
    }

    /// <summary>The company a user belongs to.</summary>
    public class PortalCompany
    {
        public int CompanyID { get; set; }
        public int CompanyTypeID { get; set; }
        public string Name { get; set; }
    }
}
