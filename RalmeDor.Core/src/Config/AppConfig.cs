/*
 * Default relative names for the content folders and the script file, with AppConfig owning a
 * PathsConfig created alongside it.
 */
namespace RalmeDor.Core.Config
{
    public class PathsConfig
    {
        public string Images { get; set; } = "images";
        public string Videos { get; set; } = "videos";
        public string Audio { get; set; } = "audio";
        public string Output { get; set; } = "output";
        public string Config { get; set; } = "config";
        public string Script { get; set; } = "script.txt";
    }

    public class AppConfig
    {
        public PathsConfig Paths { get; set; } = new PathsConfig();
    }
}
