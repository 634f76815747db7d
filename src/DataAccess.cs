/*
 * Runs SQL Server commands for a database named by db_name, whose connection string ConnString
 * reads from the connection config file and decrypts. Each call opens its own connection and runs
 * either SQL text or a stored procedure. It then does one of four things: runs it for its side
 * effects, reads one int, hands back an open reader, or fills a DataSet. On failure, most calls
 * write the SQL text or procedure name to DBErrLogSave and then rethrow. The ExecuteSqlTrans
 * overloads instead run a batch inside one transaction and report the outcome as true or false,
 * rolling back on any error. The static methods never call the constructor, so
 * AuthorizeClass.AuthorizeCheck runs only when an instance is created.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Collections;
using Service.PublicClass;
using System.Collections.Generic;

namespace Service.Data
{
    /// <summary> 
    /// 数据库访问层。
    /// </summary>
    /// 功能权限验证
    /// 1、数据库连接配置，2、数据库操作
    public class DataAccess : DataAccessBaseClass
    {
        /// <summary>
        /// 构造函数。
        /// </summary>
        public DataAccess()
        {
            // The check runs only when an instance is built; the static members below can be
            // called without it.
            AuthorizeClass.AuthorizeCheck();
        }

        /// <summary>
        /// 执行数据操作，如插入、更新、删除等操作
        /// </summary> 
        ///<param name="SQL">T-SQL语句</param>
        public static void ExecuteSql(string db_name, string SQL)
        {
            // The using block disposes the connection whether the command succeeds or throws.
            using (SqlConnection conn = new SqlConnection(ConnString(db_name)))
            {
                using (SqlCommand cmd = new SqlCommand(SQL, conn))
                {
                    try
                    {
                        conn.Open();
                        cmd.ExecuteNonQuery();
                    }
                    catch (Exception E)
                    {
                        // This overload does not call DBErrLogSave, so a failure here reaches the
                        // caller without a log entry.
                        throw E;
                    }
                }
            }
        }

        /// <summary>
        /// 执行数据操作，如插入、更新、删除等操作
        /// </summary>
        ///<param name="SQL">T-SQL语句</param>
        ///<param name="para_list">SQL Parameter List</param>
        public static void ExecuteSql(string db_name, string SQL, SqlParameter[] para_list)
        {
            using (SqlConnection conn = new SqlConnection(ConnString(db_name)))
            {
                using (SqlCommand cmd = new SqlCommand(SQL, conn))
                {
                    string all_para_str = string.Empty;
                    // A null or empty array sends the SQL with no parameters, so the text must
                    // then contain no @ placeholders.
                    if (para_list != null && para_list.Length > 0)
                    {
                        cmd.Parameters.AddRange(para_list);
                        foreach (SqlParameter para in para_list) { all_para_str = all_para_str + "|" + para.ParameterName + ":" + para.Value + "|"; }
                    }
                    try
                    {
                        conn.Open();
                        cmd.ExecuteNonQuery();
                    }
                    catch (Exception E)
                    {
                        // DBErrLogSave writes only when the SQLErrSave app setting is "y"; either
                        // way the exception is rethrown.
                        DataAccessBaseClass.DBErrLogSave(db_name, SQL, E.ToString());
                        throw E;
                    }
                }
            }
        }

        /// <summary>
        /// 插入分录行号，返回行号
        /// </summary>
        ///<param name="SQL">T-SQL语句</param>
        ///<param name="para_list">SQL Parameter List</param>
        public static int InsertSqlRutSysNo(string db_name, string SQL, SqlParameter[] para_list)
        {
            // On failure the exception is rethrown, so 0 is never returned for a failed call.
            int sys_no = 0;
            using (SqlConnection conn = new SqlConnection(ConnString(db_name)))
            {
                using (SqlCommand cmd = new SqlCommand(SQL, conn))
                {
                    string all_para_str = string.Empty;
                    if (para_list != null && para_list.Length > 0)
                    {
                        cmd.Parameters.AddRange(para_list);
                        foreach (SqlParameter para in para_list) { all_para_str = all_para_str + "|" + para.ParameterName + ":" + para.Value + "|"; }
                    }
                    try
                    {
                        conn.Open();
                        // ExecuteScalar yields the first column of the first row, and the cast
                        // needs a boxed Int32. With no rows the null makes the cast throw; DBNull,
                        // decimal or bigint results also fail. Each of these is logged and
                        // rethrown below, so the SQL must end by selecting an int value.
                        sys_no = (int)cmd.ExecuteScalar();
                    }
                    catch (Exception e)
                    {
                        DataAccessBaseClass.DBErrLogSave(db_name, SQL, e.ToString());
                        throw e;
                    }
                }
            }
            return sys_no;
        }

        /// <summary>
        /// 执行数据操作，如插入、更新、删除等操作
        /// </summary> 
        ///<param name="ProcedureName">存储过程名</param>
        public static void ExecuteSqlByProcedure(string db_name, string ProcedureName)
        {
            using (SqlConnection conn = new SqlConnection(ConnString(db_name)))
            {
                // With CommandType.StoredProcedure, CommandText holds only the procedure name,
                // with no EXEC or argument list.
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = conn;
                cmd.CommandText = ProcedureName;
                cmd.CommandType = System.Data.CommandType.StoredProcedure;
                try
                {
                    conn.Open();
                    cmd.ExecuteNonQuery();
                }
                catch (Exception E)
                {
                    // The log gets a labelled procedure name in place of SQL text, because no
                    // statement text exists here.
                    DataAccessBaseClass.DBErrLogSave(db_name, "存储过程:" + ProcedureName, E.ToString());
                    throw E;
                }
            }
        }

        /// <summary>
        /// 执行数据操作，如插入、更新、删除等操作
        /// </summary> 
        ///<param name="ProcedureName">存储过程名</param>
        ///<param name="para_list">参数列表</param>
        public static void ExecuteSqlByProcedure(string db_name, string ProcedureName, SqlParameter[] para_list)
        {
            // Same flow as the overload above; parameters are bound by name to the procedure's
            // declared parameters.
            using (SqlConnection conn = new SqlConnection(ConnString(db_name)))
            {
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = conn;
                cmd.CommandText = ProcedureName;
                cmd.CommandType = System.Data.CommandType.StoredProcedure;
                string all_para_str = string.Empty;
                if (para_list != null && para_list.Length > 0)
                {
                    cmd.Parameters.AddRange(para_list);
                    foreach (SqlParameter para in para_list) { all_para_str = all_para_str + "|" + para.ParameterName + ":" + para.Value + "|"; }
                }
                try
                {
                    conn.Open();
                    cmd.ExecuteNonQuery();
                }
                catch (Exception E)
                {
                    DataAccessBaseClass.DBErrLogSave(db_name, "存储过程:" + ProcedureName, E.ToString());
                    throw E;
                }
            }
        }

        /// <summary>
        /// 执行数据操作，如插入、更新、删除等操作
        /// </summary>
        /// <param name="SQL">T-SQL语句</param>
        /// <returns>数据读取器</returns>
        public static SqlDataReader GetDataReader(string db_name, string SQL)
        {
            // The connection is not in a using block because the returned reader must keep it
            // open. CommandBehavior.CloseConnection closes it when the caller closes or disposes
            // the reader, so every caller has to do that.
            SqlConnection conn = new SqlConnection(ConnString(db_name));
            using (SqlCommand cmd = new SqlCommand(SQL, conn))
            {
                try
                {
                    conn.Open();
                    // Disposing the command when the method returns leaves the reader and its
                    // connection open.
                    SqlDataReader myReader = cmd.ExecuteReader(CommandBehavior.CloseConnection);
                    return myReader;
                }
                catch (Exception E)
                {
                    // No reader owns the connection after a failure, so it is disposed here before
                    // logging and rethrowing.
                    conn.Dispose();
                    DataAccessBaseClass.DBErrLogSave(db_name, SQL, E.ToString());
                    throw E;
                }
            }
        }

        /// <summary>
        /// 执行数据操作，如插入、更新、删除等操作
        /// </summary>
        /// <param name="SQL">T-SQL语句</param>
        /// <param name="para_list">SQL参数列表</param>
        /// <returns>数据读取器</returns>
        public static SqlDataReader GetDataReader(string db_name, string SQL, SqlParameter[] para_list)
        {
            SqlConnection conn = new SqlConnection(ConnString(db_name));
            using (SqlCommand cmd = new SqlCommand(SQL, conn))
            {
                string all_para_str = string.Empty;
                if (para_list != null && para_list.Length > 0)
                {
                    // Parameters are attached before Open, so they travel with the single
                    // ExecuteReader call.
                    cmd.Parameters.AddRange(para_list);
                    foreach (SqlParameter para in para_list) { all_para_str = all_para_str + "|" + para.ParameterName + ":" + para.Value + "|"; }
                }
                try
                {
                    conn.Open();
                    SqlDataReader myReader = cmd.ExecuteReader(CommandBehavior.CloseConnection);
                    return myReader;
                }
                catch (Exception E)
                {
                    conn.Dispose();
                    DataAccessBaseClass.DBErrLogSave(db_name, SQL, E.ToString());
                    throw E;
                }
            }
        }

        /// <summary>
        /// 执行数据操作，如插入、更新、删除等操作
        /// </summary>
        /// <param name="ProcedureName">存储过程名</param>
        /// <returns>数据读取器</returns>
        public static SqlDataReader GetDataReaderByProcedure(string db_name, string ProcedureName)
        {
            // Like GetDataReader, the connection's lifetime passes to the returned reader through
            // CloseConnection.
            SqlConnection conn = new SqlConnection(ConnString(db_name));
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = conn;
            cmd.CommandText = ProcedureName;
            cmd.CommandType = System.Data.CommandType.StoredProcedure;
            try
            {
                conn.Open();
                SqlDataReader myReader = cmd.ExecuteReader(CommandBehavior.CloseConnection);
                return myReader;
            }
            catch (Exception E)
            {
                conn.Dispose();
                // This overload disposes the connection but does not log the failure before
                // rethrowing.
                throw E;
            }
        }

        /// <summary>
        /// 执行数据操作，如插入、更新、删除等操作
        /// </summary>
        /// <param name="ProcedureName">存储过程名</param>
        /// <param name="para_list">参数列表</param>
        /// <returns>数据读取器</returns>
        public static SqlDataReader GetDataReaderByProcedure(string db_name, string ProcedureName, SqlParameter[] para_list)
        {
            // Same ownership rule: the caller must close the reader to release the connection.
            SqlConnection conn = new SqlConnection(ConnString(db_name));
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = conn;
            cmd.CommandText = ProcedureName;
            cmd.CommandType = System.Data.CommandType.StoredProcedure;
            string all_para_str = string.Empty;
            if (para_list != null && para_list.Length > 0)
            {
                cmd.Parameters.AddRange(para_list);
                foreach (SqlParameter para in para_list) { all_para_str = all_para_str + "|" + para.ParameterName + ":" + para.Value + "|"; }
            }
            try
            {
                conn.Open();
                SqlDataReader myReader = cmd.ExecuteReader(CommandBehavior.CloseConnection);
                return myReader;
            }
            catch (Exception E)
            {
                // Disposal comes first so the connection is released even if logging itself were
                // slow.
                conn.Dispose();
                DataAccessBaseClass.DBErrLogSave(db_name, "存储过程:" + ProcedureName, E.ToString());
                throw E;
            }
        }

        /// <summary>
        /// 执行数据操作，如插入、更新、删除等操作
        /// </summary>
        /// <param name="SQL">T-SQL语句</param>
        /// <returns>数据集</returns>
        public static DataSet GetDataSet(string db_name, string SQL)
        {
            using (SqlConnection conn = new SqlConnection(ConnString(db_name)))
            {
                // Built from SQL text and a connection, the adapter creates its own SelectCommand,
                // and Fill runs that command.
                using (SqlDataAdapter da = new SqlDataAdapter(SQL, conn))
                {
                    try
                    {
                        // Fill leaves a connection in the state it found it, so opening it here
                        // keeps it open until the using block ends.
                        conn.Open();
                        DataSet myDataSet = new DataSet();
                        // Each result set becomes one DataTable, named Table, Table1 and so on in
                        // order.
                        da.Fill(myDataSet);
                        // The DataSet is disconnected, so it stays usable after the connection is
                        // disposed on return.
                        return myDataSet;
                    }
                    catch (Exception E)
                    {
                        DataAccessBaseClass.DBErrLogSave(db_name, SQL, E.ToString());
                        throw E;
                    }
                }
            }
        }

        /// <summary>
        /// 执行数据操作，如插入、更新、删除等操作
        /// </summary>
        /// <param name="SQL">T-SQL语句</param>
        /// <param name="para_list">SQL参数列表</param>
        /// <returns>数据集</returns>
        public static DataSet GetDataSet(string db_name, string SQL, SqlParameter[] para_list)
        {
            using (SqlConnection conn = new SqlConnection(ConnString(db_name)))
            {
                using (SqlDataAdapter da = new SqlDataAdapter(SQL, conn))
                {
                    string all_para_str = string.Empty;
                    if (para_list != null && para_list.Length > 0)
                    {
                        // Parameters go on SelectCommand because that is the command Fill
                        // executes.
                        da.SelectCommand.Parameters.AddRange(para_list);
                        foreach (SqlParameter para in para_list) { all_para_str = all_para_str + "|" + para.ParameterName + ":" + para.Value + "|"; }
                    }
                    try
                    {
                        conn.Open();
                        DataSet myDataSet = new DataSet();
                        da.Fill(myDataSet);
                        return myDataSet;
                    }
                    catch (Exception E) { DataAccessBaseClass.DBErrLogSave(db_name, SQL, E.ToString()); throw E; }
                }
            }
        }

        /// <summary>
        /// 执行数据操作，如插入、更新、删除等操作
        /// </summary>
        /// <param name="ProcedureName">存储过程名</param>
        /// <param name="para_list">SQL参数列表</param>
        /// <returns>数据集</returns>
        public static DataSet GetDataSetByProcedure(string db_name, string ProcedureName, SqlParameter[] para_list)
        {
            using (SqlConnection conn = new SqlConnection(ConnString(db_name)))
            {
                // This command is not disposed separately; the adapter below holds it as its
                // SelectCommand.
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = conn;
                cmd.CommandText = ProcedureName;
                cmd.CommandType = System.Data.CommandType.StoredProcedure;
                // Wrapping the procedure command makes it the adapter's SelectCommand.
                using (SqlDataAdapter da = new SqlDataAdapter(cmd))
                {
                    string all_para_str = string.Empty;
                    if (para_list != null && para_list.Length > 0)
                    {
                        // Adding to da.SelectCommand is the same as adding to cmd, since both
                        // refer to one command.
                        da.SelectCommand.Parameters.AddRange(para_list);
                        foreach (SqlParameter para in para_list) { all_para_str = all_para_str + "|" + para.ParameterName + ":" + para.Value + "|"; }
                    }
                    try
                    {
                        conn.Open();
                        DataSet myDataSet = new DataSet();
                        da.Fill(myDataSet);
                        return myDataSet;
                    }
                    catch (Exception E) { DataAccessBaseClass.DBErrLogSave(db_name, "存储过程:" + ProcedureName, E.ToString()); throw E; }
                }
            }
        }

        /// <summary>
        /// 执行数据操作，如插入、更新、删除等操作
        /// </summary>
        /// <param name="ProcedureName">存储过程名</param>
        /// <returns>数据集</returns>
        public static DataSet GetDataSetByProcedure(string db_name, string ProcedureName)
        {
            using (SqlConnection conn = new SqlConnection(ConnString(db_name)))
            {
                // Parameterless procedure variant; it follows the same Fill and logging path as
                // the overload above.
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = conn;
                cmd.CommandText = ProcedureName;
                cmd.CommandType = System.Data.CommandType.StoredProcedure;
                using (SqlDataAdapter da = new SqlDataAdapter(cmd))
                {
                    try
                    {
                        conn.Open();
                        DataSet myDataSet = new DataSet();
                        da.Fill(myDataSet);
                        return myDataSet;
                    }
                    catch (Exception E) { DataAccessBaseClass.DBErrLogSave(db_name, "存储过程:" + ProcedureName, E.ToString()); throw E; }
                }
            }
        }

        /// <summary>
        /// 事务处理
        /// </summary>
        /// <param name="SqlStringList">SQL语句列表</param>
        /// <returns>执行成功返回true否则返回false</returns>
        public static bool ExecuteSqlTrans(string db_name, SortedList SQLStringList, ArrayList list)
        {
            // The list argument sets the run order, and each SQL string in it is looked up in
            // SQLStringList to find its parameter array.
            using (SqlConnection conn = new SqlConnection(ConnString(db_name)))
            {
                // The connection must be open before BeginTransaction. An error from Open or
                // BeginTransaction happens outside the try, so it propagates rather than returning
                // false.
                conn.Open();
                SqlTransaction tran = conn.BeginTransaction();
                // One command object is reused for every statement in the batch.
                SqlCommand cmd = new SqlCommand();
                try
                {
                    foreach (string sql in list)
                    {
                        string cmdText = sql;
                        // SortedList returns null for a missing key, so a string in list that is
                        // absent there runs without parameters. Since keys are unique, one SQL
                        // text can carry only one parameter set.
                        SqlParameter[] cmdParms = (SqlParameter[])SQLStringList[sql];
                        // PrepareCommand binds the transaction to the command; a command on a
                        // connection with a pending transaction cannot run without it.
                        PrepareCommand(cmd, conn, tran, CommandType.Text, cmdText, cmdParms);
                        cmd.ExecuteNonQuery();

                        // Clearing stops the next statement from inheriting this one's parameters,
                        // because PrepareCommand only appends.
                        cmd.Parameters.Clear();
                    }
                    tran.Commit();
                    return true;
                }
                catch (Exception)
                {
                    // Any failing statement undoes every earlier one. The exception is discarded,
                    // so the caller sees only false, with no log entry.
                    tran.Rollback();
                    return false;
                }
            }
        }

        /// <summary>
        /// 事务处理
        /// </summary>
        /// <param name="SqlStringList">SQL语句列表</param>
        /// <returns>执行成功返回true否则返回false</returns>
        public static bool ExecuteSqlTrans(string db_name, SortedList SQLStringList)
        {
            using (SqlConnection conn = new SqlConnection(ConnString(db_name)))
            {
                conn.Open();
                SqlTransaction tran = conn.BeginTransaction();
                SqlCommand cmd = new SqlCommand();
                {
                    try
                    {

                        // SortedList enumerates in key order, not insertion order. For example, an
                        // "UPDATE ..." key runs after an "INSERT ..." key because "I" sorts before
                        // "U". Statements that depend on each other must therefore sort in the
                        // needed order.
                        foreach (DictionaryEntry myDE in SQLStringList)
                        {
                            string cmdText = myDE.Key.ToString();
                            SqlParameter[] cmdParms = (SqlParameter[])myDE.Value;
                            PrepareCommand(cmd, conn, tran, CommandType.Text, cmdText, cmdParms);
                            cmd.ExecuteNonQuery();
                            // The clear is required here for the same reason as in the overload
                            // above: parameters accumulate otherwise.
                            cmd.Parameters.Clear();
                        }
                        tran.Commit();
                        return true;
                    }
                    catch
                    {
                        // Rolls back the whole batch and returns false without logging.
                        tran.Rollback();
                        return false;
                    }
                }
            }
        }

        /// <summary>
        /// 事务处理
        /// </summary>
        /// <param name="SqlStringList">SQL语句列表</param>
        /// <returns>执行成功返回true否则返回false</returns>
        public static bool ExecuteSqlTrans(string db_name, List<string> list)
        {
            // Runs plain statements in list order, with no parameters, inside one transaction.
            using (SqlConnection conn = new SqlConnection(ConnString(db_name)))
            {
                conn.Open();
                SqlTransaction tran = conn.BeginTransaction();
                SqlCommand cmd = new SqlCommand();
                // Accumulates the statements tried so far for the error log.
                string all_sql_str = string.Empty;
                try
                {
                    foreach (string sql in list)
                    {
                        string cmdText = sql;
                        // The text is appended before it runs, so the log includes the failing
                        // statement. For example, with ["A","B"] failing at B, the log gets
                        // "A|B|".
                        all_sql_str = all_sql_str + sql + "|";
                        // A null parameter array means nothing is added, so no Parameters.Clear is
                        // needed in this loop.
                        PrepareCommand(cmd, conn, tran, CommandType.Text, cmdText, null);
                        cmd.ExecuteNonQuery();
                    }
                    tran.Commit();
                    return true;
                }
                catch (Exception E)
                {
                    tran.Rollback();
                    // Unlike the SortedList overloads, this one logs the failure before returning
                    // false.
                    DataAccessBaseClass.DBErrLogSave(db_name, all_sql_str, E.ToString());
                    return false;
                }
            }
        }

        /// <summary>
        /// Prepares a reused command for the next statement. All callers here have already opened
        /// the connection, so the Open branch is a fallback.
        /// </summary>
        private static void PrepareCommand(SqlCommand cmd, SqlConnection conn, SqlTransaction trans, CommandType cmdType, string cmdText, SqlParameter[] cmdParms)
        {
            if (conn.State != ConnectionState.Open)
                conn.Open();
            cmd.Connection = conn;
            cmd.CommandText = cmdText;

            // CommandType is assigned only when a transaction is given; otherwise the command
            // keeps its previous or default type, which is Text for a new SqlCommand.
            if (trans != null)
            {
                cmd.Transaction = trans;
                cmd.CommandType = cmdType;
            }
            // Parameters are added onto any already present, so a caller reusing the command must
            // clear them between statements.
            if (cmdParms != null)
            {
                foreach (SqlParameter parm in cmdParms)
                    cmd.Parameters.Add(parm);
            }
        }
    }
}
