using System;
using System.Text;
using TuningLibrary.BL.Factories.Tuning;

namespace DeviceManager.WPF.Methods
{
    /// <summary>
    /// Encodes label text as a Code 128 barcode in code set B.
    /// The result is the sequence of bar and space module widths, one digit per element, starting with a bar.
    /// </summary>
    public class Encoder
    {
        /// <summary>
        /// The Code 128 element widths (bar, space, bar, space, bar, space) of the symbol values 0 to 105,
        /// six digits per value, followed by the seven-element stop pattern (value 106).
        /// </summary>
        private const string Patterns =
            "212222222122222221121223121322131222122213122312132212221213" + // 0-9
            "221312231212112232122132122231113222123122123221223211221132" + // 10-19
            "221231213212223112312131311222321122321221312212322112322211" + // 20-29
            "212123212321232121111323131123131321112313132113132311211313" + // 30-39
            "231113231311112133112331132131113123113321133121313121211331" + // 40-49
            "231131213113213311213131311123311321331121312113312311332111" + // 50-59
            "314111221411431111111224111422121124121421141122141221112214" + // 60-69
            "112412122114122411142112142211241211221114413111241112134111" + // 70-79
            "111242121142121241114212124112124211411212421112421211212141" + // 80-89
            "214121412121111143111341131141114113114311411113411311113141" + // 90-99
            "114131311141411131211412211214211232" +                         // 100-105
            "2331112";                                                       // 106: stop

        /// <summary>
        /// The symbol value of the start character for code set B.
        /// </summary>
        private const int StartB = 104;

        /// <summary>
        /// The symbol value of the stop character.
        /// </summary>
        private const int Stop = 106;

        /// <summary>
        /// Encodes the text as a Code 128 code set B barcode: start B, the data characters,
        /// the modulo-103 check character and the stop pattern.
        /// </summary>
        /// <param name="text">The text to encode (printable ASCII 32 to 127 only).</param>
        /// <returns>The module widths of the bars and spaces as a string of digits, starting with a bar.</returns>
        /// <exception cref="ArgumentException">The text is null, empty or holds a character code set B cannot hold.</exception>
        public string Encode(string text)
        {
            try
            {
                if (string.IsNullOrEmpty(text))
                {
                    throw new ArgumentException("There is no text to encode as a barcode.", "text");
                }

                StringBuilder result = new StringBuilder();
                result.Append(this.GetPattern(StartB));
                int checksum = StartB;

                for (int i = 0; i < text.Length; i++)
                {
                    char c = text[i];
                    if (c < 32 || c > 127)
                    {
                        throw new ArgumentException("The character '" + c + "' (code " + (int)c + ") at position " + (i + 1) + " cannot be encoded in Code 128 code set B.", "text");
                    }

                    int value = c - 32;
                    checksum += (i + 1) * value;
                    result.Append(this.GetPattern(value));
                }

                result.Append(this.GetPattern(checksum % 103));
                result.Append(this.GetPattern(Stop));
                return result.ToString();
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured encoding the barcode text. Error: " + ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Gets the element widths of one Code 128 symbol value.
        /// </summary>
        /// <param name="value">The symbol value, 0 to 106 (106 is the stop pattern).</param>
        /// <returns>Six width digits, or seven for the stop pattern.</returns>
        private string GetPattern(int value)
        {
            try
            {
                return value == Stop ? Patterns.Substring(value * 6, 7) : Patterns.Substring(value * 6, 6);
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured looking up a barcode pattern. Error: " + ex.ToString());
                throw;
            }
        }
    }
}
