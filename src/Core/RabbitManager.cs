/*
 * Owns one broker connection and four channels on it: one for consuming the sync queue and three
 * for publishing to the directory, sync-proxy and log-puller queues. The constructor retries until
 * a connection exists. It then declares on each channel the shared direct exchange, that channel's
 * durable queue and the binding by routing key. Finally it attaches an event consumer to the read
 * channel. Consuming itself starts elsewhere, through BasicConsume. Publish sends UTF-8 text to
 * the configured exchange on whichever channel it is given.
 */
namespace SyncAD.Core
{
    using System;
    using System.Text;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using RabbitMQ.Client;
    using RabbitMQ.Client.Events;
    using RabbitMQ.Client.Exceptions;

    internal class RabbitManager
    {
        private readonly ConfigManager cm;

        /// <summary>
        /// consumerSyncEntraId is bound to this channel, and ReaderSyncConfiguration starts
        /// consuming on it.
        /// </summary>
        public IModel readChannelSyncEntraId;

        public IModel publishChannelDirectory;

        public IModel publishChannelSyncProxy;

        public IModel publishChannelLogPuller;

        private readonly IConnection connection;

        public EventingBasicConsumer consumerSyncEntraId;

        public RabbitManager(ConfigManager cm)
        {
            this.cm = cm;

            cm.logger.Log("INFO", "Open Rabbit Connection", 0);

            // RabbitConfigConnection returns null only when the broker is unreachable, so this
            // loops with no delay until the broker answers; any other connection error is rethrown
            // and ends construction.
            while (this.connection == null)
            {
                this.connection = this.RabbitConfigConnection();
            }

            this.readChannelSyncEntraId = this.connection.CreateModel();
            this.publishChannelDirectory = this.connection.CreateModel();
            this.publishChannelSyncProxy = this.connection.CreateModel();
            this.publishChannelLogPuller = this.connection.CreateModel();

            this.RabbitConfigChannel(this.readChannelSyncEntraId, cm.MQ_EXCHANGE_NAME, cm.MQ_SYNCENTRAID_QUEUE_NAME, cm.MQ_SYNCENTRAID_ROUTING_KEY);
            this.RabbitConfigChannel(this.publishChannelDirectory, cm.MQ_EXCHANGE_NAME, cm.MQ_DIRECTORY_QUEUE_NAME, cm.MQ_DIRECTORY_ROUTING_KEY);
            this.RabbitConfigChannel(this.publishChannelSyncProxy, cm.MQ_EXCHANGE_NAME, cm.MQ_SYNCPROXY_QUEUE_NAME, cm.MQ_SYNCPROXY_ROUTING_KEY);
            this.RabbitConfigChannel(this.publishChannelLogPuller, cm.MQ_EXCHANGE_NAME, cm.MQ_LOGPULLER_QUEUE_NAME, cm.MQ_LOGPULLER_ROUTING_KEY);

            this.consumerSyncEntraId = new EventingBasicConsumer(this.readChannelSyncEntraId);
        }

        public IConnection RabbitConfigConnection()
        {
            cm.logger.Log("DEBUG", "RabbitConfigConnection start", 0);
            try
            {
                ConnectionFactory factory = new ConnectionFactory();

                // LOCAL sets host, port, virtual host and credentials one by one; REMOTE puts the
                // same values into an amqps URI with the root path; any other value leaves the
                // factory's defaults. MQ_PORT must parse as an integer under LOCAL.
                if (cm.MQ_AUTH_TYPE == "LOCAL")
                {
                    factory.UserName = cm.MQ_USERNAME;
                    factory.Password = cm.MQ_PASSWORD;
                    factory.VirtualHost = cm.MQ_VIRTUALHOST;
                    factory.HostName = cm.MQ_HOSTNAME;
                    factory.Port = int.Parse(cm.MQ_PORT);
                }
                else if (cm.MQ_AUTH_TYPE == "REMOTE")
                {
                    factory.Uri = new Uri("amqps://" + cm.MQ_USERNAME + ":" + cm.MQ_PASSWORD + "@" + cm.MQ_HOSTNAME + ":" + cm.MQ_PORT + "/");
                }

                var connection = factory.CreateConnection();

                cm.logger.Log("DEBUG", "RabbitMQ CONNECTION initialized", 0);
                return connection;
            }
            catch (BrokerUnreachableException bue)
            {
                cm.logger.Log("ERROR", "RabbitMQ connection BrokerUnreachableException: " + bue, 0);
                return null;
            }
            catch (Exception e)
            {
                cm.logger.Log("ERROR", "RabbitMQ connection config : " + e, 0);
                throw;
            }
        }

        private void RabbitConfigChannel(IModel channel, string exchangeName, string queueName, string routingKey)
        {
            cm.logger.Log("DEBUG", "RabbitConfigChannel start -> exchange: " + exchangeName + ", queue: " + queueName + ", routingKey: " + routingKey, 0);

            try
            {
                // Declaring is repeatable as long as the properties match existing objects: a
                // durable, non-auto-deleted direct exchange and a durable, non-exclusive,
                // non-auto-deleted queue; if the properties differ, the broker raises a channel
                // error.
                channel.ExchangeDeclare(exchangeName, "direct", true, false, null);

                channel.QueueDeclare(queueName, true, false, false, null);

                channel.QueueBind(queueName, exchangeName, routingKey, null);

                cm.logger.Log("DEBUG", "RabbitMQ CHANNEL initialized", 0);
            }
            catch (Exception e)
            {
                cm.logger.Log("ERROR", "RabbitMQ channel config : " + e, 0);
                // The cause is only logged; the caller receives a bare Exception, which here
                // aborts the constructor.
                throw new Exception();
            }
        }

        public void Publish(string message, string routingKey, IModel channel)
        {
            var messageBodyBytes = Encoding.UTF8.GetBytes(message);

            // Null properties mean the message is published with default basic properties.
            channel.BasicPublish(cm.MQ_EXCHANGE_NAME, routingKey, null, messageBodyBytes);
        }

        public void CloseRabbitConnection()
        {
            try
            {
                // Closing the connection also closes the four channels opened on it.
                this.connection.Close();
                cm.logger.Log("DEBUG", "RabbitMQ connection Close", 0);
            }
            catch (Exception e)
            {
                cm.logger.Log("ERROR", "RabbitMQ close reader: " + e, 0);
            }
        }
    }
}
