using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using static PririDex.Server.Tests.TestDatabase;

namespace PririDex.Server.Tests;

/// <summary>
/// The server (Program) started as its own process from this build, in <c>root</c>: AppPath is <c>root/app</c>,
/// whose Exec folder is the server project's (the ClientCore helper as the build placed it, and the shipped
/// templates); key and resource stores are fresh folders; the database is <c>connection</c>.
/// </summary>
internal static class TestServer
{
    internal static Process Start(DirectoryInfo root, string connection, out string url)
    {
        Directory.CreateDirectory(Path.Combine(root.FullName, "app"));
        Directory.CreateSymbolicLink(Path.Combine(root.FullName, "app", "Exec"), Path.Combine(ServerFolder, "Exec"));
        url = "http://127.0.0.1:" + FreePort();
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = root.FullName, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string argument in new[] { Path.Combine(AppContext.BaseDirectory, "PririDex.Server.WebApi.dll"), "--urls", url,
            "--KeyStore", root.CreateSubdirectory("keys").FullName, "--SeltavanConfiguration:ResourceStore", root.CreateSubdirectory("res").FullName,
            "--SeltavanConfiguration:AppPath", Path.Combine(root.FullName, "app"), "--SeltavanConfiguration:ConnectionString", connection })
        {
            start.ArgumentList.Add(argument);
        }
        Process process = Process.Start(start)!;
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}
