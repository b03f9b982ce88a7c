using GaltaRex.ApiStub;
using Microsoft.AspNetCore.Builder;

namespace GaltaRex.Tests;

/// <summary>The API stand-in, started in-process on a free loopback port.</summary>
public sealed class ApiStubFixture : IAsyncLifetime
{
    private readonly WebApplication _app = ApiStub.ApiStub.Create(["--urls", "http://127.0.0.1:0"]);

    public string Url => _app.Urls.First();

    public Task InitializeAsync() => _app.StartAsync();

    public Task DisposeAsync() => _app.DisposeAsync().AsTask();

    /// <summary>Test-only: the billing stand-in answers unpaid, so tests make an account paid here.</summary>
    public static void SetPaid(string accountId) => ApiStub.ApiStub.Accounts[accountId].PlanStatus = "active";
}
