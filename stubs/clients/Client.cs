/*
 * Stand-in for the store clients (Steam, the Epic launcher, Battle.net, the Xbox app) and the
 * NordaDex installer: stubs/setup.sh copies it under each client's name. It appends its own file
 * name and its arguments as one line to launches.log beside itself and exits.
 */
using System;
using System.IO;
using System.Reflection;

internal static class Client
{
    private static void Main(string[] args)
    {
        var path = Assembly.GetEntryAssembly().Location;
        File.AppendAllText(Path.Combine(Path.GetDirectoryName(path), "launches.log"), Path.GetFileName(path) + " " + string.Join(" ", args) + Environment.NewLine);
    }
}
