// Starts the stand-in for the release server, Beanstalk and the build-report endpoints (ReleaseServer.cs) on
// 127.0.0.1, over a folder of releases (stubs/make-releases.sh lays one down), until Ctrl+C:
//   dotnet run --project stubs/ReleaseServer -- <releases folder> <port>
using LongshotLauncher.Stubs;

if (args.Length != 2 || !int.TryParse(args[1], out var port))
{
    Console.Error.WriteLine("usage: ReleaseServer <releases folder> <port>");
    return 2;
}
await using var server = await ReleaseServer.StartAsync(args[0], port);
Console.WriteLine($"Serving {server.Root} on 127.0.0.1:{server.Port}. Start the launcher with:");
Console.WriteLine($"  LONGSHOT_LAUNCHER_SERVER=127.0.0.1:{server.Port} LONGSHOT_LAUNCHER_TRUST={server.TrustFile}");
Console.WriteLine($"Build and performance reports are kept in {server.ReportsFolder}.");
await server.WaitForShutdownAsync();
return 0;
