/*
 * Builds a factory for one flow. With a connection it loads the current 5930 config. A null
 * connection leaves f_config null, so methods that read f_config need an instance built with a
 * connection.
 */
using RcTranCore;
using ICSharpCode.SharpZipLib.Zip;
using lkcb_workflow;
using Npgsql;
using System.Windows.Forms;

namespace ixvobex
{
    public partial class Doc5930DbFactory : DocP5DbFactoryBase
    {
        public Doc5930DbFactory(PsDb _db_conn, bool _is_test_flow)
        {
            this.is_test_flow = _is_test_flow;
            this.db_conn = _db_conn;
            if(_db_conn != null)
                this.f_config = new RCLocalDbConfig(_db_conn).get_current_5930_config();
        }
        protected bool is_test_flow;
        protected RC5930Config f_config;
    }
}
