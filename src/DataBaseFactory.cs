/*
 * Static helpers that read the SelectedConnection application setting, split 'code#message'
 * strings, and convert database field values to .NET types, mapping DBNull to a default. The
 * conversions go through the Visual Basic runtime (Information and Conversions), so they follow
 * its conversion rules rather than C# casts.
 */
using System;
using System.Linq;
using System.Configuration;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace VALBEZA.Data.Common
{
    public class DataBaseFactory
    {
        public static string DataBaseConnectionUsed
        {
            get
            {
                return ConfigurationManager.AppSettings["SelectedConnection"];
            }
        }


        /// <summary>
        /// For example '42#Saved' sets code to 42 and message to 'Saved' and returns true. Only the
        /// first two '#'-separated parts are read, and when the part before the first '#' is not
        /// numeric, both ref arguments keep their values and the result is false.
        /// </summary>
        public static bool ParseMessage(string inputMessage, ref int code, ref string message)
        {
            string[] SplittedMessage;
            if (inputMessage == null || inputMessage == "") return false;
            if (!inputMessage.Contains("#")) return false;
            SplittedMessage = inputMessage.Split('#');
            if (SplittedMessage == null) return false;
            if (!Information.IsNumeric(SplittedMessage[0])) return false;
            code = Conversions.ToInteger(SplittedMessage[0]);
            message = SplittedMessage[1];
            return true;
        }

        public static string ParseToValidDataByString(object EnteredValue)
        {
            if (Information.IsDBNull(EnteredValue)) return "";
            return Conversions.ToString(EnteredValue);
        }

        public static int ParseToValidDataByInteger(object EnteredValue)
        {
            if (Information.IsDBNull(EnteredValue)) return 0;
            return Conversions.ToInteger(EnteredValue);
        }

        public static double ParseToValidDataByDouble(object EnteredValue)
        {
            if (Information.IsDBNull(EnteredValue)) return 0;
            return Conversions.ToDouble(EnteredValue);
        }

        /// <summary>
        /// Only the text '1' or 'true' in any letter case gives true; other values, such as 'yes'
        /// or '-1', give false.
        /// </summary>
        public static bool ParseToValidDataByBoolean(object EnteredValue)
        {
            if (Information.IsDBNull(EnteredValue)) return false;
            if (EnteredValue.ToString() == "1" | EnteredValue.ToString().ToLower() == "true") return true;
            return false;
        }

        public static decimal ParseToValidDataByDecimal(object EnteredValue)
        {
            if (Information.IsDBNull(EnteredValue)) return 0;
            return Conversions.ToDecimal(EnteredValue);
        }

        /// <summary>
        /// DateTime.MinValue stands in for a database NULL.
        /// </summary>
        public static DateTime ParseToValidDataByDate(object EnteredValue)
        {
            if (Information.IsDBNull(EnteredValue)) return DateTime.MinValue;
            return Conversions.ToDate(EnteredValue);
        }
    }
}
