/*
 * Checks the SQL text that the DataContext extensions and DataContextBatchProcessor generate from
 * the mapped test entities, with values written as literals rather than parameters. The context
 * points at port 0, and no test here runs a command, so no server is needed.
 */
using System;
using System.Data.Linq;
using System.Globalization;
using Dravidor.Business;
using Xunit;
using static Dravidor.DalLinq.Tests.TestDb;

namespace Dravidor.DalLinq.Tests
{
    public class GeneratedCommandTests
    {
        readonly TestDb db = new TestDb(0);
        readonly Person person = Person.Sample("O'Brien", null);

        [Fact]
        public void GenerateInsertCommand_EscapesQuotesWritesNullsAndSkipsAssociationsAndGeneratedColumns()
        {
            // The quote in O'Brien is doubled, the null Age becomes NULL, true becomes 1, and
            // Created gets three fractional digits from datetime2(3). The Team association and
            // Version are left out, and for Team the database-generated Number is left out too.
            Assert.Equal(Lines("INSERT INTO dbo.Person", "(", "Id", ",Name", ",Age", ",Active", ",Created", ",TeamId", ")",
                "VALUES", "(", "'11111111-2222-3333-4444-555555555555'", ",'O''Brien'", ",NULL", ",1", ",'2026-01-02T03:04:05.670'",
                ",'66666666-7777-8888-9999-000000000000'", ")", "", ""), db.GenerateInsertCommand(person));
            Assert.Equal(Lines("INSERT INTO dbo.Team", "(", "Id", ")", "VALUES", "(", "'66666666-7777-8888-9999-000000000000'", ")", "", ""),
                db.GenerateInsertCommand(new Team { Id = person.TeamId, Number = 4 }));
        }

        [Fact]
        public void GenerateUpdateCommand_PutsPrimaryKeyAndVersionInWhere()
        {
            // The primary key and Version appear only in WHERE, never in SET.
            Assert.Equal(Lines("UPDATE dbo.Person", "SET", "Name = 'O''Brien'", ",Age = NULL", ",Active = 1", ",Created = '2026-01-02T03:04:05.670'",
                ",TeamId = '66666666-7777-8888-9999-000000000000'", "WHERE", "Id = '11111111-2222-3333-4444-555555555555'", "AND Version = 9", ""),
                db.GenerateUpdateCommand(person));
        }

        [Fact]
        public void GenerateDeleteAndStoredProcedureCommands()
        {
            Assert.Equal("DELETE FROM dbo.Person WHERE Id = '11111111-2222-3333-4444-555555555555'", db.GenerateDeleteCommand<Person, Guid>(person.Id));
            // The DateTime2 wrapper overrides the column type: Milliseconds10 gives two fractional
            // digits, .67.
            Assert.Equal("EXEC dbo.Archive '2026-01-02T03:04:05.67',5,'it''s'" + Environment.NewLine,
                db.GenerateStoredProcedureCommand("dbo.Archive", new DateTime2(person.Created, DateTime2Precision.Milliseconds10), 5, "it's"));

            CultureInfo culture = CultureInfo.CurrentCulture;
            try
            {
                // Under de-DE, 1.5 would print as 1,5, so the expected text shows numbers are
                // written invariantly. The bytes 1 and 171 become 0x01AB, and the enum value
                // Friday becomes its number, 5.
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                Assert.Equal("EXEC dbo.Archive 1.5,2.25,NULL,0x01AB,5" + Environment.NewLine,
                    db.GenerateStoredProcedureCommand("dbo.Archive", 1.5m, 2.25, null, new byte[] { 1, 171 }, DayOfWeek.Friday));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
            Assert.Throws<NotSupportedException>(() => db.GenerateStoredProcedureCommand("dbo.Archive", TimeSpan.Zero));
        }

        /// <summary>
        /// A null or datetime column type keeps three digits, while datetime2(n) gives n digits
        /// whatever the letter case.
        /// </summary>
        [Theory]
        [InlineData(null, "'2026-01-02T03:04:05.670'")]
        [InlineData("datetime not null", "'2026-01-02T03:04:05.670'")]
        [InlineData("datetime2(0)", "'2026-01-02T03:04:05'")]
        [InlineData("DateTime2(7) NOT NULL", "'2026-01-02T03:04:05.6700000'")]
        public void ToSqlDateTime_WritesThePrecisionOfTheColumnType(string dbType, string expected)
        {
            Assert.Equal(expected, DataContextExtensions.ToSqlDateTime(person.Created, dbType));
        }

        [Fact]
        public void GetTableNamesAndTableDefinition()
        {
            Assert.Equal(new[] { "dbo.Person", "dbo.Team" }, db.GetTableNames());

            DataContextExtensions.TableDefinition definition = db.GetTableDefinition<Person>();
            Assert.Equal("dbo.Person", definition.TableName);
            Assert.Equal("Person", definition.TableNameWithoutDbo);
            Assert.Equal("Id", definition.PrimaryKey);
            // Getting the same instance on a second call shows the definition is kept per entity
            // type.
            Assert.Same(definition, db.GetTableDefinition<Person>());
        }

        [Fact]
        public void BatchProcessor_AppendsEachGeneratedCommandOnItsOwnLine()
        {
            DataContextBatchProcessor processor = new DataContextBatchProcessor(db);
            processor.AppendInsertCommand(person);
            processor.AppendUpdateCommand(person);
            processor.AppendDeleteCommand<Person>(person.Id);
            processor.AppendStoredProcedureCommand("dbo.Archive", 5);

            // Each appended command is followed by one line break, so the buffer reads as the
            // generated commands joined line by line.
            Assert.Equal(Lines(db.GenerateInsertCommand(person), db.GenerateUpdateCommand(person),
                db.GenerateDeleteCommand<Person, Guid>(person.Id), "EXEC dbo.Archive 5", "", ""), processor.CommandBuilder.ToString());
        }
    }
}
