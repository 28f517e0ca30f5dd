// Stand-in for the Windows registry, compiled in only off Windows: a key is a folder under
// ~/.registry/HKEY_CURRENT_USER and a value is a file named after it that holds its text.
using System;
using System.IO;

namespace Microsoft.Win32;

internal enum RegistryValueKind
{
    DWord = 4
}

internal static class Registry
{
    public static readonly RegistryKey CurrentUser = new RegistryKey(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".registry", "HKEY_CURRENT_USER"));
}

internal sealed class RegistryKey : IDisposable
{
    private readonly string _path;

    internal RegistryKey(string path)
    {
        _path = path;
    }

    private string SubKeyPath(string subkey) => Path.Combine(_path, subkey.Replace('\\', '/'));

    public RegistryKey CreateSubKey(string subkey)
    {
        return new RegistryKey(Directory.CreateDirectory(SubKeyPath(subkey)).FullName);
    }

    public void SetValue(string name, object value)
    {
        File.WriteAllText(Path.Combine(_path, name), value.ToString());
    }

    public void SetValue(string name, object value, RegistryValueKind valueKind)
    {
        SetValue(name, value);
    }

    public void DeleteSubKeyTree(string subkey, bool throwOnMissingSubKey)
    {
        string path = SubKeyPath(subkey);
        if (Directory.Exists(path))
        {
            Directory.Delete(path, true);
        }
        else if (throwOnMissingSubKey)
        {
            throw new ArgumentException($"Subkey '{subkey}' does not exist.");
        }
    }

    public void Dispose() { }
}
