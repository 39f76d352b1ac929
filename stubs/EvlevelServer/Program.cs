// Stand-in for the Evlevel service, which can't be had here: in memory, seeded at start.
// Start it with: dotnet run --project stubs/EvlevelServer -- --urls http://127.0.0.1:5080
await Evlevel.Server.StandIn.Create(args).RunAsync();
