/*
 * Command-line example that maps Contact onto dbo.Contact. For every name given after the
 * connection string, it queues an insert, an update and a delete of one new contact in a
 * DataContextBatchProcessor. It then prints the queued SQL text and submits it through the
 * DataContext.
 */
using System;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.Data.SqlClient;

namespace Dravidor.DalLinq.Example
{
    [Table(Name = "dbo.Contact")]
    public class Contact
    {
        [Column(IsPrimaryKey = true)]
        public Guid Id { get; set; }

        [Column]
        public string Name { get; set; }

        [Column]
        public bool Active { get; set; }

        /// <summary>
        /// With datetime2(0) as the column type, Created is written without fractional seconds.
        /// </summary>
        [Column(DbType = "datetime2(0) not null")]
        public DateTime Created { get; set; }
    }

    public static class Program
    {
        /// <summary>
        /// Queues an insert, an update and a delete of a contact for each name, prints the batch text,
        /// then submits it.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: BatchExample.exe CONNECTION-STRING [NAME ...]");
                return 1;
            }

            using (DataContext db = new DataContext(new SqlConnection(args[0])))
            {
                DataContextBatchProcessor processor = new DataContextBatchProcessor(db);
                for (int i = 1; i < args.Length; i++)
                {
                    Contact contact = new Contact { Id = Guid.NewGuid(), Name = args[i], Active = true, Created = DateTime.Now };
                    processor.AppendInsertCommand(contact);

                    // The insert text is already in the buffer with Active = 1, so this change
                    // only shows in the update appended next.
                    contact.Active = false;
                    processor.AppendUpdateCommand(contact);
                    processor.AppendDeleteCommand<Contact>(contact.Id);
                }

                Console.WriteLine(processor.CommandBuilder.ToString());
                processor.SubmitChanges();
            }
            return 0;
        }
    }
}
