/*
 * Hidden self-test that writes a fixed text to a temporary file and checks that several hashing
 * routes agree on it. The SHA1OpenNURBS hash is compared with ContentHash's content hash and with
 * .NET's SHA1Managed, and NameHash's path hash with ContentHash's name hash. Each mismatch is
 * printed and then thrown, so the first failing comparison ends the command, and the finally block
 * deletes the temp file either way.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Security.Cryptography;

namespace MeshCommands
{
  [CommandStyle(Style.Hidden)]
  public class TestBrabedorDotNetHashingCommand : Command
  {
    public override string EnglishName { get { return "TestBrabedorDotNetHashing"; } }
    
    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      // GetTempFileName creates an empty file with a unique name, which WriteAllText then
      // overwrites.
      var path = Path.GetTempFileName();
      var content = "This is a test file content. This content will be hashed.";
      // Encoding.UTF8 writes a byte order mark first, and every hasher below reads the same bytes
      // including it.
      File.WriteAllText(path, content, Encoding.UTF8);

      try
      {
        byte[] hash;
        using (var sha = new Rhino.FileIO.SHA1OpenNURBS())
          hash = sha.ComputeHash(File.ReadAllBytes(path));

        var contentHash = Rhino.FileIO.ContentHash.CreateFromFile(path);
        var contentHash_sha1contenthash = contentHash.Sha1ContentHash;
        var contentHash_sha1namehash = contentHash.Sha1NameHash;

        // SequenceEqual compares lengths and then bytes in order.
        if (contentHash_sha1contenthash.SequenceEqual(hash))
        {
          RhinoApp.WriteLine("Content hash bytes and OpenNURBS hasher bytes coincide.");
        }
        else
        {
          var problem = "Content hash bytes and OpenNURBS hasher bytes DO NOT coincide.";
          RhinoApp.WriteLine(problem);
          throw new ApplicationException(problem);
        }


        byte[] hash1;
        using (var sha = new SHA1Managed())
          hash1 = sha.ComputeHash(File.ReadAllBytes(path));

        if (hash1.SequenceEqual(hash))
        {
          RhinoApp.WriteLine(".Net hash bytes and OpenNURBS hasher bytes coincide.");
        }
        else
        {
          var problem = ".Net hash bytes and OpenNURBS hasher bytes DO NOT coincide.";
          RhinoApp.WriteLine(problem);
          throw new ApplicationException(problem);
        }



        // Hashes the same path that ContentHash.CreateFromFile was given.
        var namehash = Rhino.FileIO.NameHash.CreateFilePathHash(path);
        var namehash_sha1hash = namehash.Sha1Hash;
        if (namehash_sha1hash.SequenceEqual(contentHash_sha1namehash))
        {
          RhinoApp.WriteLine("NameHash bytes and ContentHash.NameHash bytes coincide.");
        }
        else
        {
          var problem = "NameHash bytes and ContentHash.NameHash bytes DO NOT coincide.";
          RhinoApp.WriteLine(problem);
          throw new ApplicationException(problem);
        }

        // Reached only when all three comparisons match.
        return Result.Success;
      }
      finally
      {
        File.Delete(path);
      }
    }
  }
}
