/*
 * Checks host test commands through the command line: a numbered debug option that is set and
 * reported, a setting that flips on each run, and a hashing check that writes a temporary file and
 * must remove it.
 */
using System.IO;
using System.Linq;
using NUnit.Framework;

namespace MxTests
{
  public class HostCommandLineTests : HostTest
  {
    [TestCase(19)]
    public void TestMXDebugSetsTheChosenOptionAndRefusesUnknownNumbers(int unknown)
    {
      // Option 3 is set to True and then back to False, so the debug setting ends as the test
      // found it.
      string output = Run("TestMXDebug 3 True");
      StringAssert.Contains("3: Dike (now Off)", output);
      StringAssert.Contains("Debug option 3/'Dike' was False and is now set to True.", output);
      StringAssert.Contains("3: Dike (now On)", Run("TestMXDebug 3 False"));
      StringAssert.Contains("Option number " + unknown + " is unknown.", Run("TestMXDebug " + unknown));
    }

    [Test]
    public void TestPrintMeshIntersectionErrorsFlipsTheSetting()
    {
      string first = Run("TestPrintMeshIntersectionErrors");
      // Two runs flip the setting twice, so it ends where it began and both messages appear, in
      // whichever order.
      string second = Run("TestPrintMeshIntersectionErrors");
      Assert.That(first + second, Does.Contain("are getting printed.").And.Contain("are silenced."));
    }

    [Test]
    public void TestBrabedorDotNetHashingFindsTheHashesCoincide()
    {
      // The files already in the temporary folder are noted, so that only files the command leaves
      // behind make the check fail.
      string[] before = Directory.GetFiles(Path.GetTempPath());
      string output = Run("TestBrabedorDotNetHashing");
      CollectionAssert.IsEmpty(Directory.GetFiles(Path.GetTempPath()).Except(before), "the hashed file is deleted");
      StringAssert.Contains("Content hash bytes and OpenNURBS hasher bytes coincide.", output);
      StringAssert.Contains(".Net hash bytes and OpenNURBS hasher bytes coincide.", output);
      StringAssert.Contains("NameHash bytes and ContentHash.NameHash bytes coincide.", output);
    }
  }
}
