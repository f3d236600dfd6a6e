/*
 * Writes timestamped console lines colored by level: green for info, yellow for warn, red for
 * error. Each method saves the current foreground color, sets its own, writes one line formatted
 * as [local time]message, then puts the saved color back.
 */
using System;

namespace PriroRo.IndexClean.Infrastructure
{
    public class LogHelper
    {
        public static void Info(string msg)
        {
            var currentForeColor = Console.ForegroundColor;
            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine(string.Format("[{0}]{1}", DateTime.Now, msg));
            Console.ForegroundColor = currentForeColor;
        }
        public static void Warn(string msg)
        {
            var currentForeColor = Console.ForegroundColor;
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.WriteLine(string.Format("[{0}]{1}", DateTime.Now, msg));
            Console.ForegroundColor = currentForeColor;
        }
        public static void Error(string msg)
        {
            var currentForeColor = Console.ForegroundColor;
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine(string.Format("[{0}]{1}", DateTime.Now, msg));
            Console.ForegroundColor = currentForeColor;
        }
        public static void Error(Exception error)
        {
            var currentForeColor = Console.ForegroundColor;
            Console.ForegroundColor = ConsoleColor.Red;
            // Writes the exception's ToString output, stack trace included.
            Console.WriteLine(string.Format("[{0}]{1}", DateTime.Now, error));
            Console.ForegroundColor = currentForeColor;
        }
        public static void Error(string msg, Exception error)
        {
            var currentForeColor = Console.ForegroundColor;
            Console.ForegroundColor = ConsoleColor.Red;
            // Joins the message and the exception text with "--".
            Console.WriteLine(string.Format("[{0}]{1}--{2}", DateTime.Now, msg, error));
            Console.ForegroundColor = currentForeColor;
        }
    }
}
