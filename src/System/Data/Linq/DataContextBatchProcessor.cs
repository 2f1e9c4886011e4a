/*
 * Collects work for one DataContext in two forms and runs it all in one call. The first form is
 * raw SQL text built by the DataContextExtensions generators and appended as lines to
 * CommandBuilder. The second form is entity objects that callers add directly to Inserts and
 * Updates so they run as parameterized commands. SubmitChanges runs the text batch first, then the
 * inserts, then the updates, and last the context's own pending LINQ changes. Nothing is cleared
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace System.Data.Linq
{
    public class DataContextBatchProcessor
    {
        public DataContext DataContext { get; private set; }
        public StringBuilder CommandBuilder { get; private set; }
        /// <summary>
        /// Callers fill this and Updates directly. The entities may be of different mapped types,
        /// because each one is mapped by its runtime type when it is executed.
        /// </summary>
        public List<object> Inserts { get; private set; }
        public List<object> Updates { get; private set; }

        public DataContextBatchProcessor(DataContext dataContext)
        {
            this.DataContext = dataContext;
            this.CommandBuilder = new StringBuilder();
            this.Inserts = new List<object>();
            this.Updates = new List<object>();
        }

        public void AppendInsertCommand<T>(T data)
            where T : class
        {
            string command = DataContext.GenerateInsertCommand(data);
            CommandBuilder.AppendLine(command);
        }

        public void AppendUpdateCommand<T>(T data)
            where T : class
        {
            string command = DataContext.GenerateUpdateCommand(data);
            CommandBuilder.AppendLine(command);
        }

        /// <summary>
        /// Shorthand for tables with a Guid key. The delete matches on the first primary-key column
        /// that the mapping reports for T.
        /// </summary>
        public void AppendDeleteCommand<T>(Guid primaryKey)
            where T : class
        {
            AppendDeleteCommand<T, Guid>(primaryKey);
        }

        public void AppendDeleteCommand<T, P>(P primaryKey)
            where T : class
        {
            string command = DataContext.GenerateDeleteCommand<T, P>(primaryKey);
            CommandBuilder.AppendLine(command);
        }

        public void AppendStoredProcedureCommand(string storedProcedure, params object[] parameters)
        {
            string command = DataContext.GenerateStoredProcedureCommand(storedProcedure, parameters);
            CommandBuilder.AppendLine(command);
        }

        /// <summary>
        /// Submits the internal commandBuilder. Subclass need to clear the command builder
        /// </summary>
        public void SubmitChanges()
        {
            // DataContext.CommandTimeout is measured in seconds, so this sets 300 seconds for the
            // commands the context runs itself.
            DataContext.CommandTimeout = 5 * 60;//5 mins sp it has time to process

            // An empty builder sends no text batch, but the parameterized inserts, updates and
            // SubmitChanges still run.
            if (CommandBuilder.Length > 0)
            {
                // The prefix is inserted into CommandBuilder itself, so it stays there after this
                // call returns.
                CommandBuilder.Insert(0, DataContextExtensions.SET_NOCOUNT_ON + Environment.NewLine);
                DataContext.ExecuteCommand(CommandBuilder.ToString());
            }

            DataContext.ExecuteInsertCommand(Inserts);
            DataContext.ExecuteUpdateCommand(Updates);
            DataContext.SubmitChanges();
        }
    }
}
