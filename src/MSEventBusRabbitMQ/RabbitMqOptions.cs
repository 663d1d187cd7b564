/*
 * Holds the connection, exchange, queue and retry settings for the RabbitMQ event bus. The version
 * flags are derived from the queue and exchange names rather than from Version. GetDeadOptions
 * derives settings for a v3 queue's ".dead" companion, and Update copies one instance's settings
 * into another.
 */
using System.ComponentModel.DataAnnotations;
using System.Net.Sockets;

namespace BuildingBlocks.MSEventBusRabbitMQ;

public class RabbitMQOptions
{
    public string VirtualHost { get; set; } = "/";

    public string HostName { get; set; } = "localhost";

    public int Port { get; set; } = 5672;

    public string UserName { get; set; } = "guest";

    public string Password { get; set; } = "guest";

    public bool UseAutomaticRecovery { get; set; } = true;

    /// <summary>
    /// Left null until set; the registration code fills these before the options are used.
    /// </summary>
    public string QueueName { get; set; } = null!;
    public string BrokerName { get; set; } = null!;

    public string ExchangeType { get; set; } = null!;

    public IDictionary<string, object?> ExchangeArguments { get; set; } = null!;

    public IDictionary<string, object?> QueueArguments { get; set; } = null!;

    public int RetryCount { get; set; } = 5;
    public int RetryBaseDelaySeconds { get; set; } = 2;
    public int Version { get; set; } = 0;

    public bool IsDeadQueue => !string.IsNullOrEmpty(QueueName) && QueueName.EndsWith(".dead");

    /// <summary>
    /// A dead queue always counts as v2, so options from GetDeadOptions report IsVersion3 false,
    /// and calling GetDeadOptions on them throws.
    /// </summary>
    public bool IsVersion2 => this.IsDeadQueue || this.BrokerName == "lordezo_event_bus2";

    public bool IsVersion3 => !this.IsVersion2;

    internal RabbitMQOptions GetDeadOptions()
    {
        var opts = this;
        if (!this.IsVersion3)
            throw new Exception("Dead only for v3");

        // Connection and retry values are copied; the argument dictionaries are new and empty, so
        // the dead queue gets no quorum or dead-letter arguments.
        return new RabbitMQOptions
        {
            BrokerName = opts.BrokerName,
            ExchangeArguments = new Dictionary<string, object?>(),
            ExchangeType = opts.ExchangeType,
            HostName = opts.HostName,
            Password = opts.Password,
            Port = opts.Port,
            QueueArguments = new Dictionary<string, object?>(),
            QueueName = opts.QueueName + ".dead",
            RetryBaseDelaySeconds = opts.RetryBaseDelaySeconds,
            RetryCount = opts.RetryCount,
            UseAutomaticRecovery = opts.UseAutomaticRecovery,
            UserName = opts.UserName,
            Version = opts.Version,
            VirtualHost = opts.VirtualHost,
        };
    }

    internal string GetInboxQueueId()
    {
        // Stripping ".dead" gives a queue and its dead queue the same id: "v3_orders.dead" and
        // "v3_orders" both give "bb-ie-inbox_v3_orders".
        return "bb-ie-inbox_" + this.QueueName.Replace(".dead", "");
    }

    internal void Update(RabbitMQOptions options)
    {
        BrokerName = options.BrokerName;
        // Dictionaries are assigned by reference, so both instances then share the same argument
        // maps.
        ExchangeArguments = options.ExchangeArguments;
        ExchangeType = options.ExchangeType;
        HostName = options.HostName;
        Password = options.Password;
        Port = options.Port;
        QueueArguments = options.QueueArguments;
        QueueName = options.QueueName;
        RetryBaseDelaySeconds = options.RetryBaseDelaySeconds;
        RetryCount = options.RetryCount;
        UseAutomaticRecovery = options.UseAutomaticRecovery;
        UserName = options.UserName;
        Version = options.Version;
        VirtualHost = options.VirtualHost;
    }
}
