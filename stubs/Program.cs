// Starts the stand-ins for the outside servers (see StubServer): dotnet run --project stubs -- --urls http://127.0.0.1:5080
using PririVel.Stubs;

await StubServer.Build(args).RunAsync();
