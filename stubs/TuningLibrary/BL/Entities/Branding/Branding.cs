// Stand-in written for the device manager: replaces the maker's TuningLibrary, which is not available.
using System;
using Newtonsoft.Json.Linq;
using TuningLibrary.BL.Factories.Tuning;

namespace TuningLibrary.BL.Entities.Branding
{
    /// <summary>
    /// The brand that a customer code stands for, read from the library's data file.
    /// </summary>
    public class Branding
    {
        /// <summary>
        /// Reads the brand of the given customer code; an unknown code keeps only the code.
        /// </summary>
        public Branding(short customerCode)
        {
            this.CustomerCode = customerCode;
            this.TunerName = "";
            this.DeviceManagerFileExtensions = "";
            this.TermsAndConditions = "";
            try
            {
                JToken brand = TuningFactory.FindBranding(customerCode);
                if (brand != null)
                {
                    this.TunerName = (string)brand["TunerName"];
                    this.CanRebrand = (bool)brand["CanRebrand"];
                    this.DeviceManagerFileExtensions = (string)brand["DeviceManagerFileExtensions"];
                    this.PromptTermsAndConditions = (bool)brand["PromptTermsAndConditions"];
                    this.TermsAndConditions = (string)brand["TermsAndConditions"];
                }
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured reading the branding. Error: " + ex.ToString());
            }
        }

        public short CustomerCode { get; set; }
        public string TunerName { get; set; }
        public bool CanRebrand { get; set; }
        public string DeviceManagerFileExtensions { get; set; }
        public bool PromptTermsAndConditions { get; set; }
        public string TermsAndConditions { get; set; }
    }
}
