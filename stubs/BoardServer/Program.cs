// A stand-in for the Board server: start it with
//   dotnet run --project stubs/BoardServer -- --urls http://127.0.0.1:5080
using IXRAREL.Board.Stubs.BoardServer;

BoardServerHost.Build(args).Run();
