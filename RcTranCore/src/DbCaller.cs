/*
 * Runs database work against PostgreSQL through Npgsql. Process opens a connection from the shared
 * static configuration and hands this instance to a callback that builds commands and manages a
 * transaction. Process reports failures through an RctResult instead of throwing. SetConfig has to
 * run before any other member, since GetNode, SetNode, Process and GetDbConfig all read the static
 * dbConfig.
 */
using Npgsql;
using System;

namespace RcTranCore
{

    public class DbCaller : IDisposable
    {
        /// <summary>
        /// Shared by every instance and set through SetConfig, which stores a copy; SetNode then
        /// changes that copy in place.
        /// </summary>
        private static DbConfig dbConfig;
        private NpgsqlConnection dbConn = null;
        private NpgsqlTransaction transaction;

        public static string GetNode()
        {
            return dbConfig.Node;
        }
        public static void SetNode(string node)
        {
            dbConfig.Node = node;
        }

        /// <summary>
        /// Errors thrown by dbCall are recorded as DbData, logged, and trigger a rollback of any
        /// open transaction. The outer catch therefore only sees failures to build, open or close
        /// the connection, which it records as DbConnect.
        /// </summary>
        public void Process(out RctResult result, RunDbCall dbCall)
        {
            result = new RctResult();
            try
            {
                using (dbConn = new NpgsqlConnection(dbConfig.GetConnString()))
                {
                    dbConn.Open();
                    try
                    {
                        dbCall(this);
                    }
                    catch (Exception e)
                    {
                        result.Set(ErrorCode.DbData, e.Message, e.StackTrace);
                        ProcessDbError(e);
                    }

                    dbConn.Close();
                    dbConn = null;
                }
            }
            catch (Exception e)
            {
                var message = "Ошибка подключения к БД " + dbConfig.GetShortStr();
                result.Set(ErrorCode.DbConnect, message, e.Message);
                RctLogger.Error(true, message, e);
            }
        }

        private void ProcessDbError(Exception dbException)
        {
            RctLogger.Error(false, "Ошибка при работе с БД", dbException);

            try
            {
                RollbackTransaction();
            }
            catch (Exception te)
            {
                RctLogger.Error(false, "Ошибка при работе с БД", te);
            }
        }

        /// <summary>
        /// The command is bound to the connection of the running Process call, so it is only usable
        /// inside dbCall.
        /// </summary>
        public NpgsqlCommand Command(string sqlStr)
        {
            return new NpgsqlCommand(sqlStr, dbConn);
        }

        public bool InTransaction()
        {
            return transaction != null;
        }

        /// <summary>
        /// Nesting is refused: a second begin without a commit or rollback throws DbData, which
        /// Process reports like any other callback error.
        /// </summary>
        public void BeginTransaction(string marker = "")
        {
            if (transaction != null) throw new RctException(ErrorCode.DbData, "Повторный вызов начала транзакции");
            RctLogger.Debug("Начало транзакции " + marker);
            transaction = dbConn.BeginTransaction();
        }
        private void RollbackTransaction()
        {
            if (transaction == null) return;
            RctLogger.Debug("Откат транзакции");
            transaction.Rollback();
            transaction = null;
        }
        /// <summary>
        /// Without an open transaction this does nothing, so a callback may call it unconditionally
        /// at its end.
        /// </summary>
        public void CommitTransaction(string marker = "")
        {
            if (transaction == null) return;
            RctLogger.Debug("Конец транзакции " + marker);
            transaction.Commit();
            transaction = null;
        }

        public static void SetConfig(DbConfig newConfig)
        {
            if (newConfig == null || !newConfig.IsValid())
                throw new RctException(ErrorCode.User, "Ошибка настройки", "Не корректная конфигурация подключения к БД");
            dbConfig = (DbConfig) newConfig.Clone();
        }

        public static DbConfig GetDbConfig()
        {
            return (DbConfig) dbConfig.Clone();
        }

        public void Dispose()
        {
            dbConn?.Close();
            dbConn = null;
        }
    }
}
