/*
 * Plain data holder pairing a list of strings with a colour, a type number and an automation id.
 */
namespace GISApp
{
    using System.Collections.Generic;
    using Xamarin.Forms;

    public class clsMassnahme
    {
        public List<string> VALUE { get; set; }
        public Color COLOR { get; set; }
        public int type { get; set; }
        public string AUTOMATIONID { get; set; }
    }
}
