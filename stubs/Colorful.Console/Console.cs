// Stand-in for the Colorful.Console package (not served): only the member PriroRo.IndexClean calls.
using System.Drawing;

namespace Colorful
{
    public static class Console
    {
        /// <summary>
        /// Writes the line in the 24-bit colour given, by an ANSI escape, then resets the colour.
        /// </summary>
        public static void WriteLine(string value, Color color)
        {
            System.Console.WriteLine($"\u001b[38;2;{color.R};{color.G};{color.B}m{value}\u001b[0m");
        }
    }
}
