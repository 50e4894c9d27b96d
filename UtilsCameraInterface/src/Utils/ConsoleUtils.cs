/*
 * Reads a line from the console while echoing '*' for each typed character, with Backspace
 * support.
 */
using System;
using System.Text;

namespace Utils.CameraInterface.Utils;

public static class ConsoleUtils
{
    public static string ReadPassword()
    {
        var sb = new StringBuilder();
        ConsoleKeyInfo key;
        // intercept: true keeps typed keys from being echoed, so only the asterisks written below
        // appear.
        while ((key = Console.ReadKey(intercept: true)).Key != ConsoleKey.Enter)
        {
            if (key.Key == ConsoleKey.Backspace && sb.Length > 0)
            {
                sb.Length--;
                // "\b \b" moves the cursor back, overwrites the last asterisk with a space, and
                // moves back again.
                Console.Write("\b \b");
            }
            else if (!char.IsControl(key.KeyChar))
            {
                sb.Append(key.KeyChar);
                Console.Write('*');
            }
        }
        Console.WriteLine();
        return sb.ToString();
    }
}
