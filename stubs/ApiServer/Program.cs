// STAND-IN: the booth's cloud server (App.ApiBaseUrl) can't be had, so this small ASP.NET Core
// server answers the routes the client calls. Start it with
//   dotnet run --project stubs/ApiServer -- [url] [--Release:Installer=<file> --Release:Version=<version>]
// (url defaults to http://localhost:5080; the release is described in AccountRoutes.cs)
using PhotoBoothClient.Stubs.ApiServer;

var url = args.FirstOrDefault(arg => !arg.StartsWith("--")) ?? "http://localhost:5080";
StandInServer.Build(url, args).Run();
