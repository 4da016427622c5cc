// Stand-in for RhinoCommon's HostUtils, and the host's start: it loads every .rhp in the
// folders below the host's own, creates the plug-in object and one instance of each command.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.PlugIns;

namespace Rhino.Runtime
{
  public static class HostUtils
  {
    static readonly List<Assembly> g_plugin_assemblies = new List<Assembly>();
    static readonly List<Command> g_commands = new List<Command>();
    static bool g_started;

    public static Assembly LoadAssemblyFrom(string path)
    {
      return Assembly.LoadFrom(path);
    }

    /// <summary>Prints a line of debugging text on the command line.</summary>
    public static void DebugString(string message)
    {
      // This stub always prints the message. RhinoCommon prints it only when
      // SendDebugToCommandLine is set to true.
      RhinoApp.WriteLine(message);
    }

    /// <summary>
    /// Starts the host once: a new document, and the plug-ins found in the folders below
    /// hostFolder; their types are resolved from those loaded copies.
    /// </summary>
    public static void StartHost(string hostFolder)
    {
      if (g_started)
        return;
      g_started = true;
      AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
      {
        string name = new AssemblyName(args.Name).Name;
        lock (g_plugin_assemblies)
          return g_plugin_assemblies.FirstOrDefault(a => a.GetName().Name == name);
      };
      RhinoDoc.ActiveDoc = RhinoDoc.CreateHeadless(null);
      foreach (string path in Directory.GetDirectories(hostFolder).SelectMany(d => Directory.GetFiles(d, "*.rhp", SearchOption.AllDirectories)).OrderBy(p => p))
        LoadPlugIn(path);
    }

    static void LoadPlugIn(string path)
    {
      Assembly assembly = Assembly.LoadFrom(path);
      lock (g_plugin_assemblies)
        g_plugin_assemblies.Add(assembly);
      Type[] types = assembly.GetExportedTypes();
      Type plugin_type = types.FirstOrDefault(t => typeof(PlugIn).IsAssignableFrom(t) && !t.IsAbstract);
      if (plugin_type != null)
        Activator.CreateInstance(plugin_type);
      int count = 0;
      foreach (Type type in types.Where(t => typeof(Command).IsAssignableFrom(t) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null))
      {
        lock (g_commands)
          g_commands.Add((Command)Activator.CreateInstance(type));
        count++;
      }
      RhinoApp.WriteLine("Loaded plug-in {0} with {1} commands.", assembly.GetName().Name, count);
    }

    internal static Command FindCommand(string englishName)
    {
      lock (g_commands)
        return g_commands.FirstOrDefault(c => string.Equals(c.EnglishName, englishName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Reads commands from input until Exit or its end.</summary>
    public static void RunCommandLine(TextReader input)
    {
      CommandLine.Run(input);
    }

    /// <summary>An object by the name List shows, or by its number in that list.</summary>
    internal static RhinoObject FindObjectByNameOrNumber(RhinoDoc doc, string token)
    {
      if (doc == null)
        return null;
      List<RhinoObject> objects = doc.Objects.ToList();
      RhinoObject named = objects.FirstOrDefault(o => string.Equals(o.Attributes.Name, token, StringComparison.OrdinalIgnoreCase));
      if (named != null)
        return named;
      if (int.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number) && number >= 1 && number <= objects.Count)
        return objects[number - 1];
      return null;
    }
  }
}
