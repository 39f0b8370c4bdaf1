/*
 * Shows notices and yes/no questions to the operator and logs each one before displaying it. On
 * Windows both go through the user32 MessageBoxW call. Elsewhere the text goes to standard error,
 * and answers are read from standard input. A shop name, when given, goes into the title.
 */
using System.Runtime.InteropServices;

namespace Lantern.Bootstrapper;

// The operator's dialogs: a message box on Windows, the terminal elsewhere.
public static class InstallerMessage
{
    /// <summary>
    /// Win32 MessageBox type flags, combined with bitwise OR for the last MessageBoxW argument;
    /// IdYes is the value MessageBoxW returns when Yes is pressed.
    /// </summary>
    private const uint MbOk = 0x0;
    private const uint MbYesNo = 0x4;
    private const uint MbIconQuestion = 0x20;
    private const uint MbIconInformation = 0x40;
    private const int IdYes = 6;

    public static void Show(string? message, Action<string> log, string? shopName = null)
    {
        message ??= EnrollmentPreflight.DefaultRefusalMessage;
        // The text is logged before any dialog opens, so the log holds it even while a message box
        // is waiting.
        log("Shown to the operator: " + message);

        if (OperatingSystem.IsWindows())
        {
            MessageBoxW(IntPtr.Zero, message, Title(shopName), MbOk | MbIconInformation);
            return;
        }

        Console.Error.WriteLine(Title(shopName) + ": " + message);
    }

    // True on Yes. With no answer at all (no terminal, end of input) it is No.
    public static bool Ask(string question, Action<string> log, string? shopName = null)
    {
        log("Asked the operator: " + question);

        bool yes;
        if (OperatingSystem.IsWindows())
        {
            yes = MessageBoxW(IntPtr.Zero, question, Title(shopName), MbYesNo | MbIconQuestion) == IdYes;
        }
        else
        {
            Console.Error.Write(Title(shopName) + ": " + question + " [y/N] ");
            // ReadLine gives null at end of input, and the null passes through, so it matches
            // neither answer; " Yes " trims to "Yes" and matches, since case is ignored.
            var answer = Console.In.ReadLine()?.Trim();
            yes = string.Equals(answer, "y", StringComparison.OrdinalIgnoreCase)
                  || string.Equals(answer, "yes", StringComparison.OrdinalIgnoreCase);
        }

        log("The operator answered " + (yes ? "Yes." : "No."));
        return yes;
    }

    /// <summary>
    /// For example, "Corner Computers" gives "Lantern setup for Corner Computers".
    /// </summary>
    private static string Title(string? shopName) =>
        shopName is null ? "Lantern setup" : "Lantern setup for " + shopName;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(IntPtr hWnd, string text, string caption, uint type);
}
