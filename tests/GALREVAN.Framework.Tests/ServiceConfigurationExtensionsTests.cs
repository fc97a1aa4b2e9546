/*
 * Puts both RegisterLoggingComponents versions through the same check. A Debug provider is added
 * first; after registration, only a Serilog provider may remain. A log call must reach the sink of
 * the global logger set just before. Disposing the container must then replace Log.Logger.
 */
using System;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Extensions.Logging;
using Xunit;

namespace GALREVAN.Framework.Tests {
    public class ServiceConfigurationExtensionsTests {
        [Fact]
        public void RegisterLoggingComponents_BothVersions_LogOnlyThroughSerilogAndCloseItOnDispose() {
            Func<IServiceCollection, IConfiguration, IServiceCollection>[] versions = {
                LoggingConfiguration.ServiceConfigurationExtensions.RegisterLoggingComponents,
                Logging.ServiceConfigurationExtensions.RegisterLoggingComponents
            };
            foreach (Func<IServiceCollection, IConfiguration, IServiceCollection> register in versions) {
                ListSink sink = new ListSink();
                Serilog.Core.Logger logger = new LoggerConfiguration().WriteTo.Sink(sink).CreateLogger();
                // Set before registration, so the Serilog provider writes into this pass's sink.
                Log.Logger = logger;
                IServiceCollection services = new ServiceCollection().AddLogging(builder => builder.AddDebug());
                ServiceProvider provider = register(services, new ConfigurationBuilder().Build()).BuildServiceProvider();

                Assert.IsType<SerilogLoggerProvider>(Assert.Single(provider.GetServices<ILoggerProvider>()));
                provider.GetRequiredService<ILogger<ServiceConfigurationExtensionsTests>>().LogInformation("hello {name}", "bob");
                provider.Dispose();

                // Single shows the event arrived once; RenderMessage quotes string arguments,
                // hence the escaped quotes.
                Assert.Equal("hello \"bob\"", Assert.Single(sink.Events).RenderMessage());
                // Disposal must have swapped this logger out of Log.Logger, so each pass starts
                // from its own logger.
                Assert.NotSame(logger, Log.Logger);
            }
        }
    }
}
