using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;

namespace solbetix.Util;

public static class ClipboardHelper
{
    /// <summary>
    /// Legt Text in die Zwischenablage. Hält ein anderes Programm sie gerade offen, wird es einige Male
    /// kurz danach erneut versucht; false, wenn es nicht gelingt.
    /// </summary>
    public static bool SetText(string text)
    {
        for (int versuch = 0; versuch < 10; versuch++)
        {
            try
            {
                Clipboard.SetText(text);
                return true;
            }
            catch (ExternalException)
            {
                Thread.Sleep(50);
            }
        }

        return false;
    }
}
