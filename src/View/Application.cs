/*
 * Holds one set of readings shown for a device, plus a language name and two Bluetooth settings,
 * as public fields each wrapped by a property that reads and writes it directly, with no checks
 * and no change notice; ApplicationViewModel owns one instance and raises the notices itself.
 */
namespace DeviceManager.WPF.View
{
    public class Application
    {
        /// <summary>
        /// Fields are public, so writing one directly changes the same value its property returns,
        /// but the view model then raises no PropertyChanged for it.
        /// </summary>
        public string _language;
        public int _rpm;
        public int _speed;
        public int _map;
        public int _throttleTPS;
        public int _lambda;
        public int _waterTemperature;
        public int _airTemperature;
        public int _pot;
        /// <summary>
        /// Battery is the only double; the rest of the readings are whole numbers.
        /// </summary>
        public double _battery;
        public int _altitude;
        public int _fuelPressure;
        public int _downSwitch;
        public int _upSwitch;
        public int _pedalTPS;
        public int _errorCode;

        public int _bluetoothDeviceDelay;
        public bool _bluetoothDevice;

        /// <summary>
        /// Each property returns its field and stores the value given as is, with no range check,
        /// so negative values pass through unchanged.
        /// </summary>
        public int RPM { get { return _rpm; } set { _rpm = value; } }
        public int Speed { get { return _speed; } set { _speed = value; } }
        public int Map { get { return _map; } set { _map = value; } }
        public string Language { get { return _language; } set { _language = value; } }
        public int ThrottleTPS { get { return _throttleTPS; } set { _throttleTPS = value; } }
        public int Lambda { get { return _lambda; } set { _lambda = value; } }
        public int WaterTemperature { get { return _waterTemperature; } set { _waterTemperature = value; } }
        public int AirTemperature { get { return _airTemperature; } set { _airTemperature = value; } }
        public int POT { get { return _pot; } set { _pot = value; } }
        public double Battery { get { return _battery; } set { _battery = value; } }
        public int Altitude { get { return _altitude; } set { _altitude = value; } }
        public int FuelPressure { get { return _fuelPressure; } set { _fuelPressure = value; } }
        public int DownSwitch { get { return _downSwitch; } set { _downSwitch = value; } }
        public int UpSwitch { get { return _upSwitch; } set { _upSwitch = value; } }
        public int PedalTPS { get { return _pedalTPS; } set { _pedalTPS = value; } }
        public int ErrorCode { get { return _errorCode; } set { _errorCode = value; } }

        public int BluetoothDeviceDelay { get { return _bluetoothDeviceDelay; } set { _bluetoothDeviceDelay = value; } }
        public bool BluetoothDevice { get { return _bluetoothDevice; } set { _bluetoothDevice = value; } }
    }
}
