using System;
using System.Text;

/// <summary>
/// The user's special folders, as shell32's SHGetSpecialFolderPath gives them. Both programs link
/// this file; it asks the framework, so it works where shell32.dll is missing too.
/// </summary>
public static class WinAPI
{
    public enum CSIDL { APPDATA = 0x001a }

    /// <summary>
    /// Appends the folder with the given CSIDL number to the buffer. The CSIDL numbers equal
    /// Environment.SpecialFolder's values.
    /// </summary>
    public static bool SHGetSpecialFolderPath(IntPtr hwndOwner, StringBuilder path, int folder, bool create)
    {
        string folderPath = Environment.GetFolderPath((Environment.SpecialFolder)folder, create ? Environment.SpecialFolderOption.Create : Environment.SpecialFolderOption.None);
        path.Append(folderPath);
        return folderPath != "";
    }
}
