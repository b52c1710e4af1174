/*
 * Holds the engine settings: GPU use and name, thread count, temp and model folders, language,
 * server base URL and an optional token.
 */
namespace Engine.Application.Model
{
    public class ConfigModel
    {
        public bool IsGpu { get; set; }
        public int ThreadCount { get; set; }
        public string TempPath { get; set; }
        public string? Token { get; set; }
        public string Language { get; set; }
        public string ServerBaseUrl { get; set; }
        public string ModelDir { get; set; }
        public string GpuName { get; set; }
    }
}
