// Stand-in for the GaltaRex account API, for running and testing the client where the real one
// can't be had: `dotnet run --project stubs/Api -- --urls http://127.0.0.1:5080`.
GaltaRex.ApiStub.ApiStub.Create(args).Run();
