/*
 * Each test sends commands over a SqlConnection to a SqlServerStub on a free port and checks the
 * requests it recorded: their kind, their SQL text and their parameters as "@name=value". The
 * constructor gives the second sample person its own id and Active = false so the two can be told
 * apart. Dispose closes the context before it stops the stub.
 */
using System;
using System.Collections.Generic;
using System.Data.Linq;
using System.Linq;
using Dravidor.Stubs;
using Xunit;
using static Dravidor.DalLinq.Tests.TestDb;

namespace Dravidor.DalLinq.Tests
{
    /// <summary>
    /// Runs the commands through a real SqlConnection to the SQL Server stand-in, which records what it is sent.
    /// </summary>
    public class ExecuteCommandTests : IDisposable
    {
        readonly SqlServerStub server = new SqlServerStub(0);
        readonly TestDb db;
        readonly Person first = Person.Sample("O'Brien", null);
        readonly Person second = Person.Sample("Ann", 42);

        public ExecuteCommandTests()
        {
            db = new TestDb(server.Port);
            second.Id = new Guid("aaaaaaaa-2222-3333-4444-555555555555");
            second.Active = false;
        }

        public void Dispose()
        {
            db.Dispose();
            server.Stop();
        }

        static string[] Values(string id, string name, string age, string active, int first, params string[] version)
        {
            string[] values = new[] { id, name, age, active, "2026-01-02 03:04:05.670" }.Concat(version)
                .Concat(new[] { "66666666-7777-8888-9999-000000000000" }).ToArray();
            return values.Select((value, i) => "@p" + (first + i) + "=" + value).ToArray();
        }

        [Fact]
        public void ExecuteInsertCommand_SendsBothEntitiesAsParametersOfOneRpc()
        {
            db.ExecuteInsertCommand(new List<object> { first, second });

            // Both entities go into a single RPC: the second person's parameters continue at @p6
            // after the first's six, and Version is left out of the insert.
            SqlServerStub.Request request = Assert.Single(server.Requests);
            Assert.Equal("RPC", request.Kind);
            Assert.StartsWith(Lines("SET NOCOUNT ON", "INSERT INTO dbo.Person", "(", "Id", ",Name"), request.Text);
            Assert.Contains(Lines("VALUES", "(", "@p6", ",@p7"), request.Text);
            Assert.DoesNotContain("Version", request.Text);
            Assert.Equal(Values("11111111-2222-3333-4444-555555555555", "O'Brien", "NULL", "1", 0)
                .Concat(Values("aaaaaaaa-2222-3333-4444-555555555555", "Ann", "42", "0", 6)), request.Parameters);
        }

        [Fact]
        public void ExecuteInsertCommand_SplitsLongListsAndSendsNothingForAnEmptyOne()
        {
            db.ExecuteInsertCommand(new List<object>());
            Assert.Empty(server.Requests);

            db.ExecuteInsertCommand(Enumerable.Range(0, 400).Select(i => (object)Person.Sample("P" + i, i)).ToList());

            // 400 people at six parameters each make 2400, more than 2100, so the insert is split
            // into two RPCs. The second RPC numbers its parameters from @p0 again, and the names
            // show that every row arrives once and in order.
            Assert.Equal(2, server.Requests.Count);
            Assert.All(server.Requests, request => Assert.StartsWith("SET NOCOUNT ON", request.Text));
            Assert.True(server.Requests[0].Parameters.Count <= 2100);
            Assert.Equal(400 * 6, server.Requests.Sum(request => request.Parameters.Count));
            Assert.Equal("@p0=11111111-2222-3333-4444-555555555555", server.Requests[1].Parameters[0]);
            Assert.Equal(Enumerable.Range(0, 400).Select(i => "=P" + i), server.Requests.SelectMany(request => request.Parameters)
                .Where(parameter => parameter.Contains("=P")).Select(parameter => parameter.Substring(parameter.IndexOf('='))));
        }

        [Fact]
        public void ExecuteUpdateCommand_SetsTheColumnsWhereThePrimaryKeyAndVersionAre()
        {
            db.ExecuteUpdateCommand(new List<object> { first });

            SqlServerStub.Request request = Assert.Single(server.Requests);
            Assert.Equal(Lines("SET NOCOUNT ON", "UPDATE dbo.Person", "SET", "Name = @p1", ",Age = @p2", ",Active = @p3", ",Created = @p4",
                ",TeamId = @p6", "WHERE", "Id = @p0", "AND Version = @p5", ""), request.Text);
            // Version 9 sits at @p5, between Created and TeamId, matching the WHERE clause checked
            // above.
            Assert.Equal(Values("11111111-2222-3333-4444-555555555555", "O'Brien", "NULL", "1", 0, "9"), request.Parameters);
        }

        [Fact]
        public void DeleteByPK_SendsTheKeyAsParameter()
        {
            db.DeleteByPK<Person>(first.Id);

            SqlServerStub.Request request = Assert.Single(server.Requests);
            Assert.Equal("DELETE FROM dbo.Person WHERE Id = @p0", request.Text);
            Assert.Equal(new[] { "@p0=11111111-2222-3333-4444-555555555555" }, request.Parameters);
        }

        [Fact]
        public void BatchProcessor_SubmitsTheQueuedTextThenInsertsAndUpdatesInOneTransaction()
        {
            DataContextBatchProcessor processor = new DataContextBatchProcessor(db);
            processor.AppendInsertCommand(first);
            processor.AppendDeleteCommand<Person>(second.Id);
            processor.AppendStoredProcedureCommand("dbo.Archive", 5);
            processor.Inserts.Add(second);
            processor.Updates.Add(first);
            processor.SubmitChanges();

            // The recorded kinds fix the order: the appended text as one batch, then an RPC for
            // the inserts and one for the updates, then begin and commit.
            Assert.Equal(new[] { "BATCH", "RPC", "RPC", "BEGIN", "COMMIT" }, server.Requests.Select(request => request.Kind));
            // The batch is "SET NOCOUNT ON" followed by the appended commands, each ending in its
            // own line break.
            Assert.Equal(Lines("SET NOCOUNT ON", db.GenerateInsertCommand(first), db.GenerateDeleteCommand<Person, Guid>(second.Id),
                "EXEC dbo.Archive 5", "", ""), server.Requests[0].Text);
            Assert.Contains("INSERT INTO dbo.Person", server.Requests[1].Text);
            // The insert RPC carries only the person added to Inserts, numbered from @p0.
            Assert.Equal(Values("aaaaaaaa-2222-3333-4444-555555555555", "Ann", "42", "0", 0), server.Requests[1].Parameters);
            Assert.Contains("UPDATE dbo.Person", server.Requests[2].Text);
        }
    }
}
