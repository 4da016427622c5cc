// Stand-in for RhinoCommon's application classes: the command line's output, scripts,
// version and licence facts, maths helpers and the settings stores, as MeshCommands calls them.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Rhino
{
  public static class RhinoApp
  {
    static readonly object g_lock = new object();

    public static void WriteLine()
    {
      WriteLine(string.Empty);
    }

    public static void WriteLine(string message)
    {
      // Output goes to the process's console rather than to Rhino's command-line history window.
      lock (g_lock)
        Console.Out.WriteLine(message);
    }

    public static void WriteLine(string format, params object[] args)
    {
      WriteLine(args == null || args.Length == 0 ? format : string.Format(CultureInfo.CurrentCulture, format, args));
    }

    public static void Write(string format, params object[] args)
    {
      lock (g_lock)
        Console.Out.Write(args == null || args.Length == 0 ? format : string.Format(CultureInfo.CurrentCulture, format, args));
    }

    /// <summary>Runs the script's tokens through the command line, as if typed.</summary>
    public static bool RunScript(string script, bool echo)
    {
      return Runtime.CommandLine.RunScript(script, echo);
    }

    /// <summary>
    /// This is a fixed build value, not the version of a running Rhino as in RhinoCommon.
    /// </summary>
    public static Version Version => new Version(RhinoBuildFacts.Version);

    public static string VersionControlRevision => RhinoBuildFacts.Revision;

    /// <summary>This host has no licence: nobody is licensed.</summary>
    public static string LicenseUserName => string.Empty;

    public static string LicenseUserOrganization => string.Empty;
  }

  static class RhinoBuildFacts
  {
    public const string Version = "9.3.0.0";
    public const string Revision = "stand-in";
  }

  public static class RhinoMath
  {
    public const double UnsetValue = -1.23432101234321e+308;
    public const double ZeroTolerance = 2.3283064365386962e-10;

    public static bool IsValidDouble(double x)
    {
      return x != UnsetValue && !double.IsNaN(x) && !double.IsInfinity(x);
    }

    public static double ToRadians(double degrees)
    {
      return degrees * Math.PI / 180.0;
    }

    static readonly uint[] g_crc_table = BuildCrcTable();

    static uint[] BuildCrcTable()
    {
      var table = new uint[256];
      for (uint n = 0; n < 256; n++)
      {
        uint c = n;
        for (int k = 0; k < 8; k++)
          c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
        table[n] = c;
      }
      return table;
    }

    /// <summary>Continues a CRC-32 over the four bytes of value.</summary>
    public static uint CRC32(uint currentRemainder, int value)
    {
      uint crc = ~currentRemainder;
      foreach (byte b in BitConverter.GetBytes(value))
        crc = g_crc_table[(crc ^ b) & 0xFF] ^ (crc >> 8);
      return ~crc;
    }
  }

  /// <summary>A settings store: typed values by key, kept while the host runs.</summary>
  public class PersistentSettings
  {
    /// <summary>
    /// Values live only in memory and are lost when the host ends, whereas Rhino saves plug-in
    /// settings between sessions.
    /// </summary>
    readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
    readonly Dictionary<string, object> m_defaults = new Dictionary<string, object>();
    readonly Dictionary<string, Delegate> m_validators = new Dictionary<string, Delegate>();

    T Get<T>(string key, T defaultValue)
    {
      lock (m_values)
      {
        if (m_values.TryGetValue(key, out object value) && value is T typed)
          return typed;
        if (m_defaults.TryGetValue(key, out value) && value is T typed_default)
          return typed_default;
        return defaultValue;
      }
    }

    void Set<T>(string key, T value)
    {
      Delegate validator;
      lock (m_values)
        m_validators.TryGetValue(key, out validator);
      if (validator is EventHandler<PersistentSettingsEventArgs<T>> handler)
      {
        var args = new PersistentSettingsEventArgs<T>(Get(key, value), value);
        handler(this, args);
        if (args.Cancel)
          return;
      }
      lock (m_values)
        m_values[key] = value;
    }

    public bool GetBool(string key, bool defaultValue) => Get(key, defaultValue);
    public void SetBool(string key, bool value) => Set(key, value);
    public int GetInteger(string key, int defaultValue) => Get(key, defaultValue);

    public int GetInteger(string key, int defaultValue, int lowerBound, int upperBound)
    {
      int value = Get(key, defaultValue);
      return value < lowerBound || value > upperBound ? defaultValue : value;
    }

    public void SetInteger(string key, int value) => Set(key, value);
    public double GetDouble(string key, double defaultValue) => Get(key, defaultValue);
    public void SetDouble(string key, double value) => Set(key, value);
    public T GetEnumValue<T>(string key, T defaultValue) where T : struct, IConvertible => Get(key, defaultValue);
    public void SetEnumValue<T>(string key, T value) where T : struct, IConvertible => Set(key, value);

    public void SetDefault<T>(string key, T value)
    {
      lock (m_values)
        m_defaults[key] = value;
    }

    public void RegisterSettingsValidator<T>(string key, EventHandler<PersistentSettingsEventArgs<T>> validator)
    {
      lock (m_values)
        m_validators[key] = validator;
    }
  }

  public class PersistentSettingsEventArgs<T> : EventArgs
  {
    public PersistentSettingsEventArgs(T currentValue, T newValue)
    {
      CurrentValue = currentValue;
      NewValue = newValue;
    }

    public T CurrentValue { get; }
    public T NewValue { get; }
    public bool Cancel { get; set; }
  }

  /// <summary>The application's own settings store.</summary>
  public static class RhinoAppSettings
  {
    static readonly PersistentSettings g_settings = new PersistentSettings();

    public static int GetInteger(string key, int defaultValue) => g_settings.GetInteger(key, defaultValue);
    public static void SetInteger(string key, int value) => g_settings.SetInteger(key, value);
  }

  public static class ApplicationSettings
  {
    public static class HistorySettings
    {
      public static bool RecordingEnabled { get; set; }
    }
  }
}
