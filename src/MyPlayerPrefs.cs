/*
 * Reads and writes string and int settings in two places: a per-user Windows registry key and
 * Unity PlayerPrefs. The setters write to both. The getters try the registry first, fall back to
 * PlayerPrefs, and return the default if anything throws.
 */
using UnityEngine;

/// <summary>
/// 支持微软账号的注册表的本地存储方案（废弃）
/// 1、现行本地存储是直接用的PlayerPrefs，这里可以多一个存储功能，就是支持微软账号的注册表的本地存储方案。
/// 2、我们选择用PlayerPrefs即可。
/// </summary>
public class MyPlayerPrefs
{
    static Microsoft.Win32.RegistryKey GetRegistryKey()
    {
        // Opens the key writable and creates it when it is absent, so callers do not get null from
        // here. Each caller closes the key it receives.
        Microsoft.Win32.RegistryKey rkey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\世熠网络科技（上海）有限公司\\猎鱼达人3D", true);

        if (rkey == null)
        {
            rkey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\世熠网络科技（上海）有限公司\\猎鱼达人3D", true);
        }
        return rkey;
    }
    public static string GetString(string key, string defaultValue)
    {
        string value = defaultValue;
        try
        {
            Microsoft.Win32.RegistryKey rkey = GetRegistryKey();
            // A missing value gives null, so PlayerPrefs is consulted below.
            value = rkey.GetValue(key)?.ToString();//这里有可能为null，当没有创建过次key的时候
            rkey.Close();

            if (string.IsNullOrEmpty(value))
            {
                value = PlayerPrefs.GetString(key, defaultValue);
            }
        }
        catch (System.Exception)
        {
            value = defaultValue;
        }
        return value;
    }
    public static int GetInt(string key, int defaultValue)
    {
        int value = defaultValue;
        try
        {
            // Goes through GetString, so the registry is tried first and then PlayerPrefs. A
            // stored value equal to the default (for example 0 when the default is 0) also sends
            // the lookup on to PlayerPrefs.GetInt. A non-numeric string ends up in the catch and
            // gives the default.
            value = int.Parse(GetString(key, defaultValue.ToString()));

            if (value == defaultValue)
            {
                value = PlayerPrefs.GetInt(key, defaultValue);
            }

        }
        catch (System.Exception)
        {

            value = defaultValue;
        }

        return value;

    }
    public static void SetString(string key, string value)
    {
        Microsoft.Win32.RegistryKey rkey = GetRegistryKey();
        rkey.SetValue(key, value);
        rkey.Close();

        PlayerPrefs.SetString(key, value);
    }
    public static void SetInt(string key, int value)
    {
        Microsoft.Win32.RegistryKey rkey = GetRegistryKey();
        rkey.SetValue(key, value);
        rkey.Close();

        PlayerPrefs.SetInt(key, value);
    }
}
