/*
 * Exposes an Application's values to WPF data binding. Each property getter reads the wrapped
 * Application, and each setter writes to it only when the new value differs, then raises
 * PropertyChanged with that property's name, so bound controls refresh on real changes and not on
 * repeated equal values. The constructor starts every reading at zero and the language at English,
 * and later values come in through the setters. Replacing the whole Application through its
 * property raises no event, so bindings keep showing the old values until a property setter
 * changes one.
 */
using System.ComponentModel;

using DeviceManager.WPF.View;

namespace DeviceManager.WPF.ViewModel
{
    /// <summary>
    /// Each instance creates its own Application in the constructor, so two view models share
    /// readings only if one is assigned through the Application property.
    /// </summary>
    public class ApplicationViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// The model behind every property here; if the Application setter is given null, every
        /// getter and setter below throws a NullReferenceException.
        /// </summary>
        private Application _Application;

        public ApplicationViewModel()
        {
            // BluetoothDevice and BluetoothDeviceDelay are left out here, so they keep their
            // defaults of false and 0.
            _Application = new Application() { RPM = 0, Speed = 0, Map = 0, ThrottleTPS = 0, Lambda = 0, WaterTemperature = 0, AirTemperature = 0, POT = 0, Battery = 0, Altitude = 0, FuelPressure = 0, DownSwitch = 0, UpSwitch = 0, PedalTPS = 0, ErrorCode = 0, Language = "English" };
        }
        /// <summary>
        /// Swapping the model raises no PropertyChanged, unlike the individual setters below.
        /// </summary>
        public Application Application
        {
            get
            {
                return _Application;
            }
            set
            {
                _Application = value;
            }
        }

        /// <summary>
        /// Language uses the same compare, store, notify pattern as every property below; string !=
        /// is an ordinal compare, so English and english count as different and raise an event.
        /// </summary>
        public string Language
        {
            get { return this.Application.Language; }
            // The equality check runs before the store, so an equal value is never written again
            // and listeners see one event per actual change.
            set
            {
                if (this.Application.Language != value)
                {
                    this.Application.Language = value;
                    RaisePropertyChanged("Language");
                }
            }
        }

        /// <summary>
        /// Example: RPM is 0, so setting 1500 stores it and raises RPM; setting 1500 again finds
        /// the values equal and does nothing.
        /// </summary>
        public int RPM
        {
            get { return this.Application.RPM; }
            set
            {
                if (this.Application.RPM != value)
                {
                    this.Application.RPM = value;
                    RaisePropertyChanged("RPM");
                }
            }
        }

        public int Speed
        {
            get { return this.Application.Speed; }
            set
            {
                if (this.Application.Speed != value)
                {
                    this.Application.Speed = value;
                    RaisePropertyChanged("Speed");
                }
            }
        }

        public int Map
        {
            get { return this.Application.Map; }
            set
            {
                if (this.Application.Map != value)
                {
                    this.Application.Map = value;
                    RaisePropertyChanged("Map");
                }
            }
        }

        public int ThrottleTPS
        {
            get { return this.Application.ThrottleTPS; }
            set
            {
                if (this.Application.ThrottleTPS != value)
                {
                    this.Application.ThrottleTPS = value;
                    RaisePropertyChanged("ThrottleTPS");
                }
            }
        }

        public int Lambda
        {
            get { return this.Application.Lambda; }
            set
            {
                if (this.Application.Lambda != value)
                {
                    this.Application.Lambda = value;
                    RaisePropertyChanged("Lambda");
                }
            }
        }

        public int WaterTemperature
        {
            get { return this.Application.WaterTemperature; }
            set
            {
                if (this.Application.WaterTemperature != value)
                {
                    this.Application.WaterTemperature = value;
                    RaisePropertyChanged("WaterTemperature");
                }
            }
        }

        public int AirTemperature
        {
            get { return this.Application.AirTemperature; }
            set
            {
                if (this.Application.AirTemperature != value)
                {
                    this.Application.AirTemperature = value;
                    RaisePropertyChanged("AirTemperature");
                }
            }
        }


        public int POT
        {
            get { return this.Application.POT; }
            set
            {
                if (this.Application.POT != value)
                {
                    this.Application.POT = value;
                    RaisePropertyChanged("POT");
                }
            }
        }

        /// <summary>
        /// Battery compares doubles with !=, so any tiny difference raises an event, and assigning
        /// NaN raises one every time because NaN never equals itself.
        /// </summary>
        public double Battery
        {
            get { return this.Application.Battery; }
            set
            {
                if (this.Application.Battery != value)
                {
                    this.Application.Battery = value;
                    RaisePropertyChanged("Battery");
                }
            }
        }

        public int Altitude
        {
            get { return this.Application.Altitude; }
            set
            {
                if (this.Application.Altitude != value)
                {
                    this.Application.Altitude = value;
                    RaisePropertyChanged("Altitude");
                }
            }
        }

        public int FuelPressure
        {
            get { return this.Application.FuelPressure; }
            set
            {
                if (this.Application.FuelPressure != value)
                {
                    this.Application.FuelPressure = value;
                    RaisePropertyChanged("FuelPressure");
                }
            }
        }
        public int DownSwitch
        {
            get { return this.Application.DownSwitch; }
            set
            {
                if (this.Application.DownSwitch != value)
                {
                    this.Application.DownSwitch = value;
                    RaisePropertyChanged("DownSwitch");
                }
            }
        }
        public int UpSwitch
        {
            get { return this.Application.UpSwitch; }
            set
            {
                if (this.Application.UpSwitch != value)
                {
                    this.Application.UpSwitch = value;
                    RaisePropertyChanged("UpSwitch");
                }
            }
        }

        public int PedalTPS
        {
            get { return this.Application.PedalTPS; }
            set
            {
                if (this.Application.PedalTPS != value)
                {
                    this.Application.PedalTPS = value;
                    RaisePropertyChanged("PedalTPS");
                }
            }
        }

        public int ErrorCode
        {
            get { return this.Application.ErrorCode; }
            set
            {
                if (this.Application.ErrorCode != value)
                {
                    this.Application.ErrorCode = value;
                    RaisePropertyChanged("ErrorCode");
                }
            }
        }

        /// <summary>
        /// The two Bluetooth properties follow the same pattern, each written on one line.
        /// </summary>
        public bool BluetoothDevice { get { return this.Application.BluetoothDevice; } set { if (this.Application.BluetoothDevice != value) { this.Application.BluetoothDevice = value; RaisePropertyChanged("BluetoothDevice"); } } }

        public int BluetoothDeviceDelay { get { return this.Application.BluetoothDeviceDelay; } set { if (this.Application.BluetoothDeviceDelay != value) { this.Application.BluetoothDeviceDelay = value; RaisePropertyChanged("BluetoothDeviceDelay"); } } }

        /// <summary>
        /// Raised with the changed property's name; WPF bindings match that string to the property,
        /// so each name passed in the setters must equal its property's name exactly.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// With no subscribers PropertyChanged is null and the call is skipped, so values set
        /// before any binding attaches are still stored, just without notice.
        /// </summary>
        private void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

    }
}
