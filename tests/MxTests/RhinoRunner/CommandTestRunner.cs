using System;
using System.Collections.Generic;
using System.Reflection;
using System.Xml.Linq;
using NUnit.Framework.Api;

namespace MxTests.RhinoRunner
{
  /// <summary>Runs this assembly's tests for the TestRunner command; every answer is NUnit's XML.</summary>
  public class CommandTestRunner : MarshalByRefObject
  {
    FrameworkController m_controller;

    public void InitAssembly(Assembly assembly)
    {
      m_controller = new FrameworkController(assembly ?? typeof(CommandTestRunner).Assembly, "mx", new Dictionary<string, object>());
    }

    public string LoadTests() => m_controller.LoadTests();

    public string ExploreTests() => m_controller.ExploreTests("<filter/>");

    public string RunTests() => m_controller.RunTests("<filter/>");

    /// <summary>Runs one test or suite; the command names a parameterised test's suite with "suite" appended.</summary>
    public string RunTestByName(string fullname)
    {
      var names = new XElement("or", new XElement("test", fullname));
      if (fullname.EndsWith("suite", StringComparison.Ordinal))
        names.Add(new XElement("test", fullname.Substring(0, fullname.Length - 5)));
      return m_controller.RunTests(new XElement("filter", names).ToString());
    }
  }
}
