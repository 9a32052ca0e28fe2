/*
 * Entry point: builds the shared host composition and runs it until shutdown.
 */
using Microsoft.Extensions.Hosting;
using PririVel.Host;

await PririVelHost.Build(args).RunAsync();
