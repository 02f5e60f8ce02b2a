/*
 * Maps a tree node's string value to a pack URI of an icon in the assembly's Resources folder. The
 * strings "Server", "DataBase" and "Folder" get their own icons, and any other value, including
 * script file paths, gets the SQL script icon. Conversion runs one way only.
 */
using System;
using System.Windows.Data;

namespace SQLInvestigator
{
    [ValueConversion(typeof(string), typeof(string))]
    public class TreeViewImageConverter : IValueConverter
    {
        /// <summary>
        /// A shared ready-made instance that callers can reference instead of creating a new
        /// converter.
        /// </summary>
        public static TreeViewImageConverter Instance = new TreeViewImageConverter();

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A non-string value becomes null and falls to the default case.
            string strVal = value as string;
            switch (strVal)
            {

                case "Server":
                    return "/SQLInvestigator;component/Resources/Server.ico";
                case "DataBase":
                    return "/SQLInvestigator;component/Resources/DataBase.ico";
                case "Folder":
                    return "/SQLInvestigator;component/Resources/Folder.ico";
                // Everything unmatched, such as the full .sql path stored in a file node's Tag,
                // uses the script icon.
                default:
                    return "/SQLInvestigator;component/Resources/ScriptSQL.ico";
            }

        }
        // No need to implement converting back on a one-way binding 
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Reverse conversion is not supported; any attempt throws.
            throw new NotSupportedException("Cannot convert back");
        }
    }
}
