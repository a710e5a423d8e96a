/*
 * Drives the connection factory against a FakeDevice on a loopback TCP port, which records each
 * request packet and answers with its prepared replies in order. The tests open a device and read
 * its product info, setup and realtime tables, time a paced Bluetooth write, and check that a
 * corrupted, silent or absent peer reads as null or empty. The last test checks that the V3 and V4
 * product-info readers each refuse packets of the other's length.
 */
using System.Diagnostics;
using System.Linq;
using TuningLibrary.BL.Entities.Command;
using TuningLibrary.BL.Entities.Product;
using TuningLibrary.BL.Enum.Shared;
using TuningLibrary.BL.Factories.ConnectionFactory;
using TuningLibrary.BL.Methods;
using Xunit;

namespace DeviceManager.WPF.Tests
{
    /// <summary>
    /// The link to the controller that every device job talks through, against a controller on a
    /// loopback socket.
    /// </summary>
    public class DeviceLinkTests
    {
        /// <summary>
        /// The first test's asserts expect serial bytes 4,3,2,1 to print as "001 002 003 004", the
        /// pair 2,1 to give customer code 258 (2 + 1×256), 6 to give the hardware release and 0x05
        /// to give status bits 1,0,1,0.
        /// </summary>
        private static readonly byte[] ProductInfo = { 4, 3, 2, 1, 4, 3, 2, 9, 3, 1, 2, 0, 7, 5, 4, 0, 2, 1, 6, 0, 0x05, 0, 0, 0, 0, 0, 0, 0 };

        [Fact]
        public void OpeningADeviceReadsItsProductInfoSetupAndRealtimeTables()
        {
            // 300 bytes push the length past one byte: 300 is 0x012C, so the frame's length bytes
            // are 0x2C, 0x01, and the values wrap from 255 back to 0.
            byte[] setup = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();
            byte[] realtime = new byte[27];
            // One nonzero byte keeps the comparison from passing on an all-zero buffer.
            realtime[9] = 0xFA;
            // The replies are dequeued one per request frame, so the reads must happen in this
            // order: product info, setup, realtime.
            using (FakeDevice device = new FakeDevice(FakeDevice.Frame(ProductInfo), FakeDevice.Frame(setup), FakeDevice.Frame(realtime)))
            {
                ConnectionFactory connection = new ConnectionFactory("127.0.0.1", device.Port);
                // A host and port give a TCP link rather than a serial one.
                Assert.False(connection.IsSerial);
                Assert.True(connection.Socket.Connected);

                ProductV4 product = SharedDeviceMethods.ReadProductInfoDataFromByteArrayV4(SharedDeviceMethods.ReadProductInfoData(connection, true));
                Assert.Equal(setup, connection.ReadSetupDataTable());
                Assert.Equal(realtime, connection.ReadRealTimeTable(27));
                connection.Disconnect();

                // The recorded packets show the command each read sent: 253 for product info, 252
                // for setup, and 254 followed by the requested length 27 for realtime.
                Assert.Equal(new[] { new byte[] { 253 }, new byte[] { 252 }, new byte[] { 254, 27 } }, device.Requests);
                Assert.Equal("001 002 003 004", product.DeviceSerialNumber3.ToString().PadLeft(3, '0') + " " + product.DeviceSerialNumber2.ToString().PadLeft(3, '0') + " " + product.DeviceSerialNumber1.ToString().PadLeft(3, '0') + " " + product.DeviceSerialNumber0.ToString().PadLeft(3, '0'));
                Assert.Equal(new[] { 4, 3, 2 }, new[] { product.FlashSerialNumber0, product.FlashSerialNumber1, product.FlashSerialNumber2 });
                Assert.Equal(new[] { 9, 3, 1, 2, 0, 7, 5, 4, 0 }, new[] { product.ProductReleaseID, product.HardwareClassID, product.FirmwareClassID, product.FirmwareTypeLocked, product.FirmwareNumberLocked, product.FirmwareProgramNo, product.FirmwareVersion, product.SoftwareVersion, product.ProtocolVersion });
                Assert.Equal(258, product.CalculatedCustomerCode);
                Assert.Equal(6, product.CalculatedHardwareReleaseID);
                Assert.Equal(new[] { 1, 0, 1, 0 }, Enumerable.Range(0, 4).Select(bit => SharedDeviceMethods.GetBit(product.DeviceStatus, bit)));
            }
        }

        [Fact]
        public void AWriteOverBluetoothIsPacedAndAcceptedByItsEcho()
        {
            // A 60-byte packet (command 251 plus 59 bytes) frames to 64 bytes: 3 header bytes, the
            // packet and 1 checksum byte.
            byte[] packet = new byte[] { 251 }.Concat(Enumerable.Repeat((byte)7, 59)).ToArray();
            using (FakeDevice device = new FakeDevice(FakeDevice.Frame(251)))
            {
                ConnectionFactory connection = new ConnectionFactory("127.0.0.1", device.Port);
                Stopwatch watch = Stopwatch.StartNew();

                // Pieces of 20, 20, 20 and 4 bytes with a 50 ms delay after each take at least 200
                // ms; the assert allows 190 for timer slack.
                byte[] reply = connection.WriteToSerial(new Command(CommandType.CloneWrite, packet), true, 50);

                // The 64-byte frame goes in four pieces of at most 20 bytes, each followed by the delay.
                Assert.True(watch.ElapsedMilliseconds >= 190, watch.ElapsedMilliseconds.ToString());
                // The reply is the packet of the echo frame, the single byte 251 that matches the
                // command.
                Assert.Equal(new byte[] { 251 }, reply);
                Assert.Equal(packet, device.Requests.Single());
                connection.Disconnect();
            }
        }

        [Fact]
        public void NoValidReplyReadsAsAFailedRead()
        {
            byte[] corrupted = FakeDevice.Frame(ProductInfo);
            // Raising the last byte breaks the checksum, so the frame fails validation even though
            // its length is right.
            corrupted[corrupted.Length - 1]++;
            // The null replies make the device read and record the next two requests but stay
            // silent.
            using (FakeDevice device = new FakeDevice(corrupted, null, null))
            {
                ConnectionFactory connection = new ConnectionFactory("127.0.0.1", device.Port);

                Assert.Null(SharedDeviceMethods.ReadProductInfoData(connection, true));
                // A silent device: the setup read gives null, and a realtime poll an empty reply,
                // which opening reads as a device in bootloader mode.
                Assert.Null(connection.ReadSetupDataTable());
                Assert.Empty(connection.ReadRealTimeTable(27));
                connection.Disconnect();
            }

            // FreePort gives a port with nothing listening, so the connect fails, Socket stays
            // null and a read gives null without throwing.
            ConnectionFactory nothingThere = new ConnectionFactory("127.0.0.1", FakeDevice.FreePort());
            Assert.Null(nothingThere.Socket);
            Assert.Null(nothingThere.ReadLimitTable());
            nothingThere.Disconnect();
        }

        [Fact]
        public void ProductInfoOfTheOtherLengthIsNotReadAsV4()
        {
            // A 17-byte packet is the V3 length; bytes 14 and 15 are expected to hold the software
            // and protocol versions, read back as "3.6".
            byte[] v3 = new byte[17];
            v3[14] = 3;
            v3[15] = 6;

            Assert.Null(SharedDeviceMethods.ReadProductInfoDataFromByteArrayV4(v3));
            Assert.Null(SharedDeviceMethods.ReadProductInfoDataFromByteArrayV4(null));
            // The 28-byte V4 packet is refused by the V3 reader, so the length alone picks the
            // version.
            Assert.Null(SharedDeviceMethods.ReadProductInfoDataFromByteArrayV3(ProductInfo));
            ProductV3 product = SharedDeviceMethods.ReadProductInfoDataFromByteArrayV3(v3);
            Assert.Equal("3.6", product.SoftwareVersion + "." + product.ProtocolVersion);
        }
    }
}
