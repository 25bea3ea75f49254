/*
 * Defines the exception type the updater raises for script errors, optionally wrapping an
 * underlying cause.
 */
namespace Updater;

using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

using Path = System.IO.Path;

public class ScriptException : Exception
{
    public ScriptException(string msg) : base(msg)
    { }

    public ScriptException(string msg, Exception innerException) : base(msg, innerException)
    { }
}
