/*
 * Checks each live reading on the view model through reflection: setting it to a new value must
 * raise exactly one change event carrying its own name, and setting the same value again must
 * raise none. One handler records every raised name into a list, and the list is cleared before
 * each set so the asserts see only that set's events.
 */
using System.Collections.Generic;
using DeviceManager.WPF.ViewModel;
using Xunit;

namespace DeviceManager.WPF.Tests
{
    /// <summary>
    /// The live-readings job: MainWindow.ProcessRealTimeData sets each reading on the view model,
    /// whose change events refresh the bound tester panels.
    /// </summary>
    public class ApplicationViewModelTests
    {
        [Fact]
        public void EachReadingRaisesItsOwnNameOnceAndNothingWhenUnchanged()
        {
            ApplicationViewModel viewModel = new ApplicationViewModel();
            List<string> raised = new List<string>();
            viewModel.PropertyChanged += (sender, e) => raised.Add(e.PropertyName);
            // The keys must match public property names exactly, since GetProperty returns null
            // for an unknown name and the loop would then fail on a null property rather than on
            // an assert.
            Dictionary<string, object> values = new Dictionary<string, object>
            {
                { "RPM", 2500 }, { "Speed", 2 }, { "Map", 3 }, { "ThrottleTPS", 4 }, { "Lambda", 5 },
                { "WaterTemperature", 6 }, { "AirTemperature", 7 }, { "POT", 8 }, { "Battery", 12.5 },
                { "Altitude", 9 }, { "FuelPressure", 10 }, { "DownSwitch", 11 }, { "UpSwitch", 12 },
                { "PedalTPS", 13 }, { "ErrorCode", 14 }, { "Language", "German" },
                { "BluetoothDevice", true }, { "BluetoothDeviceDelay", 15 }
            };

            foreach (KeyValuePair<string, object> value in values)
            {
                var property = typeof(ApplicationViewModel).GetProperty(value.Key);
                raised.Clear();
                property.SetValue(viewModel, value.Value);
                Assert.Equal(new[] { value.Key }, raised);
                Assert.Equal(value.Value, property.GetValue(viewModel));

                // The second set of an equal value checks that the property compares before
                // notifying; any event here fails the test.
                raised.Clear();
                property.SetValue(viewModel, value.Value);
                Assert.Empty(raised);
            }
        }
    }
}
