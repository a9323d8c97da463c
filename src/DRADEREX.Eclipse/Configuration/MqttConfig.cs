/*
 * Settings for the server's MQTT connection: the broker host, port, credentials, client id, QoS
 * level and TLS, plus an embedded broker that is on by default with authentication off. Server is
 * nullable, so a missing MQTT section leaves it null instead of filling in defaults.
 */
namespace DRADEREX.Eclipse.Configuration;

public class DemoMqttConfig
{
    public DemoMqttServerConfig? Server { get; set; }
}

public class DemoMqttServerConfig
{
    public bool Enabled { get; set; } = true;
    public string BrokerHost { get; set; } = "localhost";
    public int BrokerPort { get; set; } = 1883;
    public string? Username { get; set; }
    public string? Password { get; set; }
    public string ClientId { get; set; } = "eclipse-server";
    public int DefaultQosLevel { get; set; } = 1;
    public bool UseTls { get; set; } = false;
    public bool UseEmbeddedBroker { get; set; } = true;
    /// <summary>
    /// Both BrokerPort and EmbeddedBrokerPort default to 1883, the standard MQTT port without TLS.
    /// </summary>
    public int EmbeddedBrokerPort { get; set; } = 1883;
    public string EmbeddedBrokerUsername { get; set; } = "admin";
    public bool EmbeddedBrokerRequireAuth { get; set; } = false;
    public string? EmbeddedBrokerPassword { get; set; }

    public string EmbeddedBrokerDeviceUsername { get; set; } = "device";

    public string? EmbeddedBrokerDevicePassword { get; set; }
}
