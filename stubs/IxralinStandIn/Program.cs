// Stand-in for the project's "ixralin" server function (not the real server): a loopback HTTP
// server for tests and local runs. Start it with
//   dotnet run --project stubs/IxralinStandIn -- --urls http://127.0.0.1:5199 --seed "$PWD/stubs/IxralinStandIn/seed.json"
// and point the overlay's supabase_url at http://127.0.0.1:5199.
await Ixralin.StandIn.StandInServer.Create(args).RunAsync();
