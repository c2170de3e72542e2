/*
 * Checks static helpers of App directly, case by case from tables: numbering of a record's number,
 * the conversion of yyyyMMdd text to a date and to display text, and the parsing of text to int
 * and double.
 */
using System;
using System.Globalization;
using Xunit;

namespace GISApp.Tests
{
    // The numbering and the yyyyMMdd/number conversions of App; they need no running app.
    public class RegelTests
    {
        /// <summary>
        /// The trailing digits are increased with carry ("AB09" to "AB10", "99" to "100"); a number
        /// without trailing digits gets "1" appended.
        /// </summary>
        [Theory]
        [InlineData("P-7", "P-8")]
        [InlineData("AB09", "AB10")]
        [InlineData("99", "100")]
        [InlineData("A", "A1")]
        [InlineData("z", "z1")]
        [InlineData("X-", "X-1")]
        public void IncNummerZaehltDieEndzifferHoch(string nummer, string naechste)
        {
            Assert.Equal(naechste, App.IncNummer(nummer));
        }

        /// <summary>
        /// An impossible month makes ConvertStringToDate give null, while ConvertDateToString only
        /// reorders the eight digits to dd.MM.yyyy; other lengths give "".
        /// </summary>
        [Theory]
        [InlineData("20240302", "2024-03-02", "02.03.2024")]
        [InlineData("20241302", null, "02.13.2024")]
        [InlineData("2024030", null, "")]
        [InlineData("", null, "")]
        public void DatumAlsJjjjMmTt(string text, string datum, string anzeige)
        {
            Assert.Equal(datum == null ? (DateTime?)null : DateTime.Parse(datum, CultureInfo.InvariantCulture), App.ConvertStringToDate(text));
            Assert.Equal(anzeige, App.ConvertDateToString(text));
        }

        /// <summary>
        /// ConvertToInt gives 0 for anything but a whole number; ConvertToDouble takes comma or
        /// point and gives 0 for null or text it can't read.
        /// </summary>
        [Theory]
        [InlineData("12", 12, 12.0)]
        [InlineData("2,5", 0, 2.5)]
        [InlineData("2.5", 0, 2.5)]
        [InlineData("-0,75", 0, -0.75)]
        [InlineData("abc", 0, 0.0)]
        [InlineData(null, 0, 0.0)]
        public void ZahlenAusText(string text, int ganz, double zahl)
        {
            Assert.Equal(ganz, App.ConvertToInt(text));
            Assert.Equal(zahl, App.ConvertToDouble(text));
        }
    }
}
