/*
 * Loads MxTests.dll from the parent of this assembly's folder, creates its CommandTestRunner and
 * drives it only through reflection. The runner's ExploreTests XML yields TestFixture suites,
 * offered as options after an All choice. All runs every test and shows the result in an edit box;
 * a fixture with one child runs it and prints the result; otherwise a second list of child tests
 * and nested suite cases is offered and the chosen test's status is printed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;

using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Geometry.Collections;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Runtime;
using Rhino.UI;

namespace MeshCommands
{
  [CommandStyle(Style.ScriptRunner)]
  public class TestRunnerCommand : Rhino.Commands.Command
  {
    public TestRunnerCommand()
    {
      // Each construction overwrites Instance, so it points to the most recently created command.
      Instance = this;
    }

    ///<summary>The only instance of the TestRunnerCommand command.</summary>
    public static TestRunnerCommand Instance
    {
      get; private set;
    }

    /// <returns>The command name as it appears on the Rhino command line.</returns>
    public override string EnglishName
    {
      get { return "TestRunner"; }
    }

    protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode)
    {
      // Example: with this assembly in X/Plugin/, the test DLL is looked for at X/MxTests.dll, one
      // directory up.
      var testDllPath = Path.Combine(
        Path.GetDirectoryName(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)),
        "MxTests.dll"
      );

      var assembly = HostUtils.LoadAssemblyFrom(testDllPath);
      var testrunnerType = assembly.GetType("MxTests.RhinoRunner.CommandTestRunner", true);
      var testrunner = AppDomain.CurrentDomain.CreateInstanceAndUnwrap(assembly.FullName, testrunnerType.FullName);

      // InitAssembly is called with a null argument, then LoadTests, before the runner is explored
      // or run.
      testrunner.GetType()
        .GetMethod("InitAssembly")
        .Invoke(testrunner, new object[] { null });
      testrunner.GetType().GetMethod("LoadTests").Invoke(testrunner, null);

      // Keeps test-suite elements at any depth whose type is TestFixture; the query is lazy and
      // re-evaluated on each enumeration, including ElementAt below.
      var testSuites = XDocument.Parse((string)testrunner.GetType()
        .GetMethod("ExploreTests")
        .Invoke(testrunner, null))
      .Root
      .Descendants("test-suite")
      .Where(e => e.Attribute("type") is var type_attrib && type_attrib != null &&
                  type_attrib.Value == "TestFixture");

      using (var option_choices = new GetOption())
      {
        // All is added first, so it sits at list position 0 and fixture i at position i+1.
        List<int> testsuite_choices = new List<int> { option_choices.AddOption("All") };
        foreach (var test in testSuites)
        {
          var testFullName = test.Attribute("fullname").Value;
          testFullName = ShortenNameForRhinoCLI(testFullName);
          testsuite_choices.Add(option_choices.AddOption(testFullName));
        }

        if (option_choices.Get() != GetResult.Option)
          return option_choices.CommandResult();

        var selectedOptionIndex = option_choices.OptionIndex();
        var testsuite_index = testsuite_choices.IndexOf(selectedOptionIndex);

        if (testsuite_index == 0)
        {
          // Run All tests
          var testResult = (string)testrunner.GetType()
            .GetMethod("RunTests")
            .Invoke(testrunner, null);

          Dialogs.ShowEditBox("result", string.Empty, testResult, true, out string output);
          return Rhino.Commands.Result.Success;
        }

        // Subtracting 1 skips All: position 3 selects the third fixture, ElementAt(2).
        var selectedTestSuite = testSuites.ElementAt(testsuite_index - 1);
        var testSuiteChildren = selectedTestSuite.Elements();

        // Take(2) stops enumeration early; a count of exactly one means one child, run without a
        // second prompt.
        if (testSuiteChildren.Take(2).Count() == 1)
        {
          // Run Test
          var child = testSuiteChildren.First();
          var fullname = child.Attribute("fullname").Value;
          RhinoApp.WriteLine(RunTestByName(testrunner, fullname));
          return Rhino.Commands.Result.Success;
        }

        using (var option_case = new GetOption())
        {

          List<int> test_case_choices = new List<int>();
          List<string> test_names = new List<string>();

          foreach (var child in testSuiteChildren)
          {
            string fullname;
            // A nested suite adds one option for itself, with "suite" appended before shortening,
            // then one per child case.
            if (child.Name == "test-suite")
            {
              fullname = child.Attribute("fullname").Value;
              string suiteName = ShortenNameForRhinoCLI(fullname + "suite");
              test_case_choices.Add(option_case.AddOption(suiteName));
              test_names.Add(fullname);

              foreach (var grand_child in child.Elements())
              {
                fullname = grand_child.Attribute("fullname").Value;
                // Collapses doubled backslashes; if a quoted token without whitespace appears,
                // only it becomes the label, while the full name is still stored for running.
                suiteName = fullname.Replace("\\\\", "\\");
                var match = Regex.Match(suiteName, "\"[\\S]*?\"");
                if (match.Success)
                  suiteName = match.Value;
                test_case_choices.Add(option_case.AddOption(ShortenNameForRhinoCLI(suiteName)));
                test_names.Add(fullname);
              }
              continue;
            }

            fullname = child.Attribute("fullname").Value;
            test_case_choices.Add(option_case.AddOption(ShortenNameForRhinoCLI(fullname)));
            test_names.Add(fullname);
          }

          if (option_case.Get() != GetResult.Option)
            return option_case.CommandResult();

          var selectedOptionTestCase = option_case.OptionIndex();
          var testcase_index = test_case_choices.IndexOf(selectedOptionTestCase);

          // Run and present selected Test
          var test_result = RunTestByName(testrunner, test_names[testcase_index]);

          var testNode = XDocument.Parse(test_result)
              .Element("test-suite");
          var testResult = testNode.Attribute("result").Value;

          var descendantList = XDocument.Parse(test_result)
            .Root
            .Descendants("output");

          // Descendants is never null; FirstOrDefault yields null when there is no output element,
          // falling back to an empty string.
          var outputNode = descendantList?.FirstOrDefault();

          var outputResult = outputNode?.Value ?? string.Empty;

          // Captured output goes to the debug channel; only the upper-cased status reaches the
          // command line.
          HostUtils.DebugString(outputResult);
          RhinoApp.WriteLine();
          RhinoApp.WriteLine(testResult.ToUpperInvariant());
          RhinoApp.WriteLine();


        }
      }


      return Rhino.Commands.Result.Success;
    }

    // Because I don't want to require setting up the DLL references within this project.
    static string RunTestByName(Object testRunner, string fullname)
    {
      return (string)testRunner.GetType()
        .GetMethod("RunTestByName")
        .Invoke(testRunner, new object[] { fullname });
    }

    private static string ShortenNameForRhinoCLI(string testname)
    {
      // Each run of whitespace, dots, slashes, underscores, dashes, plus, asterisks, parentheses,
      // colons or quotes becomes one underscore; example: "MxTests.Mesh.Refine(2)" becomes
      // "MxTests_Mesh_Refine_2_", and removing MxTests and trimming gives "Mesh_Refine_2".
      testname = System.Text.RegularExpressions.Regex.Replace(testname, @"[\s.\\\/_\-+*\(\)\:\""]+", "_");
      testname = testname.Replace("!", "NOT");
      testname = testname.Replace("MxTests", "");
      testname = testname.Trim('_');
      return testname;
    }
  }
}
