using System.ServiceProcess;
using System.Threading;

namespace ixvobex
{
    /// <summary>
    /// Модуль, запущенный как СЛУЖБА: здесь выполняются правила, уведомления и запросы пользователей.
    /// Under Mono it is started with `mono-service ixvobex.exe /service`.
    /// </summary>
    public class RCService : ServiceBase
    {
        public RCService()
        {
            ServiceName = TrGlobal.GetMainAppName();
        }

        protected override void OnStart(string[] args)
        {
            TrGlobal.app_type = RCollProgType.RC_TYPE_SC_SERVICE;
            TrGlobal.p_serv_base = this;

            string err_msg;
            if (!TrGlobal.load_local_config_srv(out err_msg))
                throw new RexBaseException(err_msg, false);

            TrGlobal.init_main_objects_srv();
        }

        protected override void OnStop()
        {
            TrGlobal.prepare_closing(true);

            // the worker ends after the rules being run now are done
            while (!TrGlobal.is_worker_ended)
                Thread.Sleep(100);
        }
    }
}
