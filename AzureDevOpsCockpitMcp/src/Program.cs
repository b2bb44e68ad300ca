using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace AzureDevOpsCockpit.Mcp;

public static class Program
{
    public static async Task Main(string[] args)
    {
        var builder = Host.CreateApplicationBuilder(args);
        // Standard output carries the MCP protocol alone, so every console log goes to standard error.
        builder.Logging.AddConsole(o => o.LogToStandardErrorThreshold = LogLevel.Trace);
        AddCockpitMcpServer(builder.Services, new AdoContext()).WithStdioServerTransport();
        await builder.Build().RunAsync();
    }

    /// <summary>The server's tools, prompts and context; the tests register the server through this too.</summary>
    public static IMcpServerBuilder AddCockpitMcpServer(IServiceCollection services, AdoContext context)
    {
        services.AddSingleton(context);
        return services.AddMcpServer()
            .WithToolsFromAssembly(typeof(Program).Assembly)
            .WithPromptsFromAssembly(typeof(Program).Assembly);
    }
}
