/*
 * Turns LINQ to SQL mapping metadata into SQL commands in two ways. The Generate methods return
 * literal SQL text in which each value is rendered by AppendUnboxedValue. The Execute methods send
 * parameterized INSERT or UPDATE batches over the context's own SqlConnection and transaction.
 * Delete helpers look up a table name and primary key through GetTableDefinition, which caches its
 * result per type across all contexts. ToSqlDateTime chooses a date literal format from the
 * column's declared database type.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Data.Linq.Mapping;
using System.Text;
using Dravidor.Business;

namespace System.Data.Linq
{
    public static class DataContextExtensions
    {
        /// <summary>
        /// Written in place of any value that is absent, such as a null string or an empty
        /// nullable.
        /// </summary>
        public const string NULL = "NULL";
        /// <summary>
        /// Put first in each batch so SQL Server does not return a row-count message for every
        /// statement.
        /// </summary>
        public const string SET_NOCOUNT_ON = "SET NOCOUNT ON";

        #region Insert

        /// <summary>
        /// Generate a raw INSERT command. Be very careful! This method does not protect you against
        /// SQL injection!
        /// </summary>
        public static string GenerateInsertCommand<T>(this DataContext db, T data)
            where T : class
        {
            MetaModel metaModel = db.Mapping;
            // The runtime type is used rather than T, so an entity passed as a base type is still
            // mapped to its own table.
            Type type = data.GetType();
            MetaType metaType = metaModel.GetMetaType(type);
            MetaTable metaTable = metaModel.GetTable(type);

            StringBuilder fields = new StringBuilder();
            StringBuilder values = new StringBuilder();

            fields.Append("INSERT INTO ");
            fields.AppendLine(metaTable.TableName);
            fields.AppendLine("(");

            values.AppendLine("VALUES");
            values.AppendLine("(");

            bool isFirst = true;
            foreach (MetaDataMember metaDataMember in metaType.DataMembers)
            {
                // Association members are not columns. Database-generated and version columns get
                // their values from the server, so they are left out of the column list.
                if (metaDataMember.IsAssociation || metaDataMember.IsDbGenerated || metaDataMember.IsVersion)
                    continue;

                // The first column has no leading comma. For columns A and B the result is "INSERT
                // INTO table ( A ,B ) VALUES ( 1 ,2 )", with each item on its own line.
                if (isFirst)
                {
                    isFirst = false;
                }
                else
                {
                    fields.Append(",");
                    values.Append(",");
                }

                fields.Append(metaDataMember.MappedName);
                fields.AppendLine();

                MetaAccessor metaAccessor = metaDataMember.MemberAccessor;
                object o = metaAccessor.GetBoxedValue(data);
                // The member's declared type is passed rather than the value's runtime type, so
                // nullable columns reach the nullable branches. DbType carries the column's type
                // text, which only matters for DateTime formatting.
                AppendUnboxedValue(values, o, metaAccessor.Type, metaDataMember.DbType);
                values.AppendLine();
            }

            fields.AppendLine(")");
            values.AppendLine(")");
            // The VALUES block is appended after the column list, which gives one complete INSERT
            // statement.
            fields.AppendLine(values.ToString());

            return fields.ToString();
        }

        /// <summary>
        /// Inserts each entity in the list by sending parameterized batches over the context's
        /// connection and transaction. The casts require a SqlConnection, plus a SqlTransaction
        /// whenever the context has one.
        /// </summary>
        public static void ExecuteInsertCommand(this DataContext db, IList<object> datas)
        {
            // An empty list returns before the connection is touched or any command is created.
            if (datas.Count == 0)
                return;

            MetaModel metaModel = db.Mapping;
            StringBuilder command = new StringBuilder();

            SqlConnection connection = (SqlConnection)db.Connection;
            SqlTransaction transaction = (SqlTransaction)db.Transaction;
            SqlCommand cmd = new SqlCommand(string.Empty, connection, transaction);
            SqlParameterCollection sqlParameters = cmd.Parameters;

            command.AppendLine(SET_NOCOUNT_ON);

            // The connection is opened here if needed, and this method leaves it open.
            if (connection.State != ConnectionState.Open)
                connection.Open();

            //Batch items in 2000 pass else SQL will break!
            foreach (object data in datas)
            {
                // This check runs before each entity is added. With 10 columns per entity, the
                // count reaches 2010 after 201 entities, so that batch is sent and the 202nd
                // entity starts a new command.
                if (sqlParameters.Count > 2000)
                {
                    cmd.CommandText = command.ToString();
                    cmd.ExecuteNonQuery();

                    // The new command reuses the same connection and transaction. Its parameter
                    // collection is empty, so names start again at @p0.
                    cmd = new SqlCommand(string.Empty, connection, transaction);
                    sqlParameters = cmd.Parameters;
                    command.Clear();
                    sqlParameters.Clear();

                    command.AppendLine(SET_NOCOUNT_ON);
                }

                // The metadata is looked up again for each item, so one list may mix entity types.
                Type type = data.GetType();
                MetaType metaType = metaModel.GetMetaType(type);
                MetaTable metaTable = metaModel.GetTable(type);

                StringBuilder fields = new StringBuilder();
                StringBuilder values = new StringBuilder();

                fields.Append("INSERT INTO ");
                fields.AppendLine(metaTable.TableName);
                fields.AppendLine("(");

                values.AppendLine("VALUES");
                values.AppendLine("(");

                bool isFirst = true;
                foreach (MetaDataMember metaDataMember in metaType.DataMembers)
                {
                    if (metaDataMember.IsAssociation || metaDataMember.IsDbGenerated || metaDataMember.IsVersion)
                        continue;

                    if (isFirst)
                    {
                        isFirst = false;
                    }
                    else
                    {
                        fields.Append(",");
                        values.Append(",");
                    }

                    fields.Append(metaDataMember.MappedName);
                    fields.AppendLine();

                    MetaAccessor metaAccessor = metaDataMember.MemberAccessor;
                    object o = metaAccessor.GetBoxedValue(data);

                    // The name comes from the current parameter count, which keeps names unique
                    // within a command: @p0, @p1 and so on.
                    string paramName = "@p" + sqlParameters.Count.ToString();
                    // A parameter whose Value is null is not sent at all, so DBNull.Value is used
                    // to send a SQL NULL instead.
                    if (o == null)
                        sqlParameters.AddWithValue(paramName, DBNull.Value);
                    else
                        sqlParameters.AddWithValue(paramName, o);
                    values.AppendLine(paramName);
                }

                fields.AppendLine(")");
                values.AppendLine(")");

                command.Append(fields.ToString());
                command.Append(values.ToString());
            }

            // Sends the last batch. Because the list is not empty, this always runs at least once.
            cmd.CommandText = command.ToString();
            cmd.ExecuteNonQuery();
        }

        #endregion

        #region Update

        /// <summary>
        /// Generate a raw UPDATE command. Be very careful! This method does not protect you against
        /// SQL injection!
        /// </summary>
        public static string GenerateUpdateCommand<T>(this DataContext db, T data)
            where T : class
        {
            // The mapping is taken from the runtime type, as in GenerateInsertCommand.
            MetaModel metaModel = db.Mapping;
            Type type = data.GetType();
            MetaType metaType = metaModel.GetMetaType(type);
            MetaTable metaTable = metaModel.GetTable(type);

            StringBuilder whereClause = new StringBuilder();
            StringBuilder command = new StringBuilder();

            // Append the table from the metatype
            command.Append("UPDATE ");
            command.AppendLine(metaTable.TableName);
            command.AppendLine("SET");
            whereClause.AppendLine("WHERE");

            bool isFirstAssignment = true;
            bool isFirstPK = true;
            foreach (MetaDataMember metaDataMember in metaType.DataMembers)
            {
                // Only associations are skipped here. Database-generated columns are still
                // written, and they go into SET unless they are also keys.
                if (metaDataMember.IsAssociation)
                    continue;

                StringBuilder stringBuilder;
                // Primary-key and version members become WHERE conditions joined with AND, and all
                // other members become SET assignments joined by commas. For example, with Id as
                // key, Name, and Version, the command is "UPDATE table SET Name = 'x' WHERE Id =
                // '…' AND Version = 0x…". The version value is rendered as hex by the Binary
                // branch.
                if (metaDataMember.IsPrimaryKey || metaDataMember.IsVersion)
                {
                    stringBuilder = whereClause;
                    if (isFirstPK)
                        isFirstPK = false;
                    else
                        stringBuilder.Append("AND ");
                }
                else
                {
                    stringBuilder = command;
                    if (isFirstAssignment)
                    {
                        isFirstAssignment = false;
                    }
                    else
                    {
                        stringBuilder.Append(",");
                    }
                }

                stringBuilder.Append(metaDataMember.MappedName);
                stringBuilder.Append(" = ");

                MetaAccessor metaAccessor = metaDataMember.MemberAccessor;
                object o = metaAccessor.GetBoxedValue(data);
                AppendUnboxedValue(stringBuilder, o, metaAccessor.Type, metaDataMember.DbType);

                stringBuilder.AppendLine();
            }

            // The WHERE block is appended after all assignments, whatever order the members came
            // in.
            command.Append(whereClause.ToString());

            // Return the contents of the StringBuilder object as an update command
            return command.ToString();
        }

        /// <summary>
        /// The parameterized counterpart of GenerateUpdateCommand. It uses the same split into SET
        /// and WHERE, the same rule of 2000 parameters per batch, and the same handling of the
        /// connection and DBNull as ExecuteInsertCommand.
        /// </summary>
        public static void ExecuteUpdateCommand(this DataContext db, IList<object> datas)
        {
            if (datas.Count == 0)
                return;

            MetaModel metaModel = db.Mapping;
            StringBuilder command = new StringBuilder();

            SqlConnection connection = (SqlConnection)db.Connection;
            SqlTransaction transaction = (SqlTransaction)db.Transaction;
            SqlCommand cmd = new SqlCommand(string.Empty, connection, transaction);
            SqlParameterCollection sqlParameters = cmd.Parameters;

            command.AppendLine(SET_NOCOUNT_ON);
            if (connection.State != ConnectionState.Open)
                connection.Open();

            //Batch items in 2000 pass else SQL will break!
            foreach (object data in datas)
            {
                if (sqlParameters.Count > 2000)
                {
                    cmd.CommandText = command.ToString();
                    cmd.ExecuteNonQuery();

                    cmd = new SqlCommand(string.Empty, connection, transaction);
                    sqlParameters = cmd.Parameters;
                    command.Clear();
                    sqlParameters.Clear();

                    command.AppendLine(SET_NOCOUNT_ON);
                }

                // As with inserts, each entity is mapped by its own runtime type, so one batch can
                // update several tables.
                Type type = data.GetType();
                MetaType metaType = metaModel.GetMetaType(type);
                MetaTable metaTable = metaModel.GetTable(type);

                StringBuilder whereClause = new StringBuilder();
                StringBuilder update = new StringBuilder();

                update.Append("UPDATE ");
                update.AppendLine(metaTable.TableName);
                update.AppendLine("SET");
                whereClause.AppendLine("WHERE");

                bool isFirstAssignment = true;
                bool isFirstPK = true;

                foreach (MetaDataMember metaDataMember in metaType.DataMembers)
                {
                    if (metaDataMember.IsAssociation)
                        continue;

                    StringBuilder stringBuilder;
                    if (metaDataMember.IsPrimaryKey || metaDataMember.IsVersion)
                    {
                        stringBuilder = whereClause;
                        if (isFirstPK)
                            isFirstPK = false;
                        else
                            stringBuilder.Append("AND ");
                    }
                    else
                    {
                        stringBuilder = update;
                        if (isFirstAssignment)
                            isFirstAssignment = false;
                        else
                            stringBuilder.Append(",");
                    }

                    stringBuilder.Append(metaDataMember.MappedName);
                    stringBuilder.Append(" = ");

                    MetaAccessor metaAccessor = metaDataMember.MemberAccessor;
                    object o = metaAccessor.GetBoxedValue(data);

                    // The names keep counting across all entities in the batch, so the second
                    // entity's columns continue from where the first entity's stopped.
                    string paramName = "@p" + sqlParameters.Count.ToString();
                    if (o == null)
                        sqlParameters.AddWithValue(paramName, DBNull.Value);
                    else
                        sqlParameters.AddWithValue(paramName, o);
                    stringBuilder.AppendLine(paramName);
                }

                // The statement is built separately from the batch, so SET and WHERE stay together
                // for each entity.
                command.Append(update.ToString());
                command.Append(whereClause.ToString());
            }

            cmd.CommandText = command.ToString();
            cmd.ExecuteNonQuery();
        }

        #endregion

        #region Delete

        /// <summary>
        /// Generate a raw DELETE command. Be very careful! This method does not protect you against
        /// SQL injection!
        /// </summary>
        public static string GenerateDeleteCommand<T, P>(this DataContext db, P primaryKey, string dbType = null)
            where T : class
        {
            // The table and key come from typeof(T) through the cache, not from any instance. Only
            // the first primary-key member is matched.
            TableDefinition tableDefinition = GetTableDefinition<T>(db);
            StringBuilder command = new StringBuilder();
            command.Append("DELETE FROM ");
            command.Append(tableDefinition.TableName);
            command.Append(" WHERE ");
            command.Append(tableDefinition.PrimaryKey);
            command.Append(" = ");
            // typeof(P) chooses the rendering, and dbType only changes how DateTime keys are
            // written. A Guid key gives "DELETE FROM table WHERE key = '…guid…'".
            AppendUnboxedValue(command, primaryKey, typeof(P),dbType);

            return command.ToString();
        }

        public static void DeleteByPK<T, P>(this DataContext db, P primaryKey)
            where T : class
        {
            TableDefinition tableDefinition = GetTableDefinition<T>(db);
            // DataContext.ExecuteCommand replaces {0} with a command parameter, so the key value
            // is sent as a parameter rather than spliced into the text.
            string deleteCommand = "DELETE FROM " + tableDefinition.TableName + " WHERE " + tableDefinition.PrimaryKey + " = {0}";
            db.ExecuteCommand(deleteCommand, primaryKey);
        }

        public static void DeleteByPK<T>(this DataContext db, Guid primaryKey)
            where T : class
        {
            db.DeleteByPK<T, Guid>(primaryKey);
        }

        #endregion

        #region Public

        /// <summary>
        /// Generate a raw stored procedure command. Be very careful! This method does not protect
        /// you against SQL injection!
        /// </summary>
        public static string GenerateStoredProcedureCommand(this DataContext db, string storedProcedure, params object[] parameters)
        {
            StringBuilder command = new StringBuilder();
            command.Append("EXEC ");
            command.Append(storedProcedure);
            command.Append(" ");

            bool isFirst = true;
            foreach (object parameter in parameters)
            {
                if (isFirst)
                    isFirst = false;
                else
                    command.Append(",");

                // The runtime type is used here. A boxed nullable arrives as its underlying type,
                // and a null argument gives a null type that ends in the NULL branch. For example,
                // ("proc", 5, "a'b", null) renders as "EXEC proc 5,'a''b',NULL".
                AppendUnboxedValue(command, parameter, parameter?.GetType(),null);
            }

            // The trailing line break lets several of these commands sit one per line in a batch.
            command.AppendLine();

            return command.ToString();
        }

        public static string[] GetTableNames(this DataContext db)
        {
            List<string> metaTableNames = new List<string>();
            foreach (MetaTable metaTable in db.Mapping.GetTables())
            {
                metaTableNames.Add(metaTable.TableName);
            }
            // Sorted with the default string comparer, so the order does not depend on the order
            // in the mapping.
            metaTableNames.Sort();
            return metaTableNames.ToArray();
        }

        #endregion

        #region Private

        /// <summary>
        /// Writes one value as a SQL literal. The branch is chosen by the declared type, which must
        /// match the boxed value exactly, because each non-nullable branch unboxes with a direct
        /// cast. byte[], Binary and Enum values are recognized from the object itself, and so is
        /// null for any type not listed.
        /// </summary>
        private static void AppendUnboxedValue(StringBuilder builder, object obj, Type type,string dbType)
        {
            if (type == typeof(bool))
                builder.Append((bool)obj ? 1 : 0);
            else if (type == typeof(byte))
                builder.Append((byte)obj);
            else if (type == typeof(char))
            {
                // A char becomes a one-character string literal, with a single quote doubled.
                string s = EscapeSingleQuotes(obj.ToString());
                builder.Append("'");
                builder.Append(s);
                builder.Append("'");
            }
            else if (type == typeof(char[]))
            {
                char[] chars = (char[])obj;
                builder.Append("'");
                if (chars != null)
                    builder.Append(EscapeSingleQuotes(new string(chars)));
                builder.Append("'");
            }
            else if (type == typeof(DateTime))
                builder.Append(ToSqlDateTime((DateTime)obj, dbType));
            else if (type == typeof(DateTime2))
            {
                DateTime2 date = (DateTime2)obj;
                // DateTime2 carries its own precision, which is turned into a column type string
                // so that the same formatting switch in ToSqlDateTime applies.
                builder.Append(ToSqlDateTime(date.DateTime, DateTime2Helper.ToDbType(date.Precision)));
            }
            else if (type == typeof(decimal))
                builder.Append(((decimal)obj).ToString(CultureInfo.InvariantCulture));
            else if (type == typeof(double))
                builder.Append(((double)obj).ToString(CultureInfo.InvariantCulture));
            else if (type == typeof(float))
                builder.Append(((float)obj).ToString(CultureInfo.InvariantCulture));
            else if (type == typeof(Guid))
            {
                builder.Append("'");
                // Guid is written in its default hyphenated form inside quotes, which SQL Server
                // converts to uniqueidentifier.
                builder.Append((Guid)obj);
                builder.Append("'");
            }
            else if (type == typeof(int))
                builder.Append((int)obj);
            else if (type == typeof(long))
                builder.Append((long)obj);
            else if (type == typeof(sbyte))
                builder.Append((sbyte)obj);
            else if (type == typeof(short))
                builder.Append((short)obj);
            else if (type == typeof(string))
            {
                string s = (string)obj;
                // A null string is written as the bare keyword NULL, not as a quoted empty string.
                if (s != null)
                {
                    s = EscapeSingleQuotes(s);
                    builder.Append("'");
                    builder.Append(s);
                    builder.Append("'");
                }
                else
                {
                    builder.Append(NULL);
                }
            }
            else if (type == typeof(uint))
                builder.Append((uint)obj);
            else if (type == typeof(ulong))
                builder.Append((ulong)obj);
            else if (type == typeof(ushort))
                builder.Append((ushort)obj);
            else if (type == typeof(bool?))
            {
                // Each nullable branch writes NULL for an empty value and otherwise formats the
                // value the same way as its non-nullable counterpart.
                bool? nullable = (bool?)obj;
                if (nullable.HasValue)
                    builder.Append(nullable.Value ? 1 : 0);
                else
                    builder.Append(NULL);
            }
            else if (type == typeof(byte?))
            {
                byte? nullable = (byte?)obj;
                if (nullable.HasValue)
                    builder.Append(nullable.Value);
                else
                    builder.Append(NULL);
            }
            else if (type == typeof(char?))
            {
                char? nullable = (char?)obj;
                if (nullable.HasValue)
                {
                    builder.Append("'");
                    builder.Append(EscapeSingleQuotes(nullable.Value.ToString()));
                    builder.Append("'");
                }
                else
                {
                    builder.Append(NULL);
                }
            }
            else if (type == typeof(DateTime?))
            {
                DateTime? date = (DateTime?)obj;
                if (date.HasValue)
                    builder.Append(ToSqlDateTime(date.Value, dbType));
                else
                    builder.Append(NULL);
            }
            else if (type == typeof(decimal?))
            {
                decimal? nullable = (decimal?)obj;
                if (nullable.HasValue)
                    builder.Append(nullable.Value.ToString(CultureInfo.InvariantCulture));
                else
                    builder.Append(NULL);
            }
            else if (type == typeof(double?))
            {
                double? nullable = (double?)obj;
                if (nullable.HasValue)
                    builder.Append(nullable.Value.ToString(CultureInfo.InvariantCulture));
                else
                    builder.Append(NULL);
            }
            else if (type == typeof(float?))
            {
                float? nullable = (float?)obj;
                if (nullable.HasValue)
                    builder.Append(nullable.Value.ToString(CultureInfo.InvariantCulture));
                else
                    builder.Append(NULL);
            }
            else if (type == typeof(Guid?))
            {
                Guid? nullable = (Guid?)obj;
                if (nullable.HasValue)
                {
                    builder.Append("'");
                    builder.Append(nullable.Value);
                    builder.Append("'");
                }
                else
                {
                    builder.Append(NULL);
                }
            }
            else if (type == typeof(int?))
            {
                int? nullable = (int?)obj;
                if (nullable.HasValue)
                    builder.Append(nullable.Value);
                else
                    builder.Append(NULL);
            }
            else if (type == typeof(long?))
            {
                long? nullable = (long?)obj;
                if (nullable.HasValue)
                    builder.Append(nullable.Value);
                else
                    builder.Append(NULL);
            }
            else if (type == typeof(sbyte?))
            {
                sbyte? nullable = (sbyte?)obj;
                if (nullable.HasValue)
                    builder.Append(nullable.Value);
                else
                    builder.Append(NULL);
            }
            else if (type == typeof(short?))
            {
                short? nullable = (short?)obj;
                if (nullable.HasValue)
                    builder.Append(nullable.Value);
                else
                    builder.Append(NULL);
            }
            else if (type == typeof(uint?))
            {
                uint? nullable = (uint?)obj;
                if (nullable.HasValue)
                    builder.Append(nullable.Value);
                else
                    builder.Append(NULL);
            }
            else if (type == typeof(ulong?))
            {
                ulong? nullable = (ulong?)obj;
                if (nullable.HasValue)
                    builder.Append(nullable.Value);
                else
                    builder.Append(NULL);
            }
            else if (type == typeof(ushort?))
            {
                ushort? nullable = (ushort?)obj;
                if (nullable.HasValue)
                    builder.Append(nullable.Value);
                else
                    builder.Append(NULL);
            }
            else if (obj is byte[] || obj is Binary)
            {
                // Binary is copied out to a byte array first. The hex string from BitConverter
                // loses its dashes, so the bytes 0A and FF are written as 0x0AFF.
                byte[] bytes = obj is Binary ? ((Binary)obj).ToArray() : (byte[])obj;
                builder.Append("0x");
                builder.Append(BitConverter.ToString(bytes).Replace("-", string.Empty));
            }
            else if (obj is Enum)
                builder.Append(((Enum)obj).ToString("D"));
            else if (obj == null)
            {
                // Reached only for a null value whose declared type matched no branch above, for
                // example a null Binary or a null argument in a stored-procedure call.
                builder.Append(NULL);
            }
            else
            {
                throw new NotSupportedException("A value of type " + type + " cannot be written as SQL.");
            }
        }

        /// <summary>
        /// Maps the column's declared type to a literal format. datetime2 with a precision from 0
        /// to 7 uses the matching DateTime2Helper precision, and bare datetime2 counts as 7. Any
        /// other type, or no type, gets the quoted default format below.
        /// </summary>
        public static string ToSqlDateTime(DateTime value, string dbType)
        {
            if (!string.IsNullOrEmpty(dbType))
            {
                dbType = dbType.ToLower();
                // TrimEnd removes any trailing characters from the set, not the whole phrase.
                // "DATETIME2(3) NOT NULL" becomes lower case, loses its trailing " not null"
                // characters, and stops at ')', which leaves "datetime2(3)".
                dbType = dbType.TrimEnd("not null".ToCharArray());
                dbType = dbType.TrimEnd("null".ToCharArray());
                dbType = dbType.Trim();

                switch (dbType)
                {
                    case "datetime2(0)":
                        return DateTime2Helper.ToSqlString(value, DateTime2Precision.Seconds);
                    case "datetime2(1)":
                        return DateTime2Helper.ToSqlString(value, DateTime2Precision.Milliseconds100);
                    case "datetime2(2)":
                        return DateTime2Helper.ToSqlString(value, DateTime2Precision.Milliseconds10);
                    case "datetime2(3)":
                        return DateTime2Helper.ToSqlString(value, DateTime2Precision.Milliseconds);
                    case "datetime2(4)":
                        return DateTime2Helper.ToSqlString(value, DateTime2Precision.Microseconds100);
                    case "datetime2(5)":
                        return DateTime2Helper.ToSqlString(value, DateTime2Precision.Microseconds10);
                    case "datetime2(6)":
                        return DateTime2Helper.ToSqlString(value, DateTime2Precision.Microseconds);
                    case "datetime2(7)":
                    case "datetime2":
                        return DateTime2Helper.ToSqlString(value, DateTime2Precision.Nanoseconds);
                    default:
                        break;
                }
            }

            // Quoted ISO 8601 with millisecond digits. The fff specifier drops anything finer than
            // a millisecond instead of rounding it.
            return "'" + value.ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture) + "'";
        }

        /// <summary>
        /// Doubles each single quote so the text can sit inside a SQL string literal, for example
        /// it's becomes it''s. The value must not be null.
        /// </summary>
        public static string EscapeSingleQuotes(string value)
        {
            return value.Replace("'", "''");
        }

        /// <summary>
        /// The mapped table name and the column name of its first primary key, as
        /// GetTableDefinition resolves them for one entity type.
        /// </summary>
        public class TableDefinition
        {
            public string TableName { get; private set; }

            public string PrimaryKey { get; private set; }

            /// <summary>
            /// Removes a leading "dbo." in any letter case, so "DBO.Orders" becomes "Orders". Other
            /// schema prefixes are left as they are.
            /// </summary>
            public string TableNameWithoutDbo
            {
                get
                {
                    if (TableName.StartsWith("dbo.", StringComparison.CurrentCultureIgnoreCase))
                        return TableName.Substring(4);
                    else
                        return TableName;
                }
            }

            public TableDefinition(string tableName, string primaryKey)
            {
                this.TableName = tableName;
                this.PrimaryKey = primaryKey;
            }
        }

        /// <summary>
        /// Keyed only by entity type and shared by every DataContext, so the mapping of the first
        /// context that asks for a type is the one stored. All access goes through the lock below.
        /// </summary>
        static Dictionary<Type, TableDefinition> s_cache = new Dictionary<Type, TableDefinition>();

        public static TableDefinition GetTableDefinition<T>(this DataContext db)
            where T : class
        {
            Type type = typeof(T);
            TableDefinition result = null;

            // The lock covers both the lookup and the add, so two threads asking for the same new
            // type cannot both insert it.
            lock (s_cache)
            {
                if (!s_cache.TryGetValue(type, out result))
                {
                    MetaModel metaModel = db.Mapping;
                    MetaType metaType = metaModel.GetMetaType(type);
                    MetaTable metaTable = metaModel.GetTable(type);

                    // Stops at the first primary-key member. A type with no primary key returns
                    // null and is not cached, so later calls search again.
                    foreach (MetaDataMember metaDataMember in metaType.DataMembers)
                    {
                        if (metaDataMember.IsPrimaryKey)
                        {
                            result = new TableDefinition(metaTable.TableName, metaDataMember.MappedName);
                            s_cache.Add(type, result);
                            break;
                        }
                    }
                }

                return result;
            }
        }

        #endregion
    }
}
