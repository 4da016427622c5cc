/*
 * Runs the TestRunner command on named tests of a fixture, checks that each printout ends in
 * PASSED and that a parameterised suite runs its cases, and checks that the active document is
 * still this test's document.
 */
using NUnit.Framework;
using Rhino;

namespace MxTests
{
  public class TestRunnerTests : HostTest
  {
    [Test]
    public void TestRunnerRunsTheChosenTestOfAFixtureAndPrintsItsOutcome()
    {
      string output = Run("TestRunner HostCommandLineTests HostCommandLineTests_TestBrabedorDotNetHashingFindsTheHashesCoincide");
      StringAssert.IsMatch(@"NameHash bytes and ContentHash\.NameHash bytes coincide\.\s+PASSED", output);
      // A parameterised test's suite, chosen by its entry, runs its cases.
      output = Run("TestRunner HostCommandLineTests HostCommandLineTests_TestMXDebugSetsTheChosenOptionAndRefusesUnknownNumberssuite");
      StringAssert.IsMatch(@"Option number 19 is unknown\.\s+PASSED", output);
      Assert.That(RhinoDoc.ActiveDoc, Is.SameAs(Doc));
    }
  }
}
