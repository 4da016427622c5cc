// Stand-in for Rhino.exe: starts the host, imports the files named, and reads the command line.
using System;
using System.IO;
using System.Reflection;
using Rhino;
using Rhino.Runtime;

static class Program
{
  [STAThread]
  static int Main(string[] args)
  {
    HostUtils.StartHost(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
    foreach (string file in args)
      RhinoApp.RunScript("_Import \"" + file + "\"", false);
    Rhino.Display.ViewWindow.Open();
    HostUtils.RunCommandLine(Console.In);
    return 0;
  }
}
