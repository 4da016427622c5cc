// Stand-in for RhinoCommon's getters: prompts with options, object picks, numbers, Enter and
// Cancel, read from the host's command line the way Rhino prints and takes them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Runtime;
using Rhino.UI;

namespace Rhino.Input
{
  public enum GetResult { NoResult, Cancel, Nothing, Option, Number, Object }

  public static class RhinoGet
  {
    public static Result GetMultipleObjects(string prompt, bool acceptNothing, ObjectType filter, out ObjRef[] rhObjects)
    {
      rhObjects = null;
      using (var go = new Custom.GetObject())
      {
        go.SetCommandPrompt(prompt);
        go.AcceptNothing(acceptNothing);
        go.GeometryFilter = filter;
        GetResult rc = go.GetMultiple(1, 0);
        if (rc == GetResult.Nothing)
          return Result.Nothing;
        if (rc != GetResult.Object)
          return Result.Cancel;
        rhObjects = go.Objects();
        return Result.Success;
      }
    }

    /// <summary>Asks for an integer; Enter keeps the number passed in.</summary>
    public static Result GetInteger(string prompt, bool acceptNothing, ref int outputNumber)
    {
      using (var gi = new Custom.GetInteger())
      {
        gi.SetCommandPrompt(prompt);
        gi.SetDefaultInteger(outputNumber);
        // The acceptNothing argument is ignored here, so Enter is always taken and keeps the
        // number passed in. RhinoCommon hands acceptNothing on to the getter.
        gi.AcceptNothing(true);
        GetResult rc = gi.Get();
        if (rc == GetResult.Number)
          outputNumber = gi.Number();
        return rc == GetResult.Number || rc == GetResult.Nothing ? Result.Success : Result.Cancel;
      }
    }
  }
}

namespace Rhino.Input.Custom
{
  public delegate bool GetObjectGeometryFilter(RhinoObject rhObject, GeometryBase geometry, ComponentIndex componentIndex);

  public class OptionToggle : IDisposable
  {
    public OptionToggle(bool initialValue, LocalizeStringPair offValue, LocalizeStringPair onValue)
    {
      CurrentValue = initialValue;
      OffValue = offValue;
      OnValue = onValue;
    }

    public bool CurrentValue { get; set; }
    internal LocalizeStringPair OffValue { get; }
    internal LocalizeStringPair OnValue { get; }
    public void Dispose() { }
  }

  public class OptionInteger : IDisposable
  {
    public OptionInteger(int initialValue, int lowerLimit, int upperLimit)
    {
      CurrentValue = initialValue;
      LowerLimit = lowerLimit;
      UpperLimit = upperLimit;
    }

    public int CurrentValue { get; set; }
    internal int LowerLimit { get; }
    internal int UpperLimit { get; }
    public void Dispose() { }
  }

  public class OptionDouble : IDisposable
  {
    public OptionDouble(double initialValue) : this(initialValue, double.MinValue, double.MaxValue) { }

    public OptionDouble(double initialValue, double lowerLimit, double upperLimit)
    {
      CurrentValue = initialValue;
      LowerLimit = lowerLimit;
      UpperLimit = upperLimit;
    }

    public double CurrentValue { get; set; }
    internal double LowerLimit { get; }
    internal double UpperLimit { get; }
    public void Dispose() { }
  }

  /// <summary>An option of a prompt, as the getter hands it back when it is chosen.</summary>
  public class CommandLineOption
  {
    internal enum Kind { Plain, List, Toggle, Integer, Double }

    internal Kind OptionKind;
    internal string[] ListValues;
    internal Array EnumValues;
    internal OptionToggle Toggle;
    internal OptionInteger Integer;
    internal OptionDouble Double;
    internal string NumberPrompt;
    internal int ListIndex;

    public int Index { get; internal set; }
    public string EnglishName { get; internal set; }

    /// <summary>The value chosen for a list option; -1 for other options.</summary>
    public int CurrentListOptionIndex => OptionKind == Kind.List ? ListIndex : -1;

    internal string Display()
    {
      switch (OptionKind)
      {
        case Kind.List: return EnglishName + "=" + ListValues[ListIndex];
        case Kind.Toggle: return EnglishName + "=" + (Toggle.CurrentValue ? Toggle.OnValue : Toggle.OffValue).English;
        case Kind.Integer: return EnglishName + "=" + Integer.CurrentValue.ToString(CultureInfo.InvariantCulture);
        case Kind.Double: return EnglishName + "=" + Double.CurrentValue.ToString("G", CultureInfo.InvariantCulture);
        default: return EnglishName;
      }
    }
  }

  public abstract class GetBaseClass : IDisposable
  {
    readonly List<CommandLineOption> m_options = new List<CommandLineOption>();
    string m_prompt = string.Empty;
    GetResult m_result = GetResult.NoResult;
    CommandLineOption m_option;
    double m_number = RhinoMath.UnsetValue;
    bool m_accept_nothing;
    bool m_accept_number;

    public void SetCommandPrompt(string prompt) => m_prompt = prompt ?? string.Empty;

    public void AcceptNothing(bool enable) => m_accept_nothing = enable;

    /// <summary>
    /// The acceptZero argument is ignored in this stub, so zero is taken like any other number. In
    /// RhinoCommon, passing false makes the getter refuse zero.
    /// </summary>
    public void AcceptNumber(bool enable, bool acceptZero) => m_accept_number = enable;

    internal bool AcceptsNothing => m_accept_nothing;

    #region options
    int Add(CommandLineOption option)
    {
      option.Index = m_options.Count + 1;
      m_options.Add(option);
      return option.Index;
    }

    public int AddOption(string englishOption) => Add(new CommandLineOption { EnglishName = englishOption });

    public int AddOption(LocalizeStringPair optionName) => AddOption(optionName.English);

    public int AddOptionList(string englishOptionName, IEnumerable<string> listValues, int listCurrentIndex)
    {
      string[] values = listValues.ToArray();
      return Add(new CommandLineOption
      {
        EnglishName = englishOptionName,
        OptionKind = CommandLineOption.Kind.List,
        ListValues = values,
        ListIndex = Math.Max(0, Math.Min(listCurrentIndex, values.Length - 1))
      });
    }

    public int AddOptionList(LocalizeStringPair optionName, IEnumerable<LocalizeStringPair> listValues, int listCurrentIndex) =>
      AddOptionList(optionName.English, listValues.Select(v => v.English), listCurrentIndex);

    public int AddOptionToggle(LocalizeStringPair optionName, ref OptionToggle toggleValue) =>
      Add(new CommandLineOption { EnglishName = optionName.English, OptionKind = CommandLineOption.Kind.Toggle, Toggle = toggleValue });

    public int AddOptionInteger(LocalizeStringPair optionName, ref OptionInteger intValue) =>
      Add(new CommandLineOption { EnglishName = optionName.English, OptionKind = CommandLineOption.Kind.Integer, Integer = intValue });

    public int AddOptionDouble(LocalizeStringPair optionName, ref OptionDouble numberValue) => AddOptionDouble(optionName, ref numberValue, null);

    public int AddOptionDouble(LocalizeStringPair optionName, ref OptionDouble numberValue, string prompt) =>
      Add(new CommandLineOption { EnglishName = optionName.English, OptionKind = CommandLineOption.Kind.Double, Double = numberValue, NumberPrompt = prompt });

    public int AddOptionEnumList<T>(string englishOptionName, T defaultValue) where T : struct, IConvertible =>
      AddOptionEnumList(englishOptionName, defaultValue, (T[])Enum.GetValues(typeof(T)));

    public int AddOptionEnumList<T>(string englishOptionName, T defaultValue, T[] include) where T : struct, IConvertible
    {
      int index = AddOptionList(englishOptionName, include.Select(v => v.ToString()), Math.Max(0, Array.IndexOf(include, defaultValue)));
      m_options[index - 1].EnumValues = include;
      return index;
    }

    /// <summary>The enum value of the list option chosen last.</summary>
    public T GetSelectedEnumValue<T>() where T : struct, IConvertible
    {
      if (m_option?.EnumValues is T[] values && m_option.ListIndex < values.Length)
        return values[m_option.ListIndex];
      throw new InvalidOperationException("The option chosen last is not a list of " + typeof(T).Name + ".");
    }

    public void ClearCommandOptions() => m_options.Clear();

    public int OptionIndex() => m_option?.Index ?? -1;

    public CommandLineOption Option() => m_option;
    #endregion

    public GetResult Result() => m_result;

    public Result CommandResult() => m_result == GetResult.Cancel ? Commands.Result.Cancel : Commands.Result.Success;

    public double Number() => m_number;

    public void Dispose() { }

    internal GetResult SetResult(GetResult result)
    {
      m_result = result;
      return result;
    }

    /// <summary>The prompt as Rhino prints it: "Prompt ( Option=Value ... ):".</summary>
    internal string FullPrompt(string defaultText = null)
    {
      string prompt = m_prompt.TrimEnd(' ', '.', ':');
      if (defaultText != null)
        prompt += " <" + defaultText + ">";
      if (m_options.Count > 0)
        prompt += " ( " + string.Join(" ", m_options.Select(o => o.Display())) + " )";
      return prompt + ":";
    }

    /// <summary>
    /// Reads one token and sorts it out: Enter, Cancel, a number, an option or, when the caller
    /// can use it, something else (handed back in other).
    /// </summary>
    internal GetResult ReadToken(string prompt, out string other)
    {
      other = null;
      string token = CommandLine.NextToken(prompt);
      if (token == null)
        return GetResult.Cancel;
      if (token.Length == 0)
        return GetResult.Nothing;
      if (m_accept_number && double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out double number))
      {
        m_number = number;
        return GetResult.Number;
      }
      switch (TryOption(token))
      {
        case true: return GetResult.Option;
        case null: return GetResult.Cancel;
      }
      other = token;
      return GetResult.NoResult;
    }

    /// <summary>True: an option was set; false: the token names no option; null: cancelled.</summary>
    bool? TryOption(string token)
    {
      string name = token, value = null;
      int equals = token.IndexOf('=');
      if (equals > 0)
      {
        name = token.Substring(0, equals);
        value = token.Substring(equals + 1);
      }
      CommandLineOption option = m_options.FirstOrDefault(o => string.Equals(o.EnglishName, name, StringComparison.OrdinalIgnoreCase));
      if (option == null)
        return false;
      while (true)
      {
        if (value == null && option.OptionKind != CommandLineOption.Kind.Plain && option.OptionKind != CommandLineOption.Kind.Toggle)
        {
          value = CommandLine.NextToken(SubPrompt(option));
          if (value == null)
            return null;
          if (value.Length == 0)
            return false;
        }
        if (SetOptionValue(option, value))
        {
          m_option = option;
          return true;
        }
        RhinoApp.WriteLine("{0} is not a value of {1}.", value, option.EnglishName);
        value = null;
        if (option.OptionKind == CommandLineOption.Kind.Toggle)
          return false;
      }
    }

    static string SubPrompt(CommandLineOption option)
    {
      switch (option.OptionKind)
      {
        case CommandLineOption.Kind.List:
          return option.EnglishName + " <" + option.ListValues[option.ListIndex] + "> ( " + string.Join(" ", option.ListValues) + " ):";
        case CommandLineOption.Kind.Integer:
          return option.EnglishName + " <" + option.Integer.CurrentValue.ToString(CultureInfo.InvariantCulture) + ">:";
        default:
          return (option.NumberPrompt ?? option.EnglishName) + " <" + option.Double.CurrentValue.ToString("G", CultureInfo.InvariantCulture) + ">:";
      }
    }

    static bool SetOptionValue(CommandLineOption option, string value)
    {
      switch (option.OptionKind)
      {
        case CommandLineOption.Kind.Plain:
          return value == null;
        case CommandLineOption.Kind.Toggle:
          if (value == null)
            option.Toggle.CurrentValue = !option.Toggle.CurrentValue;
          else if (string.Equals(value, option.Toggle.OnValue.English, StringComparison.OrdinalIgnoreCase))
            option.Toggle.CurrentValue = true;
          else if (string.Equals(value, option.Toggle.OffValue.English, StringComparison.OrdinalIgnoreCase))
            option.Toggle.CurrentValue = false;
          else
            return false;
          return true;
        case CommandLineOption.Kind.List:
          int index = Array.FindIndex(option.ListValues, v => string.Equals(v, value, StringComparison.OrdinalIgnoreCase));
          if (index < 0)
            return false;
          option.ListIndex = index;
          return true;
        case CommandLineOption.Kind.Integer:
          if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int integer) ||
              integer < option.Integer.LowerLimit || integer > option.Integer.UpperLimit)
            return false;
          option.Integer.CurrentValue = integer;
          return true;
        default:
          if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double number) ||
              number < option.Double.LowerLimit || number > option.Double.UpperLimit)
            return false;
          option.Double.CurrentValue = number;
          return true;
      }
    }
  }

  public class GetOption : GetBaseClass
  {
    public GetResult Get()
    {
      while (true)
      {
        GetResult rc = ReadToken(FullPrompt(), out string other);
        if (rc == GetResult.Nothing && !AcceptsNothing)
          rc = GetResult.Cancel;
        if (rc != GetResult.NoResult)
          return SetResult(rc);
        RhinoApp.WriteLine("Unknown option: " + other);
      }
    }
  }

  public class GetInteger : GetBaseClass
  {
    int? m_default;

    public GetInteger()
    {
      AcceptNumber(true, true);
    }

    public void SetDefaultInteger(int defaultValue) => m_default = defaultValue;

    public GetResult Get()
    {
      while (true)
      {
        GetResult rc = ReadToken(FullPrompt(m_default?.ToString(CultureInfo.InvariantCulture)), out string other);
        if (rc == GetResult.Number && base.Number() != Math.Floor(base.Number()))
        {
          RhinoApp.WriteLine("An integer is needed.");
          continue;
        }
        if (rc == GetResult.Nothing && !AcceptsNothing)
          rc = GetResult.Cancel;
        if (rc != GetResult.NoResult)
          return SetResult(rc);
        RhinoApp.WriteLine("Unknown option: " + other);
      }
    }

    public new int Number() => (int)base.Number();
  }

  public class GetObject : GetBaseClass
  {
    readonly List<ObjRef> m_objects = new List<ObjRef>();
    GetObjectGeometryFilter m_custom_filter;
    bool m_clear_on_entry = true;
    bool m_preselect = true;

    public ObjectType GeometryFilter { get; set; } = ObjectType.AnyObject;
    /// <summary>
    /// Nothing in this stub reads GroupSelect or SubObjectSelect. In RhinoCommon, GroupSelect makes
    /// a pick take the whole group, and SubObjectSelect lets parts of an object, such as faces or
    /// edges, be picked.
    /// </summary>
    public bool GroupSelect { get; set; }
    public bool SubObjectSelect { get; set; }
    public bool DeselectAllBeforePostSelect { get; set; } = true;
    public bool AlreadySelectedObjectSelect { get; set; } = true;
    public bool ObjectsWerePreselected { get; private set; }
    public int ObjectCount => m_objects.Count;

    public void EnableClearObjectsOnEntry(bool enable) => m_clear_on_entry = enable;
    /// <summary>
    /// This method does nothing in this stub, so picked objects keep their selection state when the
    /// getter ends. In RhinoCommon, enabling it unselects them on exit.
    /// </summary>
    public void EnableUnselectObjectsOnExit(bool enable) { }
    public void SetCustomGeometryFilter(GetObjectGeometryFilter filter) => m_custom_filter = filter;
    public void EnablePreSelect(bool enable, bool ignoreUnacceptablePreselectedObjects) => m_preselect = enable;
    public void DisablePreSelect() => m_preselect = false;
    public void ClearObjects() => m_objects.Clear();
    public ObjRef Object(int index) => index >= 0 && index < m_objects.Count ? m_objects[index] : null;
    public ObjRef[] Objects() => m_objects.ToArray();

    bool Accepts(RhinoObject obj)
    {
      if (obj == null || (obj.ObjectType & GeometryFilter) == 0)
        return false;
      return m_custom_filter == null || m_custom_filter(obj, obj.Geometry, ComponentIndex.Unset);
    }

    public GetResult Get() => GetMultiple(1, 1);

    /// <summary>
    /// Takes the selected objects if preselection is on, else picks objects by name or number
    /// until Enter (or until maximumNumber are picked).
    /// </summary>
    public GetResult GetMultiple(int minimumNumber, int maximumNumber)
    {
      RhinoDoc doc = RhinoDoc.ActiveDoc;
      if (m_clear_on_entry && Result() != GetResult.Option)
        m_objects.Clear();
      ObjectsWerePreselected = false;
      if (m_preselect && m_objects.Count == 0 && doc != null)
      {
        List<RhinoObject> selected = doc.Objects.Where(o => o.IsSelected(false) != 0 && Accepts(o)).ToList();
        if (maximumNumber > 0)
          selected = selected.Take(maximumNumber).ToList();
        if (selected.Count > 0 && selected.Count >= minimumNumber)
        {
          m_objects.AddRange(selected.Select(o => new ObjRef(o)));
          ObjectsWerePreselected = true;
          return SetResult(GetResult.Object);
        }
      }
      if (DeselectAllBeforePostSelect && doc != null)
        doc.Objects.UnselectAll();
      while (true)
      {
        GetResult rc = ReadToken(FullPrompt(), out string other);
        if (rc == GetResult.Nothing)
        {
          if (m_objects.Count > 0 && m_objects.Count >= minimumNumber)
            return SetResult(GetResult.Object);
          if (m_objects.Count == 0)
            return SetResult(AcceptsNothing ? GetResult.Nothing : GetResult.Cancel);
          RhinoApp.WriteLine("Select at least {0} objects.", minimumNumber);
          continue;
        }
        if (rc != GetResult.NoResult)
          return SetResult(rc);
        RhinoObject obj = HostUtils.FindObjectByNameOrNumber(doc, other);
        if (obj == null)
        {
          RhinoApp.WriteLine("Unknown object or option: " + other);
          continue;
        }
        if (!Accepts(obj) || (!AlreadySelectedObjectSelect && obj.IsSelected(false) != 0))
        {
          RhinoApp.WriteLine("{0} cannot be picked here.", other);
          continue;
        }
        if (m_objects.All(r => r.ObjectId != obj.Id))
          m_objects.Add(new ObjRef(obj, doc.Views.ActiveView));
        if (maximumNumber > 0 && m_objects.Count >= maximumNumber)
          return SetResult(GetResult.Object);
      }
    }
  }

  /// <summary>
  /// Waits for tasks, printing the progress now and then; Esc in the view cancels its token.
  /// </summary>
  public class GetCancel : GetBaseClass
  {
    readonly CancellationTokenSource m_source = new CancellationTokenSource();
    readonly ProgressValue m_progress = new ProgressValue();

    class ProgressValue : IProgress<double>
    {
      public double Value = -1;
      public void Report(double value) => Volatile.Write(ref Value, value);
    }

    internal static GetCancel Waiting { get; private set; }

    public string ProgressMessage { get; set; }
    public bool ProgressReporting { get; set; }
    public CancellationToken Token => m_source.Token;
    public IProgress<double> Progress => m_progress;

    internal void Cancel() => m_source.Cancel();

    public Result Wait(Task task, RhinoDoc doc) => WaitAll(new[] { task }, doc);

    public Result WaitAll(IEnumerable<Task> tasks, RhinoDoc doc)
    {
      Task[] all = tasks.ToArray();
      Waiting = this;
      double printed = -1;
      var clock = System.Diagnostics.Stopwatch.StartNew();
      try
      {
        while (!Task.WaitAll(all, 100))
        {
          if (ProgressReporting && clock.ElapsedMilliseconds >= 1000)
          {
            clock.Restart();
            double value = Volatile.Read(ref m_progress.Value);
            if (value >= 0 && value != printed)
            {
              printed = value;
              RhinoApp.WriteLine("{0} {1:0}%", ProgressMessage, 100 * Math.Min(1, value));
            }
          }
        }
      }
      catch (AggregateException ex)
      {
        if (!m_source.IsCancellationRequested || ex.InnerExceptions.Any(e => !(e is OperationCanceledException)))
          throw ex.InnerExceptions.First(e => !(e is OperationCanceledException));
      }
      finally
      {
        Waiting = null;
      }
      return SetResult(m_source.IsCancellationRequested ? GetResult.Cancel : GetResult.Nothing) == GetResult.Cancel
        ? Commands.Result.Cancel
        : Commands.Result.Success;
    }
  }
}
