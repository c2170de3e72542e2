/*
 * Static helpers on the app class parse and format dates held as eight-character year-month-day
 * strings, increment the trailing number of an identifier, and back up or restore Massnahme.xml
 * through the platform service resolved by DependencyService. Backup copies the working file into
 * backup_dir under a timestamped name. Restore copies a named backup back over the working file
 * and reloads massnahmedoc from it. OnStart starts App Center and logs the stack trace of any
 * crash from the previous session.
 */
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Plugin.Media.Abstractions;
using System;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace GISApp
{
    public partial class App : Application
    {
        public static DateTime ConvertToDateTime(object obj)
        {
            DateTime dt = DateTime.MinValue;
            try
            {
                // German format rules are used, so input is read in day.month.year order; any
                // conversion failure yields DateTime.MinValue instead of an exception.
                var provider = new System.Globalization.CultureInfo("de-DE", false).DateTimeFormat;
                dt = Convert.ToDateTime(obj, provider);
            }
            catch { dt = DateTime.MinValue; }
            return dt;
        }
        public static DateTime? ConvertStringToDate(string datum)
        {

            try
            {
                // The first four characters are read as the year, the next two as the month and
                // the last two as the day. Other lengths give null, and so do a null string,
                // non-numeric parts or an invalid combination, because the exception is caught.
                if (datum.Length == 8)
                {
                    int year = ConvertToInt(datum.Substring(0, 4));
                    int month = ConvertToInt(datum.Substring(4, 2));
                    int day = ConvertToInt(datum.Substring(6, 2));
                    return new DateTime(year, month, day);
                }
                return null;
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Parses the same way as ConvertStringToDate, but falls back to the current time instead
        /// of null, so callers cannot tell bad input from now.
        /// </summary>
        public static DateTime ConvertStringToDateNoNull(string datum)
        {

            try
            {
                if (datum.Length == 8)
                {
                    int year = ConvertToInt(datum.Substring(0, 4));
                    int month = ConvertToInt(datum.Substring(4, 2));
                    int day = ConvertToInt(datum.Substring(6, 2));
                    return new DateTime(year, month, day);
                }
                return DateTime.Now;
            }
            catch
            {
                return DateTime.Now;
            }
        }
        /// <summary>
        /// Reorders a year-month-day string into day.month.year; only the first eight characters
        /// are used, and shorter or null input yields an empty string.
        /// </summary>
        public static string ConvertDateToString(string datum)
        {
            try
            {
                string tage = datum.Substring(6, 2);
                string monate = datum.Substring(4, 2);
                string jahr = datum.Substring(0, 4);

                return tage + "." + monate + "." + jahr;
            }
            catch
            {
                return "";
            }
        }
        public static bool IsNullOrEmpty(string str)
        {
            if (str == null)
                return true;
            // Trailing whitespace is trimmed first, so whitespace-only strings count as empty.
            if (str.TrimEnd() == "")
                return true;
            return false;
        }
        public static string IncNummer(string nummer)
        {
            // The last character's ASCII code decides the case: a letter or any non-digit gets "1"
            // appended, while a digit makes the whole trailing digit run get replaced by
            // ConvertToInt of that run plus one, as "A09" has the run "09" replaced.
            byte letzter = (byte)nummer[nummer.Length - 1];
            if (letzter >= 97 && letzter <= 122)
                nummer += "1";
            else if (letzter >= 65 && letzter <= 90)
                nummer += "1";
            else if (letzter >= 48 && letzter <= 57)
            {
                int anzahl = 1;
                // Walks left from the second-to-last character; anzahl starts at 1 for the final
                // digit and stops at the first non-digit.
                for (int index = nummer.Length - 2; index >= 0; index--)
                {
                    byte check = (byte)nummer[index];
                    if (check >= 48 && check <= 57)
                        anzahl++;
                    else
                        break;
                }
                string coderaus = nummer.Substring(nummer.Length - anzahl, anzahl);
                nummer = nummer.Substring(0, nummer.Length - anzahl) + (ConvertToInt(coderaus) + 1);
            }
            else
                nummer += "1";
            return nummer;
        }
        public static void ClearFiles(string type)
        {
            // Deletion is delegated to the platform service for backup_dir and the given type.
            DependencyService.Get<IInterfaceMethods>().ClearFiles(backup_dir, type);
        }
        public static void Backup(string type)
        {
            DateTime jetzt = DateTime.Now;

            // Zero-padded year, month, day, hour, minute, second and millisecond fields make names
            // sort in time order and keep two backups in the same second apart.
            string target_filename = string.Format("{0,4:0000}{1,2:00}{2,2:00}_{3,2:00}{4,2:00}{5,2:00}{6,3:000}",
                jetzt.Year, jetzt.Month, jetzt.Day, jetzt.Hour, jetzt.Minute, jetzt.Second, jetzt.Millisecond);
            string filename = type + "_" + target_filename + ".xml";

            DependencyService.Get<IInterfaceMethods>().WriteLog("Log", "log.txt", "Backup " + filename);
            // The empty directory argument addresses the working Massnahme.xml, the same location
            // Restore reads back.
            DependencyService.Get<IInterfaceMethods>().Backup("", "Massnahme.xml", backup_dir, filename);
        }
        public static void Restore(string filename)
        {
            DependencyService.Get<IInterfaceMethods>().WriteLog("Log", "log.txt", "Restore " + filename);
            // Source and target are swapped relative to Backup, and the file is then reloaded so
            // massnahmedoc matches what was restored.
            DependencyService.Get<IInterfaceMethods>().Backup(backup_dir, filename, "", "Massnahme.xml");
            massnahmedoc.LoadXml(DependencyService.Get<IInterfaceMethods>().ReadText("", "Massnahme.xml"));
        }

        protected override void OnStart()
        {
            AppCenter.Start("android=<APP_CENTER_SECRET>", typeof(Analytics), typeof(Crashes));

            // Blocks until the previous session's crash report is available; null means no crash
            // was recorded.
            var report = Crashes.GetLastSessionCrashReportAsync().Result;
            if (report != null)
                DependencyService.Get<IInterfaceMethods>().WriteLog("Log", "log.txt", (report.StackTrace));
        }

        protected override void OnSleep()
        {
            // Handle when your app sleeps
        }

        protected override void OnResume()
        {
            // Handle when your app resumes

        }
    }
}
