// Stand-in for the POS web back end: not the real server. Start it with
// dotnet run --project stubs/PosServer -- --urls http://127.0.0.1:5080
PosServer.PosServerApp.Build(args).Run();
