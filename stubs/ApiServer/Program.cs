// STAND-IN: the booth's cloud server (App.ApiBaseUrl) can't be had, so this small ASP.NET Core
// server answers the routes the client calls. Start it with
//   dotnet run --project stubs/ApiServer -- [url]        (default http://localhost:5080)
using PhotoBoothClient.Stubs.ApiServer;

var url = args.Length > 0 ? args[0] : "http://localhost:5080";
StandInServer.Build(url).Run();
