/*
 * Gives a fast content fingerprint of a file held open from construction until Dispose; QuickMd5
 * rewinds the stream first, so it can be called more than once.
 */
using System.Security.Cryptography;

namespace Q.Subtitle.Common;

/// <summary>
/// 快速MD5：小文件读取全部内容；大文件只读取头、中、尾三段样本，并计入文件长度
/// </summary>
public class QuickFileMd5(string path) : IDisposable
{
    private const int SampleSize = 1024 * 1024;
    private readonly FileStream _stream = File.OpenRead(path);

    public string QuickMd5()
    {
        var length = _stream.Length;
        _stream.Position = 0;
        if (length <= SampleSize * 3)
        {
            return Convert.ToHexStringLower(MD5.HashData(_stream));
        }
        var buffer = new byte[SampleSize * 3 + sizeof(long)];
        // For a 5 MiB file the samples start at 0, 2 MiB and 4 MiB.
        long[] offsets = [0, (length - SampleSize) / 2, length - SampleSize];
        for (int i = 0; i < offsets.Length; i++)
        {
            _stream.Position = offsets[i];
            _stream.ReadExactly(buffer, i * SampleSize, SampleSize);
        }
        // The length fills the last 8 bytes, so files whose samples match but whose sizes differ
        // still hash apart.
        BitConverter.TryWriteBytes(buffer.AsSpan(SampleSize * 3), length);
        return Convert.ToHexStringLower(MD5.HashData(buffer));
    }

    public void Dispose()
    {
        _stream.Dispose();
    }
}
