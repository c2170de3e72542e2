/*
 * Plain data holder with file name, date-time and length kept as strings, plus a typed DateTime.
 */
namespace GISApp
{
    using System;

    public class DatabaseItem
    {
        public string FILENAME { get; set; }
        public string DATETIME { get; set; }

        public string LENGTH { get; set; }

        public DateTime DateTime { get; set; }
    }
}
