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
      // A null assembly falls back to the one that holds this class.
      m_controller = new FrameworkController(assembly ?? typeof(CommandTestRunner).Assembly, "mx", new Dictionary<string, object>());
    }

    public string LoadTests() => m_controller.LoadTests();

    /// <summary>
    /// An empty filter selects every test; InitAssembly must have run first.
    /// </summary>
    public string ExploreTests() => m_controller.ExploreTests("<filter/>");

    public string RunTests() => m_controller.RunTests("<filter/>");

    /// <summary>Runs one test or suite, by its full name.</summary>
    public string RunTestByName(string fullname) => m_controller.RunTests(new XElement("filter", new XElement("test", fullname)).ToString());
  }
}
