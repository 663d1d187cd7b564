/*
 * RabbitMQ event bus service with no members of its own: it hands its logger, service provider and
 * options to the base, passing null as the third base argument.
 */
using BuildingBlocks.Web;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace BuildingBlocks.MSEventBusRabbitMQ;

class DefaultEventBusRabbitMqService : AbstractRabbitMqService
{
    /// <summary>
    /// The options come in nullable: the scoped registration resolves the singleton options, while
    /// the dead consumer calls this constructor directly with a derived dead-queue copy.
    /// </summary>
    public DefaultEventBusRabbitMqService(
        ILogger<DefaultEventBusRabbitMqService> logger,
        IServiceProvider serviceProvider,
        RabbitMQOptions? rabbitMQOptions,
        IOptionsMonitor<AppOptions> appOptions
    )
        : base(logger, serviceProvider, null, rabbitMQOptions, appOptions) { }
}
