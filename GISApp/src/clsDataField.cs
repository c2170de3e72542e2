/*
 * Describes one form field: its name, data type, caption, flags, header and XML values, selectable
 * values and the user's entry. clsVALUES wraps the string list of values.
 */
namespace GISApp
{
    using Xamarin.Forms;

    using Xamarin.Essentials;

    public class clsDataField
    {
        public string NAME { get; set; }
        public string DATATYPE { get; set; }
        public string CAPTION { get; set; }
        /// <summary>
        /// READONLY and MANDATORY are plain strings, and nothing in this class parses them to
        /// booleans.
        /// </summary>
        public string READONLY { get; set; }
        public string MANDATORY { get; set; }
        public string VALUE_HEADER { get; set; }
        public string VALUE_XML { get; set; }
        public clsVALUES VALUES { get; set; }
        public string USER_VALUE { get; set; }
    }

    public class clsVALUES
    {
        public System.Collections.Generic.List<string> DATA { get; set; }
    }
}
