// Stand-in for Eto and Eto.Drawing (Eto.Forms' platform and drawing types): only what QuadRemesh uses.
using System;

namespace Eto
{
    public static class EtoEnvironment
    {
        public static OperatingSystemPlatform Platform { get; } = new OperatingSystemPlatform();
    }

    public class OperatingSystemPlatform
    {
        public bool IsWindows => OperatingSystem.IsWindows();

        // Rhino runs on Windows and Mac only: elsewhere this stand-in host acts as the Mac one
        public bool IsMac => !IsWindows;
    }

    // The command line shared by the dialogs here and the Rhino stand-in
    internal static class TextConsole
    {
        public static string ReadLine(string prompt)
        {
            Console.Write(prompt + ": ");
            var line = Console.ReadLine();
            // Echo piped input, so that the output reads as it was typed
            if (Console.IsInputRedirected)
            {
                Console.WriteLine(line);
            }
            return line;
        }
    }
}

namespace Eto.Drawing
{
    // Kept by the layouts, with no effect in a text-mode dialog
    public struct Padding
    {
        public Padding(int all)
        {
        }

        public Padding(int left, int top, int right, int bottom)
        {
        }
    }

    public struct Size
    {
        public Size(int width, int height)
        {
        }
    }
}
