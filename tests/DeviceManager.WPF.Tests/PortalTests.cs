/*
 * Points the portal lookup, firmware-load log, folder listing and login calls at a FakeWebServer
 * on a loopback port, whose answer function picks the status and body from each request. Each test
 * checks both the parsed result and the exact request line the call sent. The unreachable cases
 * use a FreePort URL with nothing listening, where each call is expected to give null or the
 * Unreachable outcome rather than throw.
 */
using System;
using System.Collections.Generic;
using DeviceManager.WPF.Controls.Login;
using DeviceManager.WPF.Entities.User;
using TuningLibrary.BL.Entities.Device;
using TuningLibrary.BL.Methods;
using Xunit;

namespace DeviceManager.WPF.Tests
{
    /// <summary>
    /// The calls to the maker's portal, login service and download server, against a web server
    /// on a loopback port.
    /// </summary>
    public class PortalTests
    {
        /// <summary>
        /// The portal's device record as JSON, with field names matching the Device properties the
        /// lookup is expected to fill.
        /// </summary>
        private const string DeviceJson = "{\"DeviceID\":7,\"SerialNo\":\"001 002 003 007\",\"CustomerCode\":1,\"HardwareClassTypeID\":3,\"HardwareReleaseTypeID\":6,\"FirmwareTypeLocked\":0,\"FirmwareNumberLocked\":2,\"MobileCapable\":true,\"ForceAllowClassification\":false,\"Blacklisted\":false,\"Classified\":false,\"TestOneCompleted\":true,\"TestTwoCompleted\":false,\"OldSerialNo\":\"\"}";

        [Fact]
        public void APortalLookupReadsTheRecordOrNullWhenNoneOrUnreachable()
        {
            // Only the matching serial gets the record; any other serial gets the JSON literal
            // null.
            using (FakeWebServer portal = new FakeWebServer((request, body) => Tuple.Create(200, request.QueryString["serialNo"] == "001 002 003 007" ? DeviceJson : "null")))
            {
                Device device = SharedDeviceMethods.GetPortalDetails(portal.Url + "/svc", "001 002 003 007", true, 6, false);

                // FakeWebServer unescapes the path and query, so the serial's spaces appear
                // literally, and the trailing space is the empty body of a GET.
                Assert.Equal("GET /svc/getDeviceDetailsV4?serialNo=001 002 003 007&hardwareReleaseTypeID=6 ", portal.Requests[0]);
                Assert.Equal(7, device.DeviceID);
                // CustomerCode is boxed as (short)1 because comparing object arrays needs the same
                // runtime type as the property.
                Assert.Equal(new object[] { "001 002 003 007", (short)1, 3, 6, 0, 2, true, false, false, false, true, false }, new object[] { device.SerialNo, device.CustomerCode, device.HardwareClassTypeID, device.HardwareReleaseTypeID, device.FirmwareTypeLocked, device.FirmwareNumberLocked, device.MobileCapable, device.ForceAllowClassification, device.Blacklisted, device.Classified, device.TestOneCompleted, device.TestTwoCompleted });
                // A body of null reads as no device, not as an error.
                Assert.Null(SharedDeviceMethods.GetPortalDetails(portal.Url + "/svc", "009 009 009 009", true, 6, false));
            }

            Assert.Null(SharedDeviceMethods.GetPortalDetails("http://127.0.0.1:" + FakeDevice.FreePort() + "/svc", "001 002 003 007", true, 6, false));
        }

        [Fact]
        public void AFirmwareLoadIsRecordedForTheDevice()
        {
            // The service reports Success in both cases; only Value tells them apart, 1 for
            // deviceID 7 and 0 otherwise.
            using (FakeWebServer portal = new FakeWebServer((request, body) => Tuple.Create(200, "{\"Success\":true,\"Value\":" + (request.QueryString["deviceID"] == "7" ? 1 : 0) + "}")))
            {
                Assert.True(SharedDeviceMethods.LogLoadedFirmware(portal.Url + "/svc", new Device() { DeviceID = 7 }, "MT Firmware 4.1.MTfirm", "Alvivo Device Manager V4.0.41"));
                // A Value of 0 must give false even though Success is true.
                Assert.False(SharedDeviceMethods.LogLoadedFirmware(portal.Url + "/svc", new Device() { DeviceID = 8 }, "MT Firmware 4.1.MTfirm", "Alvivo Device Manager V4.0.41"));

                Assert.Equal("GET /svc/insertFirmwareLoadLog?deviceID=7&firmwareFileName=MT Firmware 4.1.MTfirm&applicationTitle=Alvivo Device Manager V4.0.41 ", portal.Requests[0]);
            }
        }

        [Fact]
        public void AListingGivesTheNamesItLinksToInTheFolder()
        {
            // The links include the parent "../" and an absolute URL on another host, and one name
            // is percent-escaped.
            string page = "<html><body><a href=\"../\">../</a><a href=\"Alvivo/\">Alvivo/</a><a href=\"Alvivo%20Device%20Manager%20V4.0.42.zip\">zip</a><a href=\"http://elsewhere.example/x\">x</a></body></html>";
            using (FakeWebServer server = new FakeWebServer((request, body) => request.Url.AbsolutePath == "/brand/" ? Tuple.Create(200, page) : Tuple.Create(404, "")))
            {
                // The parent and the outside link are dropped, the escaped name comes back
                // decoded, and a folder keeps its trailing slash.
                Assert.Equal(new List<string> { "Alvivo/", "Alvivo Device Manager V4.0.42.zip" }, SharedDeviceMethods.ListDirectoryFolders(server.Url + "/brand/"));
                // A 404 gives null rather than an empty list.
                Assert.Null(SharedDeviceMethods.ListDirectoryFolders(server.Url + "/missing/"));
            }
        }

        [Fact]
        public void ALoginIsAcceptedRefusedOrTheServiceUnreachable()
        {
            string userJson = "{\"UserID\":2,\"FirstName\":\"Test\",\"LastName\":\"Maker\",\"EmailAddress\":\"tester@alvivo.example\",\"UserTypeID\":3,\"Company\":{\"CompanyID\":1,\"CompanyTypeID\":4,\"Name\":\"Alvivo\"}}";
            // Only a body whose JSON carries the password "right" is accepted; anything else gets
            // 401 with the body null.
            using (FakeWebServer security = new FakeWebServer((request, body) => body.Contains("\"Password\":\"right\"") ? Tuple.Create(200, userJson) : Tuple.Create(401, "null")))
            {
                User user;
                Assert.Equal(LoginOutcome.Accepted, LoginRequest.Authenticate(security.Url + "/security", "tester@alvivo.example", "right", out user));
                // The login is a POST whose JSON body holds EmailAddress then Password.
                Assert.Equal("POST /security/AuthenticateUser {\"EmailAddress\":\"tester@alvivo.example\",\"Password\":\"right\"}", security.Requests[0]);
                Assert.Equal(new object[] { 2, "Test", "Maker", "tester@alvivo.example", 3, 1, 4, "Alvivo" }, new object[] { user.UserID, user.FirstName, user.LastName, user.EmailAddress, user.UserTypeID, user.Company.CompanyID, user.Company.CompanyTypeID, user.Company.Name });

                Assert.Equal(LoginOutcome.Refused, LoginRequest.Authenticate(security.Url + "/security", "tester@alvivo.example", "wrong", out user));
                // A refused login sets the out user to null.
                Assert.Null(user);
            }

            User none;
            // A closed port must give Unreachable, which is kept apart from Refused.
            Assert.Equal(LoginOutcome.Unreachable, LoginRequest.Authenticate("http://127.0.0.1:" + FakeDevice.FreePort() + "/security", "tester@alvivo.example", "right", out none));
        }
    }
}
