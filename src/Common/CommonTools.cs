/*
 * Clears out a folder tree in two passes: every file anywhere under it last written before the
 * given time is deleted, then each subdirectory left with no entries; the folder itself is kept.
 */
namespace Q.Subtitle.Common;

public static class CommonTools
{
    /// <summary>
    /// 删除目录下最后写入时间早于 time 的文件，再删除因此变空的子目录
    /// </summary>
    public static void DelFile(string folder, DateTime time)
    {
        foreach (var file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
        {
            if (File.GetLastWriteTime(file) < time)
            {
                File.Delete(file);
            }
        }
        // 先删深层目录，父目录才可能变空
        foreach (var dir in Directory.GetDirectories(folder, "*", SearchOption.AllDirectories).OrderByDescending(i => i.Length))
        {
            if (!Directory.EnumerateFileSystemEntries(dir).Any())
            {
                Directory.Delete(dir);
            }
        }
    }
}
