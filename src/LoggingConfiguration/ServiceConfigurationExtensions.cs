/*
 * Adds logging to the service collection with Serilog as its only provider and returns the
 * collection for chaining.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Serilog;

namespace GALREVAN.Framework.LoggingConfiguration {
    /// <summary>
    /// Extension methods for registering the logging components.
    /// </summary>
    public static class ServiceConfigurationExtensions {
        public static  IServiceCollection RegisterLoggingComponents(this IServiceCollection services, IConfiguration configuration) {
            services.AddLogging(loggingBuilder =>
            {
                loggingBuilder.ClearProviders(); // remove standard logging providers
                // Passing null makes AddSerilog use the static Serilog logger, and true disposes
                // that logger when the provider is disposed.
                loggingBuilder.AddSerilog(null, true);
            });
            return services;
        }
    }
}
