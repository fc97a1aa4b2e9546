/*
 * Routes Microsoft.Extensions.Logging output to Serilog alone by replacing any previously
 * registered logging providers.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Serilog;

namespace GALREVAN.Framework.Logging
{
    public static class ServiceConfigurationExtensions
    {
        public static IServiceCollection RegisterLoggingComponents
        (
            this IServiceCollection services,
            IConfiguration configuration
        )
        {
            services.AddLogging(loggingBuilder =>
            {
                // Clearing first keeps earlier providers from writing each message a second time;
                // dispose: true lets the provider dispose Serilog's static logger along with
                // itself.
                loggingBuilder
                    .ClearProviders()
                    .AddSerilog(dispose: true);
            });
            // Returns the same collection so registrations can be chained.
            return services;
        }
    }
}
