/*
 * Separates vocals from audio files by running voice.exe from the plugin/voice folder under the
 * configured model folder, one file at a time. StartAsync walks the input list and sets the shared
 * file index and count. Run reads these when it turns the tool's stderr progress lines into
 * PluginVoiceProgress reports for the callback. Run blocks until the process exits, and it returns
 * the expected vocals.wav path only if a line reported 100%. Cancellation is checked between files
 * and on each output line; when it is seen, the process tree is killed.
 */
using Engine.Application.Taskmgr;
using System.Text.Json;

namespace Engine.Application.Plugin
{
    public class PluginVoice
    {
        private string _hash = "filehash";
        private string _modelName = "hdemucs_mmi";
        private string _modelPath;
        private readonly string _pluginPath;
        private readonly Action<PluginVoiceProgress> _onProgress;

        private int _fileCount;
        private int _currentIndex;

        private CancellationToken _cancellationToken;
        public PluginVoice(string modelName, Action<PluginVoiceProgress> onProgress)
        {
            _pluginPath = Path.Combine(TaskCore.Config.ModelDir, "plugin", "voice");
            _modelPath = Path.Combine(_pluginPath, "model");
            _onProgress = onProgress;
            _modelName = modelName;
        }
        private string? Run(string path)

        {
            PluginVoiceProgress model = new()
            {
                Count = _fileCount,
                Index = _currentIndex,
                 
            };
            
            var saveDir = Path.GetDirectoryName(path);
            var name = Path.GetFileNameWithoutExtension(path);
            // Where the tool is expected to write its output. For example, input a/song.mp3 with
            // model hdemucs_mmi gives a/hdemucs_mmi/song/vocals.wav.
            var resPath = Path.Combine(saveDir!, _modelName, name, "vocals.wav");
            // Set by the stderr handler when it sees an error line, and rethrown after the process
            // has exited.
            Exception? ex = null;
            using var pro = new System.Diagnostics.Process();
            pro.StartInfo.FileName = Path.Combine(_pluginPath, "voice.exe");
            pro.StartInfo.ArgumentList.Add(path);
            pro.StartInfo.ArgumentList.Add("--two-stems=vocals");
            pro.StartInfo.ArgumentList.Add("-n");
            pro.StartInfo.ArgumentList.Add(_modelName);
            pro.StartInfo.ArgumentList.Add("--repo");
            pro.StartInfo.ArgumentList.Add(_modelPath);
            pro.StartInfo.ArgumentList.Add("--out");
            pro.StartInfo.ArgumentList.Add(saveDir!);
            pro.StartInfo.CreateNoWindow = true;
            pro.StartInfo.UseShellExecute = false;
            pro.StartInfo.RedirectStandardInput = true;
            pro.StartInfo.RedirectStandardOutput = true;
            pro.StartInfo.RedirectStandardError = true;
            
          
            // Standard output is only logged. A cancellation noticed on any line kills the whole
            // process tree.
            pro.OutputDataReceived += (s, e) =>
            {
                if (_cancellationToken.IsCancellationRequested)
                {
                    pro.Kill(true);
                    return;
                }
                Log.Information("e:" + e.Data);

            };
            pro.ErrorDataReceived += (s, e) =>
            {
                if (_cancellationToken.IsCancellationRequested)
                {
                    pro.Kill(true);
                    return;
                }
                //进度  21%|███████████                 | 108.806/516.186 [02:27<09:00,  1.33seconds/s
                var str = e.Data;
                if (string.IsNullOrWhiteSpace(str)) return;

                // Only lines that contain '|' and end with ']' count as progress. The first field
                // is the percentage, and if it does not parse, progress reads 0.
                if (str.Contains('|') && str.EndsWith(']'))
                {
                    var arr = str.Split('|');
                    int.TryParse(arr[0].Trim().Replace("%", ""), out int progress);
                    model.Progress = progress;
                    // Worked example with 3 files, at 50% of the 2nd file: (2-1)*100+50 = 150, and
                    // 150/(3*100)*100 gives 50 overall.
                    var totalProgress = (_currentIndex - 1) * 100f + progress;
                    model.TotalProgress = ((int)(totalProgress / ((_fileCount * 100)) * 100f));
                    if (model.Progress == 100)
                    {
                        model.IsSuccess = true;
                    }

                    // The speed is the last space-separated token of the final field once ']' is
                    // removed. For example, "02:27<09:00,  1.33seconds/s]" yields "1.33seconds/s".
                    model.Speed = arr.LastOrDefault()?.Replace("]", "").Split(" ").LastOrDefault();
                    _onProgress?.Invoke(model);

                }


                // Missing-module lines and FATAL lines both record an exception. A later match
                // replaces an earlier one, so only the last is thrown.
                if (str.Contains("is not defined") || str.Contains("module not found"))
                {
                    Log.Error($"Voice Run Error:{str}");
                    ex = new Exception("Voice Run Error1");
                }
                if (str.StartsWith("FATAL:"))
                {
                    ex = new Exception("Voice Run2:" + str);
                    Log.Error("Voice Run Error:", ex);
                }
                Log.Information("e:" + e.Data);
            };
            pro.Start();
            pro.BeginOutputReadLine();
            pro.BeginErrorReadLine();
            // WaitForExit without a timeout also waits for the redirected streams to drain. That
            // way every handler call has finished before ex and IsSuccess are read.
            pro.WaitForExit();
            pro.Close();
            if (ex != null)
            {
                throw ex;
            }
            // A run that ends without a 100% line, including one killed on cancellation, returns
            // null, and StartAsync leaves that file out.
            if (!model.IsSuccess)
            {
                return null;
            }
            return resPath;
        }
        /// <summary>
        /// Returns the vocals paths of successful files in input order. An empty list throws
        /// ArgumentException. A cancellation between files returns the paths collected so far.
        /// </summary>
        public async Task<List<string>> StartAsync(List<string> filePath, CancellationToken token)
        {
            await Task.Delay(1);
            if (filePath.Count == 0)
            {
                throw new ArgumentException();
            }
            _cancellationToken = token;
            _currentIndex = 0;
            List<string> list = [];
            foreach (var item in filePath)
            {
                if (token.IsCancellationRequested)
                {
                    return list;
                }
                // The index is 1-based and restarts with each StartAsync call.
                _currentIndex++;
                // The file count is the denominator of TotalProgress and is set before each Run
                // that reads it.
                _fileCount = filePath.Count;
                var path = Run(item);
                if (path != null)
                {
                    list.Add(path);
                }
            }
            return list;
        }
    }
}
