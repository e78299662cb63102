/*
 * A label in three languages, used by the core scheduling page's XAML. It shows the text of the
 * user's interface language: Chinese, Japanese, or English for any other. Code names the text, and
 * the wipe settings belong to a wipe effect this plain label does not draw.
 */
using System.Globalization;
using System.Windows.Controls;

namespace PelsaNex.Client.Views
{
    public class Lg : TextBlock
    {
        public string Zh { get; set; } = "";
        public string Ja { get; set; } = "";
        public string En { get; set; } = "";
        public string Code { get; set; } = "";
        public bool ZhWipeEnabled { get; set; }
        public string ZhWipeText { get; set; } = "";
        public bool JaWipeEnabled { get; set; }
        public string JaWipeText { get; set; } = "";
        public bool EnWipeEnabled { get; set; }
        public string EnWipeText { get; set; } = "";

        public Lg()
        {
            Initialized += (_, _) => Text = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName switch
            {
                "zh" => Zh,
                "ja" => Ja,
                _ => En,
            };
        }
    }
}
