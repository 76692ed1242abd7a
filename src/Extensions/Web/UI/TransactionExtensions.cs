/*
 * Defers the insert, update and delete commands of registered SqlDataSource controls, then runs
 * them together, each in its own transaction, and either commits all of them or rolls back all of
 * them. AddKeep hooks a source's command events so that each command is captured and cancelled
 * instead of executed. Complete then runs the captured commands in the order they were captured. A
 * failure stops the run, rolls back every transaction begun so far and rethrows the exception.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Web.UI.WebControls;

namespace Extensions.Web.UI
{
    public class TransactionExtensions
    {
        /// <summary>
        /// Commands captured by source_KeepBegin, in the order their events fired.
        /// </summary>
        private List<DbCommand> _dbCommand = new List<DbCommand>();

        public void AddKeep(SqlDataSource source)
        {
            if (source.InsertCommand != null && source.InsertCommand != "")
            {
                source.Inserting += new SqlDataSourceCommandEventHandler(source_KeepBegin);
            }

            if (source.UpdateCommand != null && source.UpdateCommand != "")
            {
                source.Updating += new SqlDataSourceCommandEventHandler(source_KeepBegin);
            }

            if (source.DeleteCommand != null && source.DeleteCommand != "")
            {
                source.Deleting += new SqlDataSourceCommandEventHandler(source_KeepBegin);
            }
        }

        public void Complete()
        {
            bool IsError = false;
            Exception exception = null;
            List<DbTransaction> DbTransactionCollection = new List<DbTransaction>();
            foreach (DbCommand command in _dbCommand)
            {
                DbConnection connection = command.Connection;
                try
                {
                    connection.Open();
                    // The transaction is added to the list before the command executes, so it is
                    // rolled back if ExecuteNonQuery fails. A failure in Open or BeginTransaction
                    // leaves no transaction for that command.
                    DbTransaction transaction = connection.BeginTransaction();
                    command.Transaction = transaction;
                    DbTransactionCollection.Add(transaction);
                    ReplaceNullValues(command);
                    command.ExecuteNonQuery();
                }
                catch (Exception error)
                {
                    IsError = true;
                    exception = error;
                    break;
                }
            }
            // Example: with three commands where the second fails, the first two transactions are
            // rolled back, the third command never runs, and each listed connection is closed.
            foreach (DbTransaction transaction in DbTransactionCollection)
            {
                DbConnection connection = transaction.Connection;
                if (IsError)
                {
                    transaction.Rollback();
                }
                else
                {
                    transaction.Commit();
                }
                connection.Close();
            }

            if (IsError && exception != null)
            {
                throw exception;
            }
        }

        private void ReplaceNullValues(DbCommand command)
        {
            int count = command.Parameters.Count;
            for (int index = 0; index < count; index++)
            {
                // Parameters left null are set to DBNull.Value before execution so that they are
                // sent as database NULL.
                if (command.Parameters[index].Value == null)
                {
                    command.Parameters[index].Value = DBNull.Value;
                }
            }
        }

        protected void source_KeepBegin(object sender, SqlDataSourceCommandEventArgs e)
        {
            _dbCommand.Add(e.Command);
            // Cancelling stops the data source from executing the command now; the command runs
            // later in Complete.
            e.Cancel = true;
        }
    }
}
