/*
 * Folder templates and their lock, shared by every factory instance; ProcessIncomingEsDoc reads
 * the receive templates under p5_5930_dirs_locker.
 */
using RcTranCore;

namespace ixvobex
{
    public partial class Doc5930DbFactory : DocP5DbFactoryBase
    {
        public static volatile RLocker p5_5930_dirs_locker = new RLocker("p5_5930_dirs");
        public static volatile string dir_5930_in_init_path = "";
        public static volatile string dir_5930_in_rep_path = "";
        public static volatile string test_dir_5930_in_init_path = "";
        public static volatile string test_dir_5930_in_rep_path = "";
    }
}
