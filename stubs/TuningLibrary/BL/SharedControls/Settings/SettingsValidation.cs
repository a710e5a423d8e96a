// Stand-in written for the device manager: replaces the maker's TuningLibrary (not available).
// The checks of the settings window, apart from the window so that they need no WPF.
using System;
using System.Globalization;
using TuningLibrary.BL.Factories.Tuning;

namespace TuningLibrary.BL.SharedControls.Settings
{
    /// <summary>
    /// Validation of the values edited in the settings window.
    /// </summary>
    internal static class SettingsValidation
    {
        /// <summary>
        /// Checks a colour written as "R,G,B": exactly three whole numbers from 0 to 255
        /// (spaces around each number are allowed).
        /// </summary>
        /// <param name="text">The text entered.</param>
        /// <param name="normalised">The colour as stored, e.g. "0,120,215"; null when invalid.</param>
        /// <returns>True when the text is a valid colour.</returns>
        internal static bool TryParseColour(string text, out string normalised)
        {
            normalised = null;
            try
            {
                if (text == null)
                {
                    return false;
                }
                string[] parts = text.Split(',');
                if (parts.Length != 3)
                {
                    return false;
                }
                string[] values = new string[3];
                for (int i = 0; i < 3; i++)
                {
                    byte value;
                    if (!byte.TryParse(parts[i].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out value))
                    {
                        return false;
                    }
                    values[i] = value.ToString(CultureInfo.InvariantCulture);
                }
                normalised = string.Join(",", values);
                return true;
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured checking the colour setting. Error: " + ex.ToString());
                normalised = null;
                return false;
            }
        }

        /// <summary>
        /// Checks a delay in milliseconds: a whole number from 0 to Int32.MaxValue, digits only
        /// (spaces around it are allowed).
        /// </summary>
        /// <param name="text">The text entered.</param>
        /// <param name="normalised">The delay as stored, e.g. "250"; null when invalid.</param>
        /// <returns>True when the text is a valid delay.</returns>
        internal static bool TryParseDelay(string text, out string normalised)
        {
            normalised = null;
            try
            {
                int value;
                if (text == null || !int.TryParse(text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out value))
                {
                    return false;
                }
                normalised = value.ToString(CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured checking the delay setting. Error: " + ex.ToString());
                normalised = null;
                return false;
            }
        }
    }
}
