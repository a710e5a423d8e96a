/*
 * Reads the library's data file through Branding and TuningFactory, checking brand 1's settings,
 * that every hardware-release enum value has a row, and the class-type descriptions in ID order.
 * It then checks that the settings parsers store colours and delays in normalised form and refuse
 * what the main window could not apply.
 */
using System;
using System.Linq;
using TuningLibrary.BL.Entities.Branding;
using TuningLibrary.BL.Enum.Product.ProductV4;
using TuningLibrary.BL.Factories.Tuning;
using TuningLibrary.BL.SharedControls.Settings;
using Xunit;

namespace DeviceManager.WPF.Tests
{
    /// <summary>
    /// The library's data file, which the screen and the brand's jobs read, and the checks of the
    /// settings that the main window applies.
    /// </summary>
    public class LibraryDataTests
    {
        [Fact]
        public void TheProgramsBrandAndEveryHardwareReleaseItNamesAreInTheDataFile()
        {
            Branding brand = new Branding(1);
            Assert.Equal("Alvivo", brand.TunerName);
            Assert.True(brand.PromptTermsAndConditions);
            Assert.NotEmpty(brand.TermsAndConditions);
            // The extension filter is lowercased, stripped of its wildcards and split on ';'
            // before comparing.
            Assert.Equal(new[] { ".alv", ".alvu" }, brand.DeviceManagerFileExtensions.ToLower().Replace("*", "").Split(';'));
            // An unknown brand ID gives an empty tuner name rather than throwing.
            Assert.Equal("", new Branding(99).TunerName);

            var releases = TuningFactory.ListHardwareReleaseTypes(1);
            foreach (int id in Enum.GetValues(typeof(eHardwareReleaseTypeID)))
            {
                Assert.Contains(releases, r => r.ID == id);
            }
            // The descriptions are expected in English even when asked for "german".
            Assert.Equal(new[] { "Not Initialised", "Micro", "Basic Enquiries", "Standard", "Intermediate", "Advance", "Ultimate", "Commercial", "Racing" }, TuningFactory.ListHardwareClassTypes("german").OrderBy(c => c.ID).Select(c => c.Description));
        }

        [Fact]
        public void TheSettingsWindowRefusesWhatTheMainWindowCannotApply()
        {
            string stored;
            // Spaces around each component are dropped, and the stored form joins the three values
            // with bare commas.
            Assert.True(SettingsValidation.TryParseColour(" 255 , 0 ,7 ", out stored));
            Assert.Equal("255,0,7", stored);
            // Refused in turn: a component over 255, too few and too many components, non-numbers,
            // a negative value and an empty string.
            foreach (string colour in new[] { "256,0,0", "1,2", "1,2,3,4", "a,b,c", "-1,0,0", "" })
            {
                Assert.False(SettingsValidation.TryParseColour(colour, out stored), colour);
            }

            Assert.True(SettingsValidation.TryParseDelay("250", out stored));
            Assert.Equal("250", stored);
            // Refused: a negative delay, a fraction, 2147483648 (one past int.MaxValue) and an
            // empty string.
            foreach (string delay in new[] { "-5", "1.5", "2147483648", "" })
            {
                Assert.False(SettingsValidation.TryParseDelay(delay, out stored), delay);
            }
        }
    }
}
