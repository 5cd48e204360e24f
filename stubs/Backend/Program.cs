// Stand-in for the Garvibex Web backend (not the real server): starts BackendStandIn with the
// settings file named by --settings, else backend.json beside the program.
await Garvibex.Converter.Backend.BackendStandIn.Create(args).RunAsync();
