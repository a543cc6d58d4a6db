// Stand-in for the Windows Script Host object model (COM IWshRuntimeLibrary), which only Windows has:
// WshShell.CreateShortcut gives a shortcut whose Save writes its target and working folder, one per
// line, to the shortcut's path.
namespace IWshRuntimeLibrary
{
    public interface IWshShortcut
    {
        string TargetPath { get; set; }
        string WorkingDirectory { get; set; }
        void Save();
    }

    public class WshShortcut : IWshShortcut
    {
        private readonly string fullName;
        public WshShortcut(string pathLink) { fullName = pathLink; }
        public string TargetPath { get; set; }
        public string WorkingDirectory { get; set; }
        public void Save() { System.IO.File.WriteAllLines(fullName, new[] { "TargetPath=" + TargetPath, "WorkingDirectory=" + WorkingDirectory }); }
    }

    public class WshShell
    {
        public object CreateShortcut(string PathLink) { return new WshShortcut(PathLink); }
    }
}
