/*
 * Checks whether the program may write a value under the current user's registry hive.
 */
namespace ZalleVan;
using System.Security;
using Microsoft.Win32;

public abstract class RegTest
{
    public static bool TESTREG()
    {
        var result = false;
        // Only SecurityException is caught here; any other exception from SetValue reaches the
        // caller.
        try
        {
            Registry.SetValue("HKEY_CURRENT_USER\\Software\\ZalleVan", "RegistryTestKey", 0);
            result = true;
        }
        catch (SecurityException)
        {
            result = false;
        }
        return result;
    }
}
