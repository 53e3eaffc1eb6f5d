// Stand-in for Windows' COM type library "Windows Script Host Object Model"
// (IWshRuntimeLibrary), with only the members that App.xaml.cs calls.
// Only the .NET SDK's build compiles it; Visual Studio's MSBuild imports the real
// type library through the COMReference in src/GameInstaller.csproj instead.
namespace IWshRuntimeLibrary
{
    public interface WshShell
    {
        IWshShortcut CreateShortcut(string pathLink);
    }

    public interface IWshShortcut
    {
        string WorkingDirectory { get; set; }
        string TargetPath { get; set; }
        void Save();
    }
}
