/*
 * Checks what the database hooks report for each provider: the query text, the parameter list, the
 * backend name built from the connection string, and the completion report sent once a returned
 * task finishes. Command builds a command with one parameter, Run passes commands through
 * Stub.Enter and Stub.Exit, and AssertCommand matches the entry and exit lines. The last two tests
 * call the backend-name builders directly. A backend name is a pipe-separated list where NA marks
 * a field that was not found.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Xunit;
using Hooks = ILRewriteProfilerHelper.ProfilerHelper;

public class DatabaseTests
{
    /// <summary>
    /// Adds one parameter through the provider-neutral interface and returns the same command, so
    /// building and parameter setup fit in one expression.
    /// </summary>
    private static T Command<T>(T command, string parameterName, object value) where T : IDbCommand
    {
        IDbDataParameter parameter = command.CreateParameter();
        parameter.ParameterName = parameterName;
        parameter.Value = value;
        command.Parameters.Add(parameter);
        return command;
    }

    // Entry and exit of a synchronous command, then of an asynchronous one whose task completes
    // after the exit hook; a command of the same provider whose connection string is empty gets
    // the given backend name. Returns the events.
    private static System.Collections.Generic.List<string> Run(long syncId, IDbCommand syncCommand, long asyncId, IDbCommand asyncCommand, string emptyBackend = "NA|NA|NA|NA|NA|NA|NA|NA|NA|NA|NA")
    {
        // A command and a connection of the same provider types, made with their default
        // constructors, give a connection with no connection string for the empty case.
        var empty = (IDbCommand)Activator.CreateInstance(syncCommand.GetType());
        empty.CommandText = "select 0";
        empty.Connection = (IDbConnection)Activator.CreateInstance(syncCommand.Connection.GetType());
        Stub.Reset();
        HostingContext flow = Stub.StartFlow();
        // The default expected name is eleven NA fields; the Oracle test passes its own.
        Assert.Equal(emptyBackend, Stub.Enter(syncId, empty).BackendName);
        var entry = Stub.Enter(syncId, syncCommand);
        Stub.Exit(syncId, syncCommand, null, null, entry);
        var completion = new TaskCompletionSource<int>();
        var asyncEntry = Stub.Enter(asyncId, asyncCommand);
        // The task is still pending when the exit hook runs, so the completion report can only
        // follow from SetResult on the next line.
        Stub.Exit(asyncId, asyncCommand, null, completion.Task, asyncEntry);
        completion.SetResult(1);
        Stub.EndFlow(flow);
        return Stub.Events();
    }

    private static void AssertCommand(System.Collections.Generic.List<string> events, string method, string query, string parameters, string backend)
    {
        // The entry line carries the query in url, the parameters in param and the backend in
        // backend, each followed by a space so a longer value cannot match by prefix.
        Assert.Contains(events, e => e.StartsWith("SendToNDC ") && e.Contains(method) && e.Contains("url=" + query + " ") && e.Contains("param=" + parameters + " ") && e.Contains("backend=" + backend + " "));
        // The exit line carries the backend in its url field instead.
        Assert.Contains(events, e => e.StartsWith("SendToNDCCore") && e.Contains(method) && e.Contains("event=1") && e.Contains("url=" + backend + " "));
    }

    [Fact]
    public void SqlServerCommandsReportBackendQueryParametersAndAsyncCompletion()
    {
        // The parameter's value is DBNull.Value, which the report below must show as "@n=NULL".
        var sync = Command(new System.Data.SqlClient.SqlCommand("update stock set n = @n", new System.Data.SqlClient.SqlConnection("Data Source=.;Initial Catalog=stock")), "@n", DBNull.Value);
        var async = Command(new Microsoft.Data.SqlClient.SqlCommand("select * from orders where id = @id", new Microsoft.Data.SqlClient.SqlConnection("Server=tcp:db1,1433;Database=shop")), "@id", 7);

        var events = Run(12, sync, 11, async);

        // "Data Source=." resolves the host to the machine name, and Initial Catalog fills the
        // fifth field: NA|machine|NA|NA|stock|NA|NA|NA|NA|NA|NA.
        AssertCommand(events, "InternalExecuteNonQuery", "update stock set n = @n", "@n=NULL", "NA|" + Environment.MachineName + "|NA|NA|stock|NA|NA|NA|NA|NA|NA");
        // Example: "Server=tcp:db1,1433;Database=shop" gives tcp, db1 and 1433 in the first three
        // fields and shop in the fifth.
        AssertCommand(events, "SqlCommand.ExecuteNonQueryAsync", "select * from orders where id = @id", "@id=7", "tcp|db1|1433|NA|shop|NA|NA|NA|NA|NA|NA");
        // async=2 marks the completion report, which carries the query text in its param field.
        Assert.Contains(events, e => e.StartsWith("SendToNDCCore") && e.Contains("ExecuteNonQueryAsync") && e.Contains("async=2") && e.Contains("param=select * from orders where id = @id "));
    }

    [Fact]
    public void SqlServerAsyncExitIsReportedWhenTheTaskCompletes()
    {
        // An empty connection string must give the eleven-NA backend, and a command without
        // parameters gives param=(null).
        var command = new Microsoft.Data.SqlClient.SqlCommand("delete from carts", new Microsoft.Data.SqlClient.SqlConnection(""));
        Stub.Reset();
        HostingContext flow = Stub.StartFlow();
        var completion = new TaskCompletionSource<int>();
        var entry = Stub.Enter(11, command);
        Stub.Exit(11, command, null, completion.Task, entry);

        // Before the task completes there must be no completion report, which ties that report to
        // the task and not to the exit hook.
        Assert.DoesNotContain(Stub.Events(), e => e.Contains("async=2"));
        completion.SetResult(3);
        Stub.EndFlow(flow);

        var events = Stub.Events();
        Assert.Contains(events, e => e.StartsWith("SendToNDC ") && e.Contains("backend=NA|NA|NA|NA|NA|NA|NA|NA|NA|NA|NA ") && e.Contains("param=(null)"));
        // The completion report's hash is the command object's hash code.
        Assert.Contains(events, e => e.StartsWith("SendToNDCCore") && e.Contains("async=2") && e.Contains("hash=" + command.GetHashCode()));
    }

    [Fact]
    public void MySqlCommandsOfBothProviders()
    {
        // User ID goes to the tenth field: NA|mysql1|3307|NA|app|NA|NA|NA|NA|svc|NA.
        var connector = Command(new MySqlConnector.MySqlCommand("select 1 from t where a = @a", new MySqlConnector.MySqlConnection("Server=mysql1;Port=3307;Database=app;User ID=svc")), "@a", "x");
        var data = Command(new MySql.Data.MySqlClient.MySqlCommand("select 2", new MySql.Data.MySqlClient.MySqlConnection("Server=mysql2;Database=crm")), "@b", 2);

        var events = Run(13, connector, 14, data);

        AssertCommand(events, "MySqlConnector.MySqlCommand.ExecuteReader", "select 1 from t where a = @a", "@a=x", "NA|mysql1|3307|NA|app|NA|NA|NA|NA|svc|NA");
        // For MySql.Data only the leading fields are checked; the rest are left open.
        Assert.Contains(events, e => e.StartsWith("SendToNDC ") && e.Contains("MySql.Data") && e.Contains("backend=NA|mysql2|NA|NA|crm|"));
        Assert.Contains(events, e => e.StartsWith("SendToNDCCore") && e.Contains("MySql.Data") && e.Contains("async=2"));
    }

    [Fact]
    public void NpgsqlCommands()
    {
        // A parameter name without @ is reported as given (sku=A-1); Host, Port, Database and
        // Username fill fields two, three, five and ten.
        var reader = Command(new Npgsql.NpgsqlCommand("select * from items where sku = @sku", new Npgsql.NpgsqlConnection("Host=pg1;Port=5433;Database=catalog;Username=app")), "sku", "A-1");
        var nonQuery = new Npgsql.NpgsqlCommand("vacuum", new Npgsql.NpgsqlConnection("Host=pg2;Database=ops"));

        var events = Run(15, reader, 16, nonQuery);

        AssertCommand(events, "Npgsql.NpgsqlCommand.ExecuteReader", "select * from items where sku = @sku", "sku=A-1", "NA|pg1|5433|NA|catalog|NA|NA|NA|NA|app|NA");
        // The asynchronous command has no parameters, and its completion report carries the bare
        // query text.
        Assert.Contains(events, e => e.StartsWith("SendToNDCCore") && e.Contains("ExecuteNonQueryAsync") && e.Contains("async=2") && e.Contains("param=vacuum "));
    }

    [Fact]
    public void OracleCommandsUseTheDescriptorRule()
    {
        // A full connect descriptor, where protocol, host and port come from ADDRESS and the
        // service name from CONNECT_DATA.
        string descriptor = "Data Source=(DESCRIPTION=(ADDRESS=(PROTOCOL=TCP)(HOST=ora.db)(PORT=1521))(CONNECT_DATA=(SERVICE_NAME=ORCL)));User Id=scott";
        var reader = Command(new Oracle.ManagedDataAccess.Client.OracleCommand("select * from emp where id = :id", new Oracle.ManagedDataAccess.Client.OracleConnection(descriptor)), "id", 9);
        var nonQuery = new Oracle.ManagedDataAccess.Client.OracleCommand("commit", new Oracle.ManagedDataAccess.Client.OracleConnection("Data Source=orahost:1521/XE"));

        // For an Oracle connection with no connection string, the expected name leaves fields
        // five, ten and eleven empty instead of NA.
        var events = Run(17, reader, 18, nonQuery, "NA|NA|NA|NA||NA|NA|NA|NA||");

        // The host is upper-cased with its dot written as the HTML character reference &#46;, and
        // the service name closes the list.
        Assert.Contains(events, e => e.StartsWith("SendToNDC ") && e.Contains("OracleCommand.ExecuteReader") && e.Contains("param=id=9 ") && e.Contains("backend=TCP|ORA&#46;DB|1521|NA|") && e.Contains("|ORCL "));
        Assert.Contains(events, e => e.StartsWith("SendToNDCCore") && e.Contains("OracleCommand.ExecuteReader") && e.Contains("event=1"));
        Assert.Contains(events, e => e.StartsWith("SendToNDCCore") && e.Contains("ExecuteNonQueryAsync") && e.Contains("async=2") && e.Contains("param=commit "));
    }

    [Fact]
    public void RedisCallReportsCommandAndBackend()
    {
        // abortConnect=false lets Connect return even if the host does not answer, and
        // connectTimeout caps each attempt at 100 milliseconds.
        var multiplexer = StackExchange.Redis.ConnectionMultiplexer.Connect("cache1:6390,abortConnect=false,connectTimeout=100");
        Type messageType = multiplexer.GetType().Assembly.GetType("StackExchange.Redis.Message");
        // The Message type is not public, so the GET message is built through reflection from the
        // static Create overload with three parameters whose third is the command enum.
        object message = messageType.GetMethods(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)
            .First(m => m.Name == "Create" && m.GetParameters().Length == 3 && m.GetParameters()[2].ParameterType.Name == "RedisCommand")
            .Invoke(null, new object[] { 0, StackExchange.Redis.CommandFlags.None, Enum.Parse(messageType.Assembly.GetType("StackExchange.Redis.RedisCommand"), "GET") });
        Stub.Reset();
        HostingContext flow = Stub.StartFlow();

        var entry = Stub.Enter(19, multiplexer, message);
        Stub.Exit(19, multiplexer, message, Task.FromResult("v"), entry);
        // A null message gives no report, only a Log line naming the null argument.
        Stub.Enter(19, multiplexer, null);
        Stub.EndFlow(flow);

        var events = Stub.Events();
        // The Redis backend has four fields: redis, host, port and NA.
        Assert.Contains(events, e => e.StartsWith("SendToNDC ") && e.Contains("url=GET ") && e.Contains("backend=redis|cache1|6390|NA ") && e.Contains("hash=" + multiplexer.GetHashCode()));
        Assert.Contains(events, e => e.StartsWith("SendToNDCCore") && e.Contains("ExecuteAsyncImpl") && e.Contains("async=2"));
        Assert.Contains(events, e => e.StartsWith("Log") && e.Contains("args1(StackExchange.Redis.Message) is null"));
        multiplexer.Dispose();
    }

    [Fact]
    public void SqlConnectionStringRules()
    {
        Assert.Equal("tcp|srv|1433|NA|db|NA|NA|NA|NA|NA|NA", Hooks.getBackendNameForSql("Server=tcp:srv,1433;Database=db"));
        // A named-pipe server takes its host from the path; a dot host in the pipe path, as on the
        // next line, becomes the machine name.
        Assert.Equal("NA|remote|NA|NA|NA|NA|NA|NA|NA|NA|NA", Hooks.getBackendNameForSql(@"Server=\\remote\pipe\sql\query"));
        Assert.Equal("NA|" + Environment.MachineName + "|NA|NA|NA|NA|NA|NA|NA|NA|NA", Hooks.getBackendNameForSql(@"Server=\\.\pipe\sql\query"));
        Assert.Equal("NA|(local)|NA|NA|NA|NA|NA|NA|NA|NA|NA", Hooks.getBackendNameForSql("Server=(local)"));
        // A bare dot resolves the host to the machine name yet also puts the dot in the fifth
        // field, while db1.corp on the next line fills only the fifth field.
        Assert.Equal("NA|" + Environment.MachineName + "|NA|NA|.|NA|NA|NA|NA|NA|NA", Hooks.getBackendNameForSql("Data Source=."));
        Assert.Equal("NA|NA|NA|NA|db1.corp|NA|NA|NA|NA|NA|NA", Hooks.getBackendNameForSql("Data Source=db1.corp"));
        // A null connection string gives UnknownBackEnd instead of a field list.
        Assert.Equal("UnknownBackEnd", Hooks.getBackendNameForSql(null));
    }

    [Fact]
    public void OracleDescriptorRule()
    {
        // Fields: protocol, upper-cased host, port, NA, empty, four NA, the User Id and the
        // service name.
        Assert.Equal("TCP|DB1&#46;CORP|1521|NA||NA|NA|NA|NA|scott|SALES",
            Hooks.getBackendNameForOracle("Data Source=(DESCRIPTION=(ADDRESS=(PROTOCOL=TCP)(HOST=db1.corp)(PORT=1521))(CONNECT_DATA=(SERVICE_NAME=SALES)));User Id=scott"));
        Assert.Equal("UnknownBackEnd", Hooks.getBackendNameForOracle(null));
    }
}
