// STAND-IN (compile only): the localization engine of the WPFLocalizeExtension package, which no registry here
// serves. It only lets the tray compile here and never runs; on Windows the tray takes the real package.
using System.Globalization;

namespace WPFLocalizeExtension.Engine
{
    public class LocalizeDictionary
    {
        public static LocalizeDictionary Instance { get; } = new LocalizeDictionary();

        /// <summary>
        /// The culture the tray's texts are shown in.
        /// </summary>
        public CultureInfo Culture { get; set; }
    }
}
