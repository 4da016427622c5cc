// Part of the host stand-in: the command line. Tokens come from typed lines or from scripts,
// whitespace-separated (quotes keep spaces); an empty line is Enter.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Rhino.Commands;

namespace Rhino.Runtime
{
  static class CommandLine
  {
    /// <summary>The token that stands for Enter in a script.</summary>
    internal const string Enter = "";

    class Source
    {
      public readonly Queue<string> Tokens = new Queue<string>();
      public TextReader Reader;
      public bool Echo;
    }

    static readonly List<Source> g_sources = new List<Source>();
    static bool g_end_of_input;

    internal static List<string> Tokenize(string line)
    {
      var tokens = new List<string>();
      var current = new StringBuilder();
      bool quoted = false, any = false;
      foreach (char c in line)
      {
        if (c == '"')
        {
          quoted = !quoted;
          any = true;
        }
        else if (char.IsWhiteSpace(c) && !quoted)
        {
          if (any)
            tokens.Add(current.ToString());
          current.Clear();
          any = false;
        }
        else
        {
          current.Append(c);
          any = true;
        }
      }
      if (any)
        tokens.Add(current.ToString());
      return tokens;
    }

    /// <summary>
    /// Prints the prompt and takes the next token: from the innermost script that has one left,
    /// else from the typed input. Null stands for Cancel: _Cancel, or the end of all input.
    /// </summary>
    internal static string NextToken(string prompt)
    {
      string token = null;
      bool echo = false;
      while (token == null)
      {
        Source source;
        lock (g_sources)
          source = g_sources.LastOrDefault(s => s.Tokens.Count > 0 || s.Reader != null);
        if (source == null)
          return null;
        bool read = false;
        if (source.Tokens.Count == 0)
        {
          // Typed input is read outside the lock, so that the view's window can run scripts meanwhile.
          if (!Console.IsInputRedirected)
            RhinoApp.Write(prompt + " ");
          string line = source.Reader.ReadLine();
          if (line == null)
          {
            g_end_of_input = true;
            return null;
          }
          read = !Console.IsInputRedirected;
          List<string> tokens = Tokenize(line);
          if (tokens.Count == 0)
            tokens.Add(Enter);
          lock (g_sources)
            foreach (string t in tokens)
              source.Tokens.Enqueue(t);
        }
        lock (g_sources)
        {
          if (source.Tokens.Count == 0)
            continue;
          token = source.Tokens.Dequeue();
          echo = source.Echo && !(read && source.Tokens.Count == 0);
        }
      }
      if (echo)
        RhinoApp.WriteLine(prompt + " " + (token.Length == 0 ? "_Enter" : token));
      if (token.Equals("_Enter", StringComparison.OrdinalIgnoreCase))
        return Enter;
      if (token.Equals("_Cancel", StringComparison.OrdinalIgnoreCase) || token.Equals("_Escape", StringComparison.OrdinalIgnoreCase))
        return null;
      return token;
    }

    /// <summary>Runs the commands that the typed input names until Exit or the end of input.</summary>
    internal static void Run(TextReader reader)
    {
      var source = new Source { Reader = reader, Echo = true };
      lock (g_sources)
        g_sources.Add(source);
      try
      {
        string token;
        while ((token = NextToken("Command:")) != null || !g_end_of_input)
        {
          if (string.IsNullOrEmpty(token))
            continue;
          if (HostCommands.IsExit(token))
            break;
          RunCommand(token);
          RhinoDoc.ActiveDoc?.Views.Redraw();
        }
      }
      finally
      {
        lock (g_sources)
          g_sources.Remove(source);
      }
    }

    internal static bool RunScript(string script, bool echo)
    {
      var source = new Source { Echo = echo };
      foreach (string token in Tokenize(script ?? string.Empty))
        source.Tokens.Enqueue(token);
      lock (g_sources)
        g_sources.Add(source);
      try
      {
        while (true)
        {
          string token;
          lock (g_sources)
          {
            if (source.Tokens.Count == 0)
              break;
            token = source.Tokens.Dequeue();
          }
          if (token.Length == 0 || token.Equals("_Cancel", StringComparison.OrdinalIgnoreCase) || HostCommands.IsExit(token))
            continue;
          if (echo)
            RhinoApp.WriteLine("Command: " + token);
          RunCommand(token);
        }
        return true;
      }
      finally
      {
        lock (g_sources)
          g_sources.Remove(source);
      }
    }

    /// <summary>Runs a command by its English name; a leading '-' runs it scripted.</summary>
    internal static Result RunCommand(string name)
    {
      RunMode mode = name.TrimStart('_').StartsWith("-") ? RunMode.Scripted : RunMode.Interactive;
      name = name.TrimStart('_', '-');
      RhinoDoc doc = RhinoDoc.ActiveDoc;
      if (HostCommands.TryRun(name, doc, out Result hostResult))
        return hostResult;
      Command command = HostUtils.FindCommand(name);
      if (command == null)
      {
        RhinoApp.WriteLine("Unknown command: " + name);
        return Result.UnknownCommand;
      }
      try
      {
        return command.Run(doc, mode);
      }
      catch (Exception ex)
      {
        while (ex is System.Reflection.TargetInvocationException && ex.InnerException != null)
          ex = ex.InnerException;
        RhinoApp.WriteLine("Command {0} failed: {1}: {2}", command.EnglishName, ex.GetType().Name, ex.Message);
        return Result.Failure;
      }
    }
  }
}
