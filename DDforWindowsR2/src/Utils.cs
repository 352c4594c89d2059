using System.Windows.Media;

namespace DD_for_Windows_R2
{
    internal static class Utils
    {
        /// <summary>
        /// Picks the text colour that reads better on the given background: black on a light
        /// colour, white on a dark one, by the colour's luminance (Rec. 709 weights).
        /// </summary>
        public static Color WhiteBlackDecider(Color background)
        {
            var luminance = (0.2126 * background.R + 0.7152 * background.G + 0.0722 * background.B) / 255;
            return luminance > 0.5 ? Colors.Black : Colors.White;
        }
    }
}
