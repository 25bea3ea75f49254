/*
 * Each call opens the key under HKCU anew and disposes it afterwards. A missing key or value reads
 * as null, so each getter falls back to its default.
 */
using Microsoft.Win32;

namespace solbetix.Util;

/// <summary>
/// Einstellungen des Windows-Benutzers unter HKCU\SOFTWARE\SOLBETIX (App.RegPath). Wahrheitswerte
/// stehen als DWORD 0/1 in der Registry.
/// </summary>
public static class RegistryHelper
{
    private static object GetValue(string name)
    {
        using var key = Registry.CurrentUser.OpenSubKey(App.RegPath);
        return key?.GetValue(name);
    }

    public static string GetStringValue(string name, string defaultValue)
    {
        return GetValue(name) as string ?? defaultValue;
    }

    public static int GetIntValue(string name, int defaultValue)
    {
        // A value of another type, such as the string "5", also gives the default.
        return GetValue(name) is int value ? value : defaultValue;
    }

    public static bool GetBoolValue(string name, bool defaultValue = false)
    {
        return GetValue(name) is int value ? value != 0 : defaultValue;
    }

    public static void SetValue(string name, object value)
    {
        using var key = Registry.CurrentUser.CreateSubKey(App.RegPath);
        // CreateSubKey also creates a missing key, so the first write works.
        if (value is bool b)
            key.SetValue(name, b ? 1 : 0, RegistryValueKind.DWord);
        else
            key.SetValue(name, value);
    }
}
