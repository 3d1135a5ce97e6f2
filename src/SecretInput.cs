/*
 * Reads a secret from the console without echoing it. Redirected input is read as one plain line,
 * or as empty at end of stream; otherwise keys are intercepted one at a time until Enter.
 */
using System.Text;

namespace VelroNo.Agent;

internal static class SecretInput
{
    public static string Read()
    {
        if (Console.IsInputRedirected)
        {
            return Console.ReadLine() ?? string.Empty;
        }

        StringBuilder value = new();
        while (true)
        {
            ConsoleKeyInfo key = Console.ReadKey(intercept: true);
            if (key.Key is ConsoleKey.Enter)
            {
                return value.ToString();
            }

            if (key.Key is ConsoleKey.Backspace)
            {
                if (value.Length > 0)
                {
                    value.Length--;
                }

                continue;
            }

            // Remaining control keys are dropped, including arrows and function keys, whose
            // KeyChar is '\0'.
            if (char.IsControl(key.KeyChar))
            {
                continue;
            }

            value.Append(key.KeyChar);
        }
    }
}
