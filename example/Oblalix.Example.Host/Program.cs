/*
 * Entry point: sets up Serilog, builds and initializes the ABP application for the example module,
 * then adds middleware and runs.
 */
using Oblalix.Example.Host;
using Oblalix.Shared.Hosting.AspNetCore;
using Volo.Abp;

SerilogConfigurationHelper.Configure("Oblalix.Example.Host");

var app = await ApplicationBuilderHelper.BuildApplicationAsync<ExampleHostModule>(args);
var abpApplication = app.Services.GetRequiredService<IAbpApplicationWithExternalServiceProvider>();
await abpApplication.InitializeAsync(app.Services);
app.Lifetime.ApplicationStopping.Register(() => abpApplication.Shutdown());

// Runs first so that request logging and the later steps see the forwarded scheme and host.
app.UseForwardedHeaders();
app.UseRequestLogging();
app.UseRequestLocalization();
app.UseCors();
app.UseSwagger();
app.MapControllers();

await app.RunAsync();
