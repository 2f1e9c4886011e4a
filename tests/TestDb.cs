/*
 * Provides mapped test entities and a DataContext for the test classes. Person covers nullable,
 * boolean, datetime2, version and association members, Team has a database-generated column, and
 * Lines builds expected multi-line SQL.
 */
using System;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.Data.SqlClient;

namespace Dravidor.DalLinq.Tests
{
    [Table(Name = "dbo.Team")]
    public class Team
    {
        [Column(IsPrimaryKey = true)]
        public Guid Id { get; set; }
        /// <summary>
        /// Number is database-generated, so generated inserts for Team list only Id.
        /// </summary>
        [Column(IsDbGenerated = true)]
        public int Number { get; set; }
    }

    [Table(Name = "dbo.Person")]
    public class Person
    {
        [Column(IsPrimaryKey = true)]
        public Guid Id { get; set; }
        [Column]
        public string Name { get; set; }
        [Column]
        public int? Age { get; set; }
        [Column]
        public bool Active { get; set; }
        [Column(DbType = "datetime2(3) not null")]
        public DateTime Created { get; set; }
        /// <summary>
        /// Version is left out of inserts and used in the WHERE clause of updates.
        /// </summary>
        [Column(IsVersion = true)]
        public int Version { get; set; }
        [Column]
        public Guid TeamId { get; set; }
        [Association(ThisKey = "TeamId", OtherKey = "Id")]
        public Team Team { get; set; }

        /// <summary>
        /// Every sample has the same fixed id, timestamp, version and team id, so tests can write
        /// the expected SQL and parameters out in full.
        /// </summary>
        public static Person Sample(string name, int? age)
        {
            return new Person
            {
                Id = new Guid("11111111-2222-3333-4444-555555555555"),
                Name = name,
                Age = age,
                Active = true,
                Created = new DateTime(2026, 1, 2, 3, 4, 5, 670),
                Version = 9,
                TeamId = new Guid("66666666-7777-8888-9999-000000000000"),
                Team = new Team()
            };
        }
    }

    /// <summary>
    /// A DataContext over a SqlConnection to 127.0.0.1 at the port; nothing connects until a command runs.
    /// </summary>
    public class TestDb : DataContext
    {
        public Table<Team> Teams;
        public Table<Person> People;

        public TestDb(int port)
            : base(new SqlConnection("Data Source=127.0.0.1," + port + ";User ID=sa;Password=any;Initial Catalog=test"))
        {
        }

        /// <summary>
        /// Joins the lines with line breaks and adds none at the end; trailing empty strings stand
        /// for trailing breaks.
        /// </summary>
        public static string Lines(params string[] lines)
        {
            return string.Join(Environment.NewLine, lines);
        }
    }
}
