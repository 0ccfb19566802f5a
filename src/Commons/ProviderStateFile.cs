using System.IO;

namespace IXVEVO.TouchpointAnalyticsClient.Commons
{
    /// <summary>
    /// The file in which a provider keeps its state between runs.
    /// </summary>
    public class ProviderStateFile
    {
        private readonly string _path;

        public ProviderStateFile(string path)
        {
            _path = path;
        }

        /// <summary>
        /// The file's text, or null while there is no file.
        /// </summary>
        public string ReadFile()
        {
            return File.Exists(_path) ? File.ReadAllText(_path) : null;
        }

        public void WriteFile(string text)
        {
            var folder = Path.GetDirectoryName(Path.GetFullPath(_path));
            Directory.CreateDirectory(folder);
            File.WriteAllText(_path, text);
        }
    }
}
