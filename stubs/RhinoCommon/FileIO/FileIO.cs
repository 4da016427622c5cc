// Stand-in for RhinoCommon's text log and hashes: the log writes to the command line, and the
// hashes hand on to .NET's SHA-1.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Rhino.FileIO
{
  public class TextLog : IDisposable
  {
    readonly bool m_to_command_line;
    readonly StringBuilder m_text = new StringBuilder();

    public TextLog() { }

    TextLog(bool toCommandLine)
    {
      m_to_command_line = toCommandLine;
    }

    /// <summary>A log whose lines go to the command line.</summary>
    public static TextLog NewCommandLine() => new TextLog(true);

    public void Print(string text)
    {
      if (m_to_command_line)
        RhinoApp.Write(text);
      else
        lock (m_text)
          m_text.Append(text);
    }

    public void PrintLine(string text) => Print(text + Environment.NewLine);

    public override string ToString()
    {
      lock (m_text)
        return m_text.ToString();
    }

    public void Dispose() { }
  }

  /// <summary>The SHA-1 hash that OpenNURBS computes, here .NET's own.</summary>
  public class SHA1OpenNURBS : HashAlgorithm
  {
    readonly SHA1 m_sha1 = SHA1.Create();

    public override void Initialize() => m_sha1.Initialize();

    protected override void HashCore(byte[] array, int ibStart, int cbSize) => m_sha1.TransformBlock(array, ibStart, cbSize, null, 0);

    protected override byte[] HashFinal()
    {
      m_sha1.TransformFinalBlock(new byte[0], 0, 0);
      byte[] hash = m_sha1.Hash;
      m_sha1.Initialize();
      return hash;
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing)
        m_sha1.Dispose();
      base.Dispose(disposing);
    }
  }

  /// <summary>The hash of a file name: SHA-1 of the full path, upper case, in UTF-8.</summary>
  public class NameHash
  {
    NameHash(byte[] sha1Hash)
    {
      Sha1Hash = sha1Hash;
    }

    public byte[] Sha1Hash { get; }

    public static NameHash CreateFilePathHash(string path)
    {
      using (var sha = SHA1.Create())
        return new NameHash(sha.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(path).ToUpperInvariant())));
    }
  }

  /// <summary>The hash of a file's content and of its name.</summary>
  public class ContentHash
  {
    ContentHash(byte[] contentHash, byte[] nameHash)
    {
      Sha1ContentHash = contentHash;
      Sha1NameHash = nameHash;
    }

    public byte[] Sha1ContentHash { get; }
    public byte[] Sha1NameHash { get; }

    public static ContentHash CreateFromFile(string path)
    {
      using (var sha = SHA1.Create())
      {
        byte[] content = sha.ComputeHash(File.ReadAllBytes(path));
        return new ContentHash(content, NameHash.CreateFilePathHash(path).Sha1Hash);
      }
    }
  }
}
