/*
 * Builds a generic host that runs NotificationWorker as a hosted background service, with Windows
 * service lifetime support, until shutdown.
 */
using SyncService;

var builder = Host.CreateApplicationBuilder(args);
builder.Services.AddWindowsService();
builder.Services.AddHostedService<NotificationWorker>();
builder.Build().Run();
