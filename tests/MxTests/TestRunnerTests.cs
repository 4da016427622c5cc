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
      Assert.That(RhinoDoc.ActiveDoc, Is.SameAs(Doc));
    }
  }
}
