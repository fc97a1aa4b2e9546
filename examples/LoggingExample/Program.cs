/*
 * Runs a minimal web app whose logs all go through a global Serilog logger, which adds request
 * details from the current HTTP context and writes to the console. It then registers the context
 * accessor and logging components and maps one endpoint that logs.
 */
using GALREVAN.Framework.LoggingConfiguration;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Serilog;

// Set before the host is built, so its start-up lines come through Serilog too.
Log.Logger = new LoggerConfiguration()
    .Enrich.With(new HttpContextEnricher(new HttpContextAccessor()))
    .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj} {Properties:j}{NewLine}{Exception}")
    .CreateLogger();

WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
// The enricher was given its own HttpContextAccessor; because the accessor keeps the context in a
// static async-local, that instance still sees each request once this registration lets the host
// set it.
builder.Services.AddHttpContextAccessor();
builder.Services.RegisterLoggingComponents(builder.Configuration);

WebApplication app = builder.Build();
app.MapGet("/hello", (ILogger<Program> logger) => {
    logger.LogInformation("Saying hello");
    return "Hello";
});
app.Run();
