/*
 * An abstraction that reads version data from the file at a given path.
 */
using System.Collections.Concurrent;
using Microsoft.Win32;
using CalraRex.Scanner.Core.Model;

namespace CalraRex.Scanner.Core.Platform;

public interface IVersionInfoReader
{
    VersionData Read(string path);
}
