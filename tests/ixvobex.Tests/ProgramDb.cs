using System;
using RcTranCore;

namespace ixvobex.Tests
{
    /// <summary>
    /// The program's database as the README makes it (Start, step 2): 003's DbUtil.CreateDb first
    /// (CREATE DATABASE, the transport tables tr_* at the version the program checks), then the
    /// program's own create path, PsDb.create_new_db, into the same database.
    /// </summary>
    internal static class ProgramDb
    {
        // 003 keeps its connection in one static (DbCaller): whoever points it at a database takes turns
        internal static readonly object Turn = new object();

        private static string Env(string name, string def)
        {
            string v = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrEmpty(v) ? def : v;
        }

        /// <summary>003's connection settings for the database db_name.</summary>
        internal static DbConfig TranConfig(string db_name)
        {
            return new DbConfig
            {
                Address = Env("RCT_PGHOST", "127.0.0.1"), Port = Env("RCT_PGPORT", "5432"), User = Env("RCT_PGUSER", "backend"),
                Password = Env("RCT_PGPASSWORD", "backend"), DbName = db_name, Node = "ixvobex"
            };
        }

        /// <summary>Makes the database dc names; gives "" or the error.</summary>
        internal static string Create(RPsDbConfig dc)
        {
            RctResult result;
            lock (Turn)
            {
                DbUtil.CreateDb(TranConfig(dc.db_str), out result, info => { });
            }
            if (!result.IsOk())
                return result.ToString();
            string err;
            PsDb cdb = new PsDb();
            bool ok = cdb.connect_no_vs(dc, out err) && cdb.create_new_db(out err, false, true);
            cdb.disconnect();
            return ok ? "" : err;
        }
    }
}
