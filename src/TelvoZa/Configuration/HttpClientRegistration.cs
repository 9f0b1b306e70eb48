using Microsoft.Extensions.DependencyInjection;

namespace TelvoZa.Configuration;

public static class HttpClientRegistration
{
    /// <summary>The named client every service asks the factory for.</summary>
    public const string ClientName = "launcher";

    public static IServiceCollection AddHttpClient(IServiceCollection services)
    {
        services.AddHttpClient(ClientName);
        return services;
    }
}
