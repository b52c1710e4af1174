/*
 * Writes a task's subtitles to SRT and LRC files for up to three variants: translated text,
 * original text, and both together. GenerateSubtitles picks the base path and counts the enabled
 * variants, then calls the SRT and LRC writers. Each writer builds one file per enabled variant
 * from ShowSubtitles and saves it as UTF-8 with a byte order mark.
 */
using Engine.Application.Model;
using System;
using System.IO;
using System.Text;

namespace Engine.Application.Taskmgr;

public class SubtitleGenerate
{
    private readonly TaskModel _task;
    private string _savePath;

    public SubtitleGenerate(TaskModel task)
    {
        _task = task;
    }

    public void GenerateSubtitles(string path = null, string fileName = null)
    {
        // Without a target folder the files go beside the source, named after FilePath; otherwise
        // FileName, taken from the argument or else the task, is combined with the folder.
        if (string.IsNullOrWhiteSpace(path))
        {
            _savePath = _task.FilePath;
        }
        else
        {
            _savePath = Path.Combine(path, string.IsNullOrWhiteSpace(fileName) ? _task.FileName : fileName);
        }
        // With exactly one variant enabled, files drop the language suffix, so movie.mp4 becomes
        // movie.srt; with two variants and ToLanguage en, the translated file becomes
        // movie.en.srt.
        var count = 0;
        if (_task.IsOutputLanguage) count++;
        if (_task.IsOriginalLanguage) count++;
        if (_task.IsBilingualSubtitles) count++;
        if (_task.IsLRC)
            GenerateSubtitlesLRC(count == 1);
        if (_task.IsSRT)
            GenerateSubtitlesSrt(count == 1);
    }

    public void GenerateSubtitlesSrt(bool isSameName)
    {
        var srtText = new StringBuilder();
        int index = 1;
        if (_task.IsOutputLanguage)
        {
            foreach (var subtitle in _task.ShowSubtitles)
            {
                srtText.AppendLine($"{index++}");
                srtText.Append($"{subtitle.StartTime.ToString(@"hh\:mm\:ss\,fff")}");  // SRT时间格式：小时:分钟:秒,毫秒
                srtText.Append($" --> ");
                srtText.Append($"{subtitle.EndTime.ToString(@"hh\:mm\:ss\,fff")}\n");
                srtText.AppendLine($"{subtitle.Result}");
                srtText.AppendLine("");  // 每个字幕块之间空一行
            }
            // Path.ChangeExtension replaces the source extension and adds the missing dot, so an
            // empty suffix gives .srt alone.
            File.WriteAllText(Path.ChangeExtension(_savePath, $"{(isSameName?string.Empty:_task.ToLanguage)}.srt"), srtText.ToString(), new UTF8Encoding(true));
        }
        if (_task.IsOriginalLanguage)
        {
            // The builder is reused across variants, so it is cleared and numbering restarts at 1
            // for each file.
            srtText.Clear();
            index = 1;
            foreach (var subtitle in _task.ShowSubtitles)
            {
                srtText.AppendLine($"{index++}");
                srtText.Append($"{subtitle.StartTime.ToString(@"hh\:mm\:ss\,fff")}");  // SRT时间格式：小时:分钟:秒,毫秒
                srtText.Append($" --> ");
                srtText.Append($"{subtitle.EndTime.ToString(@"hh\:mm\:ss\,fff")}\n");
                srtText.AppendLine($"{subtitle.OriginalText}");
                srtText.AppendLine("");  // 每个字幕块之间空一行
            }
            File.WriteAllText(Path.ChangeExtension(_savePath, $"{(isSameName ? string.Empty : _task.SourceLanguage)}.srt"), srtText.ToString(), new UTF8Encoding(true));
        }

        if (_task.IsBilingualSubtitles)
        {
            srtText.Clear();
            index = 1;
            foreach (var subtitle in _task.ShowSubtitles)
            {
                srtText.AppendLine($"{index++}");
                srtText.Append($"{subtitle.StartTime.ToString(@"hh\:mm\:ss\,fff")}");  // SRT时间格式：小时:分钟:秒,毫秒
                srtText.Append($" --> ");
                srtText.Append($"{subtitle.EndTime.ToString(@"hh\:mm\:ss\,fff")}\n");
                srtText.AppendLine($"{subtitle.OriginalText}");
                srtText.AppendLine($"{subtitle.Result}");
                srtText.AppendLine("");  // 每个字幕块之间空一行
            }
            // The bilingual variant is suffixed all when more than one variant is enabled.
            File.WriteAllText(Path.ChangeExtension(_savePath, $"{(isSameName ? string.Empty : "all")}.srt"), srtText.ToString(), new UTF8Encoding(true));
        }
    }

    public void GenerateSubtitlesLRC(bool isSameName)
    {
        var lrcText = new StringBuilder();
        if (_task.IsOutputLanguage)
        {
            // Each LRC file starts with an empty line before the timed entries.
            lrcText.AppendLine();
            foreach (var subtitle in _task.ShowSubtitles)
            {
                lrcText.AppendLine($"{LRCTimeFormat(subtitle.StartTime)} {subtitle.Result}");
            }
            File.WriteAllText(Path.ChangeExtension(_savePath, $"{(isSameName ? string.Empty : _task.ToLanguage)}.lrc"), lrcText.ToString(), new UTF8Encoding(true));
        }
        if (_task.IsOriginalLanguage)
        {
            lrcText.Clear();
            lrcText.AppendLine();
            foreach (var subtitle in _task.ShowSubtitles)
            {
                lrcText.AppendLine($"{LRCTimeFormat(subtitle.StartTime)} {subtitle.OriginalText}");
            }
            File.WriteAllText(Path.ChangeExtension(_savePath, $"{(isSameName ? string.Empty : _task.SourceLanguage)}.lrc"), lrcText.ToString(), new UTF8Encoding(true));
        }

        if (_task.IsBilingualSubtitles)
        {
            lrcText.Clear();
            lrcText.AppendLine();
            foreach (var subtitle in _task.ShowSubtitles)
            {
                // The escaped sequence writes a literal backslash followed by n, keeping the
                // original and the translation on one LRC line.
                lrcText.AppendLine($"{LRCTimeFormat(subtitle.StartTime)} {subtitle.OriginalText}\\n{subtitle.Result}");
            }
            File.WriteAllText(Path.ChangeExtension(_savePath, $"{(isSameName ? string.Empty : "all")}.lrc"), lrcText.ToString(), new UTF8Encoding(true));
        }
    }

    private string LRCTimeFormat(TimeSpan timeSpan)
    {
        string time = "[";
        // The minutes value counts hours as well, so 1:05:03.456 yields 65; values below 10 get a
        // leading zero.
        var minutes = new TimeSpan(timeSpan.Hours, timeSpan.Minutes, 0).TotalMinutes;
        if (minutes < 10)
            time += minutes.ToString("00");
        else
            time += minutes.ToString();
        // Milliseconds are cut to hundredths by taking the first two of three digits, so
        // 1:05:03.456 gives [65:03.45] and 0:07:09.050 gives [07:09.05].
        time += $":{(timeSpan.Seconds).ToString("00")}.{(timeSpan.Milliseconds).ToString("000").Substring(0, 2)}]";
        return time;
    }

}
