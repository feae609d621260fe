/*
 * Checks the MongoDB, Cosmos DB and RabbitMQ hooks by passing real driver objects as hook
 * arguments. These are a wire-protocol command built by reflection, a Cosmos client context and a
 * live RabbitMQ channel. The backend name and query the entry hook fills in are asserted straight
 * from the tuple Stub.Enter returns, and the event lines are checked afterwards. Each test builds
 * its driver objects before Stub.Reset and StartFlow, so only the hooked calls write to the events
 * file.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Serializers;
using MongoDB.Driver;
using MongoDB.Driver.Core.WireProtocol.Messages.Encoders;
using RabbitMQ.Client;
using Xunit;

public class NoSqlTests
{
    /// <summary>
    /// These match ids 60 (CommandWireProtocol`1.ExecuteAsync) and 61
    /// (ClientContextCore.ProcessResourceOperationStreamAsync) in the Stub table.
    /// </summary>
    private const long Mongo = 60, Cosmos = 61;

    // The driver's wire-protocol command, as the instrumented ExecuteAsync receives it.
    private static object Command(string database, BsonDocument command)
    {
        // The protocol type is not public, so it is found by name in the driver assembly and
        // closed over BsonDocument.
        Type type = typeof(MongoDB.Driver.Core.Clusters.ICluster).Assembly.GetType("MongoDB.Driver.Core.WireProtocol.CommandWireProtocol`1").MakeGenericType(typeof(BsonDocument));
        // The six arguments must match a constructor of the closed type, or CreateInstance throws
        // MissingMethodException.
        return Activator.CreateInstance(type, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null,
            new object[] { new DatabaseNamespace(database), command, false, BsonDocumentSerializer.Instance, new MessageEncoderSettings(), null }, null);
    }

    [Fact]
    public async Task MongoOperationsReportCollectionOperationAndBackend()
    {
        var client = new MongoClient("mongodb://mongo1:27017");
        // The server description comes from the connection string, and its mongo1 and 27017 appear
        // in the expected backend.
        object server = client.Cluster.Description.Servers[0];
        // The first element names the operation and the collection, so a find on orders becomes
        // the query orders_FIND.
        object find = Command("shop", new BsonDocument("find", "orders"));
        object insert = Command("shop", new BsonDocument("insert", "carts"));
        Stub.Reset();
        HostingContext flow = Stub.StartFlow();

        // An incomplete task as the return value lets the exit report async=1 now and the
        // completion reports, with async=2, later.
        var completion = new TaskCompletionSource<BsonDocument>();
        var entry = Stub.Enter(Mongo, find, server);
        Stub.Exit(Mongo, find, server, completion.Task, entry);
        var insertEntry = Stub.Enter(Mongo, insert, server);
        // A BsonDocument instead of a Task is a result that is already complete.
        Stub.Exit(Mongo, insert, server, new BsonDocument("ok", 1), insertEntry);
        // A handshake command on admin must not be reported, which the assertion on ISMASTER
        // checks.
        Stub.Enter(Mongo, Command("admin", new BsonDocument("isMaster", 1)), server);
        // A null command is logged as an error in beginCalloutImp instead of reported.
        Stub.Enter(Mongo, null, server);
        // The pending task is completed and awaited before EndFlow, so the async=2 events fall
        // inside the flow.
        completion.SetResult(new BsonDocument());
        await completion.Task;
        Stub.EndFlow(flow);

        var events = Stub.Events();
        Assert.Equal("orders_FIND", entry.Query);
        // The backend has 11 pipe-separated fields, with host, port, database and the MongoDB type
        // in fields 2, 3, 5 and 6.
        Assert.Equal("NA|mongo1|27017|NA|shop|MongoDB|NA|NA|NA|NA|NA", entry.BackendName);
        // The command object's hash code identifies the call in both its entry and completion
        // events.
        Assert.Contains(events, e => e.StartsWith("SendToNDC ") && e.Contains("event=0 url=orders_FIND ") && e.Contains("backend=NA|mongo1|27017|NA|shop|MongoDB") && e.Contains("hash=" + find.GetHashCode()));
        Assert.Contains(events, e => e.StartsWith("SendToNDCCore") && e.Contains("event=1 url=NA|mongo1|27017") && e.Contains("async=1"));
        Assert.Contains(events, e => e.StartsWith("SendToNDCCore") && e.Contains("event=0 url=orders_FIND ") && e.Contains("async=2"));
        // The completion event carries the start time that the entry hook was given.
        Assert.Contains(events, e => e.StartsWith("SendToNDCCore") && e.Contains("event=1 url=NA|mongo1|27017") && e.Contains($"start={entry.Start} hash={find.GetHashCode()} async=2"));
        Assert.Contains(events, e => e.StartsWith("SendToNDC ") && e.Contains("event=0 url=carts_INSERT "));
        Assert.DoesNotContain(events, e => e.Contains("ISMASTER"));
        Assert.Contains(events, e => e.StartsWith("Log level=0") && e.Contains("[Mongo] Unexpected error in beginCalloutImp"));
    }

    [Fact]
    public void CosmosOperationsReportContainerOperationAndBackend()
    {
        // The expected backend's acct.documents.azure.com and 443 come from AccountEndpoint. The
        // client is only built here.
        var client = new Microsoft.Azure.Cosmos.CosmosClient("AccountEndpoint=https://acct.documents.azure.com:443/;AccountKey=" + Convert.ToBase64String(new byte[64]) + ";");
        // ClientContext is not public and is read by reflection; it is the hooked method's this
        // argument.
        object context = client.GetType().GetProperty("ClientContext", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(client);
        // Parameters 1 and 2 have the resource-type and operation-type enum types, which the enum
        // values below are parsed from.
        ParameterInfo[] parameters = context.GetType().GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).First(m => m.Name == "ProcessResourceOperationStreamAsync").GetParameters();
        object read = Enum.Parse(parameters[2].ParameterType, "Read");
        object upsert = Enum.Parse(parameters[2].ParameterType, "Upsert");
        object document = Enum.Parse(parameters[1].ParameterType, "Document");
        Stub.Reset();
        HostingContext flow = Stub.StartFlow();

        // The path gives the database (shop) and container (orders), so a Read yields orders_READ.
        var entry = Stub.Enter(Cosmos, context, "dbs/shop/colls/orders/docs/7", document, read);
        // Exit takes args3 before args2 in its parameters, so read here is passed as args3 and
        // args2 stays null.
        Stub.Exit(Cosmos, context, "dbs/shop/colls/orders/docs/7", null, entry, read);
        var second = Stub.Enter(Cosmos, context, "dbs/crm/colls/people", document, upsert);
        // A path with no container is not reported, which is why only two SendToNDC lines are
        // expected.
        Stub.Enter(Cosmos, context, "dbs/crm", document, read);
        Stub.EndFlow(flow);

        var events = Stub.Events();
        Assert.Equal("NA|acct.documents.azure.com|443|NA|shop|CosmosDB|NA|NA|NA|NA|NA", entry.BackendName);
        Assert.Contains(events, e => e.StartsWith("SendToNDC ") && e.Contains("event=0 url=orders_READ ") && e.Contains("backend=NA|acct.documents.azure.com|443|NA|shop|CosmosDB"));
        Assert.Contains(events, e => e.StartsWith("SendToNDCCore") && e.Contains("event=1") && e.Contains("ClientContextCore"));
        Assert.Contains(events, e => e.StartsWith("SendToNDC ") && e.Contains("event=0 url=people_UPSERT ") && e.Contains("|crm|CosmosDB"));
        Assert.Equal(2, events.Count(e => e.StartsWith("SendToNDC ") && e.Contains("ClientContextCore")));
    }

    [Fact]
    public void RabbitMqPublishAndConsumeReportTheBroker()
    {
        // A broker on this machine (.ci/run starts one); the hooked ModelBase is the channel itself.
        var factory = new RabbitMQ.Client.ConnectionFactory { HostName = "127.0.0.1", AutomaticRecoveryEnabled = false };
        // No port is set on the factory, so it uses the default AMQP port 5672 seen in the
        // expected backend.
        using var connection = factory.CreateConnection();
        using var channel = connection.CreateModel();
        // The broker names the queue, and that name is used as the routing key below.
        string queue = channel.QueueDeclare().QueueName;
        Stub.Reset();
        HostingContext flow = Stub.StartFlow();

        // The arguments are the channel, then exchange "" and routing key.
        var publish = Stub.Enter(70, channel, "", queue);
        channel.BasicPublish("", queue, null, System.Text.Encoding.UTF8.GetBytes("order 7"));
        // In Exit's positional order this passes null as args3 and the queue as args2, which
        // mirrors the entry's args2.
        Stub.Exit(70, channel, "", null, publish, null, queue);
        var consume = Stub.Enter(71, channel, queue);
        string tag = channel.BasicConsume(queue, true, new RabbitMQ.Client.Events.EventingBasicConsumer(channel));
        // The consumer tag BasicConsume returned is given to the exit as its return value.
        Stub.Exit(71, channel, queue, tag, consume);
        // A null channel makes the hook log a null-reference error instead of reporting.
        Stub.Enter(70, null, "", queue);
        Stub.EndFlow(flow);

        var events = Stub.Events();
        Assert.Equal("amqp|127.0.0.1|5672|NA|NA|NA|NA|NA|NA|NA|NA", publish.BackendName);
        // Two header requests carrying the broker's backend are expected in this flow.
        Assert.Equal(2, events.Count(e => e.StartsWith("getCallOutInfoHeader") && e.Contains("backend=amqp|127.0.0.1|5672|")));
        Assert.Contains(events, e => e.StartsWith("SendToNDC ") && e.Contains("ModelBase.BasicPublish") && e.Contains("backend=amqp|127.0.0.1|5672|"));
        Assert.Contains(events, e => e.StartsWith("SendToNDCCore") && e.Contains("ModelBase.BasicPublish") && e.Contains("event=1 url=amqp|127.0.0.1|5672|"));
        Assert.Contains(events, e => e.StartsWith("SendToNDCCore") && e.Contains("ModelBase.BasicConsume") && e.Contains("event=1 url=amqp|127.0.0.1|5672|"));
        Assert.Contains(events, e => e.StartsWith("Log level=0") && e.Contains("Object reference not set"));
    }
}
