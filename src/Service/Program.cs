/*
 * The service's start: a Windows service when the service manager starts it, a console program
 * otherwise. It owns one TunnelController and serves the control pipe until it is stopped. The
 * setting WireGuardDir (e.g. --WireGuardDir=stubs/wireguard) points at WireGuard's programs.
 */
using GaltaRex.Client.Service;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

var builder = Host.CreateApplicationBuilder(args);
builder.Services.AddWindowsService(options => options.ServiceName = "GaltaRex");
var server = new PipeServer(new TunnelController(builder.Configuration["WireGuardDir"]));
builder.Services.AddHostedService(_ => new PipeHost(server));
builder.Build().Run();

sealed class PipeHost(PipeServer server) : BackgroundService
{
    protected override Task ExecuteAsync(CancellationToken stoppingToken) => server.RunAsync(stoppingToken);
}
