/*
 * Defines the common base for workflow rule operations: a name registry, a factory and shared
 * state for the input descriptors, the result descriptor and two behaviour flags. A configured
 * name, either a short operation name or a class name, is turned into a fresh subclass instance
 * through two parallel name tables. Instances are persisted as XML by pack_to_xml and rebuilt by
 * load_from_xml, and virtual hooks let each subclass write and read its own child elements. An
 * edit form feeds values into the descriptors through save_from_controls, which checks them,
 * resolves contact aliases and then calls the subclass hook. Execution goes through try_run, which
 * every concrete operation has to override.
 */
using System;

using System.IO;
using System.Xml;
using System.Windows.Forms;



using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Security.Cryptography;
using System.IO.Compression;
using ICSharpCode.SharpZipLib.Tar;

namespace ixvobex
{
    /// <summary>
    /// Base for every operation that a rule step can hold, with a protected constructor so callers
    /// get instances from create_op_by_name or create_copy. Subclasses set op_name_idx, fill the
    /// descriptors and override the virtual hooks; the defaults here accept everything and support
    /// nothing optional.
    /// </summary>
    public class RCRuleOperationBase
    {
        /// <summary>
        /// Short operation names, kept index-aligned with op_class_names and with the branches of
        /// create_op_by_name. get_op_name reads this table through op_name_idx. Entries must stay
        /// unique, because a name that appears twice would match more than one branch.
        /// </summary>
        public static string[] op_names =
        {
            "FCOPY",
            "FSIGN",
            "FKLIKO_PARSE_OUT",
            "FKLIKO_PARSE_KVIT",
            "FENCRYPT",
            "FDECRYPT",
            "FDELSIGN",
            "FARJ",
            "FUNARJ",
            "MPSO_TK_OUT",
            "XML_PARSE_KVIT",
            "XML_PARSE_KVIT_OUT",
            "FKLIKO_PARSE_KVIT_OUT",
            "FCOPY_IF",
            "FRUNEXT",
            "FDEL",
            "FDELSIGN_SGN",
            "GZIP_PACK",
            "GZIP_UNPACK",
            "FNS440_OUT",
            "PIF_TK_OUT",
            "FNS440_IN",
            "FNS311_IN",
            "FNS311_OUT",
            "4512_OUT",
            "4512_IN",
            "4512_OUT_DB",
            "4512_OUT_DB_TRAN",
            "550_IN",
            "550_OUT",
            "1459_IN",
            "1459_OUT",
            "KYC_OUT",
            "KYC_IN",
            "4936_OUT",
            "MPSO_DELTA_OUT",
            "MPSO_DELTA_IN",
            "EPVV_OUT",
            "5930_OUT",
            "5930_IN",
            "CB_AZV_IN",
            "CB_AZV_OUT",
            "FSFM_407_OUT",
            "EPVV_IN",
            "EPVV_SADD_OUT",
            "ZBR_MD5_IN",
            "ZBR_MD5_OUT",
            "FNS_ED_1_1468_OUT",
            "FNS_ED_1_1468_IN",
            "SMEV_IN_READ_REQUEST",
            "CB_4498_OUT",
            "CB_4498_IN",
            "FSFM_407_IN",
            "SFR_2207_IN",
            "SFR_2207_OUT",
            "VBK181_OUT",
            "VBK181_IN",
            "NBKI_OUT",
            "NOTAR_234FZ_IN",
            "NOTAR_234FZ_OUT"
        };

        /// <summary>
        /// Class names in the same order as op_names, so entry i in each table describes the same
        /// operation. get_real_type_name returns the entry at op_name_idx, and that value becomes
        /// the XML root element name that load_from_xml searches for. Reordering either table
        /// without the other breaks loading of XML saved earlier.
        /// </summary>
        public static string[] op_class_names =
        {
            "RCRuleOperationFCopy",
            "RCRuleOperationFSign",
            "RCRuleOperationFKlikoParseOut",
            "RCRuleOperationFKlikoParseKvit",
            "RCRuleOperationFEnCrypt",
            "RCRuleOperationFDeCrypt",
            "RCRuleOperationFDelSign",
            "RCRuleOperationFARJ",
            "RCRuleOperationFUNARJ",
            "RCRuleOperationMPSOTkOut",
            "RCRuleOperationXmlParseKvit",
            "RCRuleOperationXmlParseKvitOut",
            "RCRuleOperationFKlikoParseKvitOut",
            "RCRuleOperationFCopyIf",
            "RCRuleOperationFRunExt",
            "RCRuleOperationFDel",
            "RCRuleOperationFDelSignSgn",
            "RCRuleOperationGZIP",
            "RCRuleOperationGUNZIP",
            "RCRuleOperationFns440Out",
            "RCRuleOperationPIFTkOut",
            "RCRuleOperationFns440In",
            "RCRuleOperationFns311In",
            "RCRuleOperationFns311Out",
            "RCRuleOperation4512Out",
            "RCRuleOperation4512In",
            "RCRuleOperation4512OutDb",
            "RCRuleOperation4512OutDbTran",
            "RCRuleOperation550In",
            "RCRuleOperation550Out",
            "RCRuleOperation1459In",
            "RCRuleOperation1459Out",
            "RCRuleOperationKYCOut",
            "RCRuleOperationKYCIn",
            "RCRuleOperation4936Out",
            "RCRuleOperationMPSODeltaOut",
            "RCRuleOperationMPSODeltaIn",
            "RCRuleOperationEPVVOut",
            "RCRuleOperation5930Out",
            "RCRuleOperation5930In",
            "RCRuleOperationCbAzvIn",
            "RCRuleOperationCbAzvOut",
            "RCRuleOperationFsfm407Out",
            "RCRuleOperationEPVVIn",
            "RCRuleOperationEPVVSaddOut",
            "RCRuleOperationZBRMD5In",
            "RCRuleOperationZBRMD5Out",
            "RCRuleOperation211pOut",
            "RCRuleOperation211pIn",
            "RCRuleOperationSmevInReadRequest",
            "RCRuleOperationCb4498Out",
            "RCRuleOperationCb4498In",
            "RCRuleOperationFsfm407In",
            "RCRuleOperationSfr2207In",
            "RCRuleOperationSfr2207Out",
            "RCRuleOperationVbk181Out",
            "RCRuleOperationVbk181In",
            "RCRuleOperationNbkiOut",
            "RCRuleOperationNotar234In",
            "RCRuleOperationNotar234Out"
        };

        /// <summary>
        /// Returns a new instance for a short name or a class name, or null when neither table
        /// holds the name. Every branch is tested with no early exit, and a later match would
        /// overwrite an earlier one. For example, "FSIGN" and "RCRuleOperationFSign" both hit index
        /// 1 and yield an RCRuleOperationFSign. Matching uses string equality, so it is
        /// case-sensitive and ordinal. A null name equals no entry, so the method returns null.
        /// </summary>
        public static RCRuleOperationBase create_op_by_name(string name)
        {
            RCRuleOperationBase result = null;

            bool f_found = false;
            // Each branch accepts the short name or the class name at the same index, so XML root
            // names and configured short names both resolve to the same class.
            if ((name == op_names[0]) || (name == op_class_names[0]))   // FCOPY
            {
                f_found = true;
                result = new RCRuleOperationFCopy();
            }

            if ((name == op_names[1]) || (name == op_class_names[1]))   // FSIGN
            {
                f_found = true;
                result = new RCRuleOperationFSign();
            }

            if ((name == op_names[2]) || (name == op_class_names[2]))   // FKLIKO_PARSE_OUT
            {
                f_found = true;
                result = new RCRuleOperationFKlikoParseOut();
            }

            if ((name == op_names[3]) || (name == op_class_names[3]))   // FKLIKO_PARSE_KVIT
            {
                f_found = true;
                result = new RCRuleOperationFKlikoParseKvit();
            }

            if ((name == op_names[4]) || (name == op_class_names[4]))   // FENCRYPT
            {
                f_found = true;
                result = new RCRuleOperationFEnCrypt();
            }

            if ((name == op_names[5]) || (name == op_class_names[5]))   // FDECRYPT
            {
                f_found = true;
                result = new RCRuleOperationFDeCrypt();
            }

            if ((name == op_names[6]) || (name == op_class_names[6]))   // FDELSIGN
            {
                f_found = true;
                result = new RCRuleOperationFDelSign();
            }

            if ((name == op_names[7]) || (name == op_class_names[7]))   // FARJ
            {
                f_found = true;
                result = new RCRuleOperationFARJ();
            }

            if ((name == op_names[8]) || (name == op_class_names[8]))   // FUNARJ
            {
                f_found = true;
                result = new RCRuleOperationFUNARJ();
            }

            if ((name == op_names[9]) || (name == op_class_names[9]))   // MPSO_TK_OUT
            {
                f_found = true;
                result = new RCRuleOperationMPSOTkOut();
            }

            if ((name == op_names[10]) || (name == op_class_names[10]))   // XML_PARSE_KVIT
            {
                f_found = true;
                result = new RCRuleOperationXmlParseKvit();
            }

            if ((name == op_names[11]) || (name == op_class_names[11]))   // XML_PARSE_KVIT_OUT
            {
                f_found = true;
                result = new RCRuleOperationXmlParseKvitOut();
            }

            if ((name == op_names[12]) || (name == op_class_names[12]))   //FKLIKO_PARSE_KVIT_OUT
            {
                f_found = true;
                result = new RCRuleOperationFKlikoParseKvitOut();
            }

            if ((name == op_names[13]) || (name == op_class_names[13]))   //FCOPY_IF
            {
                f_found = true;
                result = new RCRuleOperationFCopyIf();
            }

            if ((name == op_names[14]) || (name == op_class_names[14]))   //FRUNEXT
            {
                f_found = true;
                result = new RCRuleOperationFRunExt();
            }

            if ((name == op_names[15]) || (name == op_class_names[15]))   //FDEL
            {
                f_found = true;
                result = new RCRuleOperationFDel();
            }

            if ((name == op_names[16]) || (name == op_class_names[16]))   //FDELSIGN_SGN
            {
                f_found = true;
                result = new RCRuleOperationFDelSignSgn();
            }

            if ((name == op_names[17]) || (name == op_class_names[17]))   //GZIP_PACK
            {
                f_found = true;
                result = new RCRuleOperationGZIP();
            }

            if ((name == op_names[18]) || (name == op_class_names[18]))   //GZIP_UNPACK
            {
                f_found = true;
                result = new RCRuleOperationGUNZIP();
            }


            if ((name == op_names[19]) || (name == op_class_names[19]))   //FNS440_OUT
            {
                f_found = true;
                result = new RCRuleOperationFns440Out();
            }

            if ((name == op_names[20]) || (name == op_class_names[20]))   //PIF_TK_OUT
            {
                f_found = true;
                result = new RCRuleOperationPIFTkOut();
            }

            if ((name == op_names[21]) || (name == op_class_names[21]))   //FNS440_IN
            {
                f_found = true;
                result = new RCRuleOperationFns440In();
            }

            if ((name == op_names[22]) || (name == op_class_names[22]))   //FNS311_IN
            {
                f_found = true;
                result = new RCRuleOperationFns311In();
            }

            if ((name == op_names[23]) || (name == op_class_names[23]))   //FNS311_OUT
            {
                f_found = true;
                result = new RCRuleOperationFns311Out();
            }

            if ((name == op_names[24]) || (name == op_class_names[24]))   //4512_OUT
            {
                f_found = true;
                result = new RCRuleOperation4512Out();
            }

            if ((name == op_names[25]) || (name == op_class_names[25]))   //4512_IN
            {
                f_found = true;
                result = new RCRuleOperation4512In();
            }

            if ((name == op_names[26]) || (name == op_class_names[26]))   //4512_OUT_DB
            {
                f_found = true;
                result = new RCRuleOperation4512OutDb();
            }

            if ((name == op_names[27]) || (name == op_class_names[27]))   //4512_OUT_DB_TRAN
            {
                f_found = true;
                result = new RCRuleOperation4512OutDbTran();
            }

            if ((name == op_names[28]) || (name == op_class_names[28]))   //550_IN
            {
                f_found = true;
                result = new RCRuleOperation550In();
            }

            if ((name == op_names[29]) || (name == op_class_names[29]))   //550_OUT
            {
                f_found = true;
                result = new RCRuleOperation550Out();
            }

            if ((name == op_names[30]) || (name == op_class_names[30]))   //1459_IN
            {
                f_found = true;
                result = new RCRuleOperation1459In();
            }

            if ((name == op_names[31]) || (name == op_class_names[31]))   //1459_OUT
            {
                f_found = true;
                result = new RCRuleOperation1459Out();
            }

            if ((name == op_names[32]) || (name == op_class_names[32]))   //KYC_OUT
            {
                f_found = true;
                result = new RCRuleOperationKYCOut();
            }

            if ((name == op_names[33]) || (name == op_class_names[33]))   //KYC_IN
            {
                f_found = true;
                result = new RCRuleOperationKYCIn();
            }


            if ((name == op_names[34]) || (name == op_class_names[34]))   //4936_OUT
            {
                f_found = true;
                result = new RCRuleOperation4936Out();
            }

            if ((name == op_names[35]) || (name == op_class_names[35]))   //MPSO_DELTA_OUT
            {
                f_found = true;
                result = new RCRuleOperationMPSODeltaOut();
            }

            if ((name == op_names[36]) || (name == op_class_names[36]))   //MPSO_DELTA_IN
            {
                f_found = true;
                result = new RCRuleOperationMPSODeltaIn();
            }

            if ((name == op_names[37]) || (name == op_class_names[37]))   //EPVV_OUT
            {
                f_found = true;
                result = new RCRuleOperationEPVVOut();
            }

            if ((name == op_names[38]) || (name == op_class_names[38]))   //5930_OUT
            {
                f_found = true;
                result = new RCRuleOperation5930Out();
            }

            if ((name == op_names[39]) || (name == op_class_names[39]))   //5930_IN
            {
                f_found = true;
                result = new RCRuleOperation5930In();
            }

            if ((name == op_names[40]) || (name == op_class_names[40]))   //CB_AZV_IN
            {
                f_found = true;
                result = new RCRuleOperationCbAzvIn();
            }

            if ((name == op_names[41]) || (name == op_class_names[41]))   //CB_AZV_OUT
            {
                f_found = true;
                result = new RCRuleOperationCbAzvOut();
            }

            if ((name == op_names[42]) || (name == op_class_names[42]))   //FSFM_407_OUT
            {
                f_found = true;
                result = new RCRuleOperationFsfm407Out();
            }


            if ((name == op_names[43]) || (name == op_class_names[43]))   //EPVV_IN
            {
                f_found = true;
                result = new RCRuleOperationEPVVIn();
            }

            if ((name == op_names[44]) || (name == op_class_names[44]))   // EPVV_SADD_OUT
            {
                f_found = true;
                result = new RCRuleOperationEPVVSaddOut();
            }

            // These classes are qualified with their own namespaces because they sit outside
            // ixvobex. Their table entries still follow the same index pairing.
            if ((name == op_names[45]) || (name == op_class_names[45]))   // ZBR_MD5_IN
            {
                f_found = true;
                result = new lkcb_workflow.RCRuleOperationZBRMD5In();
            }

            if ((name == op_names[46]) || (name == op_class_names[46]))   // ZBR_MD5_OUT
            {
                f_found = true;
                result = new lkcb_workflow.RCRuleOperationZBRMD5Out();
            }

            if ((name == op_names[47]) || (name == op_class_names[47]))   // FNS_ED_1_1468_OUT
            {
                f_found = true;
                result = new RCRuleOperation211pOut();
            }

            if ((name == op_names[48]) || (name == op_class_names[48]))   // FNS_ED_1_1468_IN
            {
                f_found = true;
                result = new RCRuleOperation211pIn();
            }

            if ((name == op_names[49]) || (name == op_class_names[49]))   //SMEV_IN_READ_REQUEST
            {
                f_found = true;
                result = new RCRuleOperationSmevInReadRequest();
            }

            if ((name == op_names[50]) || (name == op_class_names[50]))   //CB_4498_OUT
            {
                f_found = true;
                result = new RCRuleOperationCb4498Out();
            }

            if ((name == op_names[51]) || (name == op_class_names[51]))   //CB_4498_IN
            {
                f_found = true;
                result = new RCRuleOperationCb4498In();
            }

            if ((name == op_names[52]) || (name == op_class_names[52]))   //FSFM_407_IN
            {
                f_found = true;
                result = new RCRuleOperationFsfm407In();
            }

            if ((name == op_names[53]) || (name == op_class_names[53]))   //SFR_2207_IN
            {
                f_found = true;
                result = new RCRuleOperationSfr2207In();
            }

            if ((name == op_names[54]) || (name == op_class_names[54]))   //SFR_2207_OUT
            {
                f_found = true;
                result = new RCRuleOperationSfr2207Out();
            }

            if ((name == op_names[55]) || (name == op_class_names[55]))   //VBK181_OUT
            {
                f_found = true;
                result = new cb_workflow.RCRuleOperationVbk181Out();
            }

            if ((name == op_names[56]) || (name == op_class_names[56]))   //VBK181_IN
            {
                f_found = true;
                result = new cb_workflow.RCRuleOperationVbk181In();
            }
            
            if ((name == op_names[57]) || (name == op_class_names[57]))   // NBKI_OUT
            {
                f_found = true;
                result = new nbki_workflow.RCRuleOperationNbkiOut();
            }
            
            if ((name == op_names[58]) || (name == op_class_names[58]))   // NOTAR_234FZ_IN
            {
                f_found = true;
                result = new notar_workflow.RCRuleOperationNotar234In();
            }
            
            if ((name == op_names[59]) || (name == op_class_names[59]))   // NOTAR_234FZ_OUT
            {
                f_found = true;
                result = new notar_workflow.RCRuleOperationNotar234Out();
            }
            
            // f_found stays false only when no branch matched, and in that case result is still
            // its initial null.
            if (!f_found)
            {
                return null;
            }

            return result;
        }

        /// <summary>
        /// Gates two operations, the last two entries of op_names, on the lowest bit of key3. Every
        /// other name passes. Only short names are compared, so a class name passed here always
        /// yields true. Example: key3 = 0x03 has bit 0 set and allows them, while key3 = 0x02 does
        /// not.
        /// </summary>
        public static bool check_func_name_by_auth(byte key1, byte key2, byte key3, string func_name)
        {
            if ((func_name == op_names[58]) || (func_name == op_names[59]))
            {
                // Tests only bit 0, so any odd key3 value allows the two operations.
                if ((key3 & 1) > 0)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Protected, so only subclasses and the static factory inside this class can construct an
        /// instance.
        /// </summary>
        protected RCRuleOperationBase()
        {
        }

        /// <summary>
        /// The base version returns a new base object with default fields and copies nothing.
        /// Subclasses override it and can use copy_base_class_params_from to carry over the shared
        /// state.
        /// </summary>
        public virtual RCRuleOperationBase create_copy()
        {
            return new RCRuleOperationBase();
        }

        /// <summary>
        /// Index into both name tables. It stays at -1 until a subclass assigns it, and get_op_name
        /// or get_real_type_name called at -1 throws IndexOutOfRangeException.
        /// </summary>
        protected int op_name_idx = -1;

        /// <summary>
        /// Free text returned by get_op_info and carried over by copy_base_class_params_from.
        /// </summary>
        protected string op_info = "";

        /// <summary>
        /// Input argument descriptors in declaration order. Position i matches form field i + 1 in
        /// save_from_controls. It is null for operations without inputs, and load_from_xml resets
        /// it before rebuilding.
        /// </summary>
        protected RCOpArgDescriptor[] input_params;

        /// <summary>
        /// Main output descriptor, or null when the operation produces nothing. is_have_result and
        /// get_output_arg_count report its presence.
        /// </summary>
        protected RCOpArgDescriptor result;

        //Дополнительный результат операций
        //Для операций , выполняющих распаковку файлов
        //в результат result записывается директория распаковки
        //а в результат_secondary - пути к распакованным файлам
        protected RCOpArgDescriptor result_secondary;


        protected bool flag_may_block_process = true; /// Может блокировать процесс
        protected bool flag_in_files_removed = true; /// Удалять входные данные после обработки

        /// <summary>
        /// Hook for a subclass to set up its own controls on the edit form. The base does nothing.
        /// </summary>
        public virtual void init_controls(CFormRuleOpEdit op_form)
        {
        }

        /// <summary>
        /// Default check after an operation is chosen: it always succeeds and leaves err_msg empty.
        /// </summary>
        public virtual bool check_after_select(out string err_msg, PsDb _db_conn)
        {
            err_msg = "";
            return true;
        }

        public virtual bool is_background_mode_supported()  // По умолчанию - не поддерживается
        {
            return false;
        }

        /// <summary>
        /// Default is false. Subclasses that support this result mode override it.
        /// </summary>
        public virtual bool is_result_epvv_in_mode_supported()
        {
            return false;
        }

        /// Выполняет обработку файлов и возвращает список результирующих файлов.
        /// Для быстрой файловой обработки передается обработчик файлов f_recvr, поддерживающий потоконезависимый
        /// принцип работы и синхронизирующий свои действия
        public virtual bool try_run(RCWorkContext context, RCStrProcessor s_proc, RCFileRecoverer f_recvr, bool is_background_mode)
        {
            // The base cannot run anything. Any subclass that is executed must override this, or
            // the run fails with RexBaseException.
            throw new RexBaseException("попытка вызова абстрактного метода");
        }

        /// <summary>
        /// Precondition for subclasses: there must be a first input that is a file descriptor with
        /// non-empty filled text. Otherwise RexBaseException is thrown before anything is cleared.
        /// </summary>
        protected void clear_input_params()
        {
            if ((input_params == null) || (input_params.Length == 0) || (input_params[0].arg_type != RCOpArgType.OP_ARG_TYPE_FILE) ||
                (input_params[0].get_filled_text() == ""))
            {
                throw new RexBaseException("Неправильные параметры на входе");
            }

            // Only the first descriptor's runtime values are cleared, and the other inputs are
            // left as they are.
            input_params[0].clear_rt_values();
        }

        /// <summary>
        /// Builds a readable summary with the operation name, each input's filled info text and the
        /// result's, separated by CRLF. get_op_name needs a valid op_name_idx.
        /// </summary>
        public virtual string get_summary_info()
        {
            string result = "Действие: " + get_op_name() + "\r\n";

            // The input section is omitted entirely when there are no inputs. An empty array
            // prints the header with nothing under it.
            if (input_params != null)
            {
                result += "Вход:\r\n";

                for (int i = 0; i < input_params.Length; i++)
                {
                    result += "   " + input_params[i].get_filled_info_text();
                }
            }

            // this.result is needed here because the local string named result shadows the field.
            if (this.result != null)
            {
                result += "\r\nВыход:\r\n";
                result += "   " + this.result.get_filled_info_text();
            }

            return result;
        }

        /// <summary>
        /// True exactly when a main result descriptor exists. result_secondary is not considered.
        /// </summary>
        public bool is_have_result()
        {
            if (result != null)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Serializes to an element named by get_real_type_name. The element holds both flags, each
        /// input descriptor, result, result_secondary and finally the subclass's own child
        /// elements. hash_mode is passed through to every descriptor unchanged. load_from_xml reads
        /// this layout back.
        /// </summary>
        public virtual string pack_to_xml(bool hash_mode = false)
        {
            string result = "";
            result = "<" + get_real_type_name() + ">\r\n";
            // bool.ToString writes "True" or "False", and load_from_xml restores the flag by
            // comparing against "True", so the two sides must keep that spelling.
            result += "<flag_in_files_removed>" + flag_in_files_removed.ToString() + "</flag_in_files_removed>\r\n";
            result += "<flag_may_block_process>" + flag_may_block_process.ToString() + "</flag_may_block_process>\r\n";

            if (input_params != null)
            {
                for (int i = 0; i < input_params.Length; i++)
                {
                    // The inputs are written in array order under the field name "input_params",
                    // and load_from_xml appends them back in document order, so positions survive
                    // the round trip.
                    result += input_params[i].pack_to_xml("input_params", hash_mode);
                    result += "\r\n";
                }
            }

            if (this.result != null)
            {
                result += this.result.pack_to_xml("result", hash_mode);
                result += "\r\n";
            }

            // The secondary result is written under its own field name so loading can tell it
            // apart from the main result.
            if (this.result_secondary != null)
            {
                result += this.result_secondary.pack_to_xml("result_secondary", hash_mode);
                result += "\r\n";
            }

            // Subclass fields come last, inside the root element. Empty output adds nothing.
            string childs = get_xml_child_elems();
            if (childs != "")
            {
                result += childs;
            }

            result += "</" + get_real_type_name() + ">\r\n";

            return result;
        }

        public virtual void post_load_xml()
        {
            //Перегружаемая функция должна заново проинициализировать поля сразу после загрузки из XML.
            //Например - если константное поле вида file_path_n заново не проинициализируется - оно приобретет
            //пустое значение.
        }

        /// <summary>
        /// Receives the name and inner text of each child element that the base does not recognise
        /// during load_from_xml.
        /// </summary>
        public virtual void load_xml_process_child_elem(string elem_name, string elem_val)
        {
            //Перегружаемая функция должна отработать загрузку специфичных полей операции
        }

        /// <summary>
        /// Called right after load_xml_process_child_elem for the same element, but with its full
        /// outer XML, so a subclass can parse structured content.
        /// </summary>
        public virtual void load_xml_process_child_elem_outer(string elem_name, string elem_val_outer)
        {
            //Перегружаемая функция должна отработать загрузку сложных специфичных полей операции
            //класса "Объект" с сохранением формата в xml
        }

        /// <summary>
        /// Counterpart of the two load hooks. Whatever a subclass returns here must be readable by
        /// them on reload.
        /// </summary>
        public virtual string get_xml_child_elems()
        {
            //Перегружаемая функция должна отработать выгрузку специфичных полей операции
            return "";
        }

        /// <summary>
        /// Rebuilds the shared state from XML produced by pack_to_xml. It parses the text, finds
        /// the first element named after get_real_type_name and walks its direct children. Flags
        /// and descriptors are handled here, and every other element goes to both subclass hooks.
        /// Blank input, or no matching root element, leaves input_params and result null. Malformed
        /// XML throws from XmlDocument.Load.
        /// </summary>
        public virtual void load_from_xml(string xml_str)
        {
            //Освобождаем поля, спровоцированные конструктором
            result = null;
            // input_params and result are reset so that descriptors created by the constructor do
            // not remain alongside the loaded ones. result_secondary is deliberately left as it
            // is.
            input_params = null;

            // Blank XML means nothing to restore. The flags and result_secondary keep their
            // current values.
            if (xml_str.Trim() == "")
            {
                return;
            }

            System.Xml.XmlDocument xml_doc = new System.Xml.XmlDocument();
            StringReader reader = new StringReader(xml_str);
            // Parsing happens here, and malformed text throws before any field beyond the two
            // resets has changed.
            xml_doc.Load(reader);

            // Only the first element with this name is used. When there is none, the node list
            // indexer returns null and loading stops.
            System.Xml.XmlNode func_node = xml_doc.GetElementsByTagName(get_real_type_name())[0];
            if (func_node == null)
            {
                return;
            }

            XmlElement child = null;

            for (int i = 0; i < func_node.ChildNodes.Count; i++)
            {
                // Each direct child is treated as an element, which matches the layout pack_to_xml
                // writes.
                child = ((XmlElement)func_node.ChildNodes[i]);

                if (child.Name == "flag_in_files_removed")
                {
                    // Any text other than exactly "True" gives false, so "true" in lowercase also
                    // disables the flag.
                    flag_in_files_removed = (child.InnerText == "True");
                }
                else if (child.Name == "flag_may_block_process")
                {
                    flag_may_block_process = (child.InnerText == "True");
                }
                else if (child.Name == "RCOpArgDescriptor")
                {
                    
                    // Descriptors are told apart by their field_name attribute, which pack_to_xml
                    // sets to input_params, result or result_secondary.
                    if (child.GetAttribute("field_name") == "input_params")
                    {
                        RCOpArgDescriptor arg_desc = null;
                        arg_desc = new RCOpArgDescriptor(child.OuterXml);

                        if (input_params == null)
                        {
                            input_params = new RCOpArgDescriptor[1];
                            input_params[0] = arg_desc;
                        }
                        else
                        {
                            // The array grows by one on each input element. Three input elements
                            // give arrays of length 1, then 2, then 3, and the earlier entries
                            // keep their order.
                            RCOpArgDescriptor[] new_input_params = new RCOpArgDescriptor[input_params.Length + 1];
                            for (int i_ = 0; i_ < input_params.Length; i_++)
                            {
                                new_input_params[i_] = input_params[i_];
                            }
                            new_input_params[input_params.Length] = arg_desc;
                            input_params = new_input_params;
                        }
                    }

                    // A later result element replaces an earlier one, so the last one in the
                    // document wins.
                    if (child.GetAttribute("field_name") == "result")
                    {
                        result = new RCOpArgDescriptor(child.OuterXml);
                    }

                    // Because result_secondary is not reset at the start, the loaded value
                    // replaces it only when the operation already has one. For other operations
                    // the element is ignored.
                    if (child.GetAttribute("field_name") == "result_secondary")
                    {
                        if (result_secondary != null)
                        {
                            result_secondary = new RCOpArgDescriptor(child.OuterXml);
                        }
                    }
                }
                else
                {
                    // Elements the base does not know go to both hooks, first with the inner text
                    // and then with the outer XML. A subclass may handle either one.
                    load_xml_process_child_elem(child.Name, child.InnerText);
                    load_xml_process_child_elem_outer(child.Name, child.OuterXml);
                }
            }
        }

        /// <summary>
        /// Subclass hook for saving its own form fields. It runs after the descriptors are filled
        /// and before the flags, and returning false aborts the save.
        /// </summary>
        public virtual bool save_from_controls_childs(CFormRuleOpEdit op_form, byte func1, byte func2, byte func3, PsDb db_conn, RCRule p_rule)
        {
            return true;
        }

        /// <summary>
        /// Copies the form's values into the descriptors in a fixed order: inputs, result,
        /// result_secondary, subclass fields, then flags. It returns false at the first check that
        /// fails, after showing a warning. Steps already done stay applied. a_ok controls whether
        /// index-width placeholders are allowed in the result text.
        /// </summary>
        public bool save_from_controls(CFormRuleOpEdit op_form, RCRule whole_rule, bool a_ok, byte func1, byte func2, byte func3, PsDb db_conn)
        {
            if (input_params != null)
            {
                for (int i = 0; i < input_params.Length; i++)
                {
                    // Form input fields are numbered from 1, so descriptor i reads field i + 1.
                    string text = op_form.get_input_arg_str(i + 1);

                    bool flag_write_text_inside = false;

                    // For crypt and sign arguments the alias typed in the form is replaced by the
                    // matching contact's code. Empty text skips the lookup and is stored as it is.
                    if ((input_params[i].arg_type == RCOpArgType.OP_ARG_TYPE_AB_CRYPT) ||
                        (input_params[i].arg_type == RCOpArgType.OP_ARG_TYPE_AB_SIGN))
                    {
                        if (text != "")
                        {
                            RCWerbaContact wc = null;
                            RCSignaContact sc = null;
                            RCCryptoContact cc = null;
                            // All three lookups run under the shared lock that guards the global
                            // contact data.
                            lock (TrGlobal.f_data_global_locker)
                            {
                                wc = TrGlobal.f_data_global.get_wcontact_by_alias(text);
                                sc = TrGlobal.f_data_global.get_scontact_by_alias(text);
                                cc = TrGlobal.f_data_global.get_crypto_contact_by_alias(text);
                            }

                            // If several lists contain the alias, the order decides: werba contact
                            // first, then signa, then crypto. When none matches, the flag stays
                            // false and the raw text is stored below.
                            if (wc != null)
                            {
                                input_params[i].fill_param_value(wc.get_strcode());
                                flag_write_text_inside = true;
                            }
                            else if (sc != null)
                            {
                                input_params[i].fill_param_value(sc.get_strcode());
                                flag_write_text_inside = true;
                            }
                            else if (cc != null)
                            {
                                input_params[i].fill_param_value(cc.get_strcode());
                                flag_write_text_inside = true;
                            }
                        }
                    }

                    // File arguments with text are checked for a mask before they are stored.
                    if (input_params[i].arg_type == RCOpArgType.OP_ARG_TYPE_FILE &&
                        !String.IsNullOrEmpty(text))
                    {
                        string cleanText = text;
                        int intVal;
                        bool boolVal;
                        // get_pred_mask extracts the mask part of the text. Only the returned mask
                        // is used in the check below.
                        var mask = RCStrProcessor.get_pred_mask(ref cleanText, out intVal, out boolVal);
                        // A non-empty mask without a backslash is rejected. For example "*.xml"
                        // fails, while "C:\in\*.xml" passes.
                        if (!String.IsNullOrEmpty(mask) && (mask.IndexOf('\\') < 0))
                        {
                            flag_write_text_inside = false;

                            base_utils.ShowInfoWarnMessage("Маска терминального файла \"" + mask + "\" должна быть с указанием пути в полном виде!\r\n" +
                                "Либо должен быть указан период задержки в фомате <nn> sec, где <nn> - целое положительное число");

                            // Returning here leaves the earlier inputs already updated. The
                            // remaining inputs, the result, the subclass fields and the flags stay
                            // unchanged.
                            return false;
                        }
                    }

                    // Anything that was not resolved to a contact code is stored as typed,
                    // including empty text.
                    if (!flag_write_text_inside)
                    {
                        input_params[i].fill_param_value(text);
                    }
                }
            }

            // The result text is checked for index placeholders before it is stored.
            if (result != null)
            {
                string text = op_form.get_result_arg_str();

                // Checks the indexes 1 to 8, in the forms <n.I>, <n.I2> and <n.IRD>. For example
                // "out_<3.I2>.txt" contains "<3.I2>" and is refused when a_ok is false.
                for (int i = 1; i < 9; i++) 
                {
                    string ijo_w_part = "<" + i.ToString() + ".I>";
                    string ijo_h_part = "<" + i.ToString() + ".I2>";
                    string ijo_r_part = "<" + i.ToString() + ".IRD>";

                    // A single placeholder anywhere in the text is enough to trigger the check.
                    if ((text.IndexOf(ijo_w_part) > -1) || (text.IndexOf(ijo_h_part) > -1) || (text.IndexOf(ijo_r_part) > -1))
                    {
                        if (!a_ok)
                        {
                            base_utils.ShowInfoWarnMessage("Поддержка ширины полей индексов только в полной версии!");
                            return false;
                        }
                    }
                }
                // Reached only when no placeholder was found or a_ok is true.
                result.fill_param_value(text);
            }

            // The secondary result text is normalised as a directory path. Blank text clears the
            // descriptor instead of storing an empty value.
            if (result_secondary != null)
            {
                string text = op_form.get_result_sec_arg_str();
                text = file_utils.complete_if_directory_name(text); //Завершаем, только если в конце нет '*'
                if (text.Trim() != "")
                {
                    result_secondary.fill_param_value(text);
                }
                else
                {
                    result_secondary.clear_param_value();
                }
            }

            /// Наполням остальные поля
            if (!save_from_controls_childs(op_form, func1, func2, func3, db_conn, whole_rule))
            {
                // A failing subclass hook stops the save before the flags are read, so the form's
                // flag checkboxes are not applied.
                return false;
            }

            /// Заполняем общие параметры
            if (!is_RO_flag_in_files_removed())
            {
                // Skipped when a subclass declares the flag read-only, so the value from its
                // constructor or the loaded XML stays.
                flag_in_files_removed = op_form.get_flag_in_files_removed();
            }

            // Same rule for the blocking flag, controlled by is_RO_flag_may_block_process.
            if (!is_RO_flag_may_block_process())
            {
                flag_may_block_process = op_form.get_flag_block_process();
            }

            return true;
        }

        /// <summary>
        /// Default validation against the whole rule always passes. Subclasses override it to add
        /// checks.
        /// </summary>
        public virtual bool check_par_values(RCRule whole_rule)
        {
            return true;
        }

        /// <summary>
        /// Gives this object the other object's shared state. Each descriptor is rebuilt with
        /// RCOpArgDescriptor's copy constructor, so both objects get their own arrays and
        /// descriptor objects. Null fields in the source become null here as well.
        /// Subclass-specific fields are not handled.
        /// </summary>
        protected void copy_base_class_params_from(RCRuleOperationBase _copy)
        {
            if (_copy.input_params != null)
            {
                // The new array has the source's length, and each element is constructed from the
                // matching source descriptor.
                input_params = new RCOpArgDescriptor[_copy.input_params.Length];
                for (int i = 0; i < input_params.Length; i++)
                {
                    input_params[i] = new RCOpArgDescriptor(_copy.input_params[i]);
                }
            }
            else
            {
                input_params = null;
            }

            // The flags, info text and name index are plain values and are assigned directly.
            flag_in_files_removed = _copy.flag_in_files_removed;
            flag_may_block_process = _copy.flag_may_block_process;
            op_info = _copy.op_info;
            op_name_idx = _copy.op_name_idx;

            if (_copy.result != null)
            {
                result = new RCOpArgDescriptor(_copy.result);
            }
            else
            {
                result = null;
            }

            // result_secondary is copied as well, and a null in the source clears it here.
            if (_copy.result_secondary != null)
            {
                result_secondary = new RCOpArgDescriptor(_copy.result_secondary);
            }
            else
            {
                result_secondary = null;
            }
        }

        /// <summary>
        /// Virtual, so a subclass can report a fixed value whatever the stored field holds.
        /// </summary>
        public virtual bool get_flag_may_block_process()
        {
            return flag_may_block_process;
        }

        public virtual bool get_flag_in_files_removed()
        {
            return flag_in_files_removed;
        }

        /// <summary>
        /// Returning true makes save_from_controls leave flag_in_files_removed untouched. The base
        /// allows editing.
        /// </summary>
        public virtual bool is_RO_flag_in_files_removed()
        {
            return false;
        }

        public virtual bool is_RO_flag_may_block_process()
        {
            return false;
        }

        /// <summary>
        /// The XML root element name and the factory's class-name key. op_name_idx must already be
        /// valid.
        /// </summary>
        public virtual string get_real_type_name()
        {
            return op_class_names[op_name_idx];
        }

        /// <summary>
        /// The short name shown in summaries and form titles. It has the same requirement on
        /// op_name_idx.
        /// </summary>
        public string get_op_name()
        {
            return op_names[op_name_idx];
        }

        public string get_op_info()
        {
            return op_info;
        }

        /// <summary>
        /// Builds the edit form's title from the short name and the step position passed by the
        /// caller.
        /// </summary>
        protected string get_sdt_form_capture(int func_pos)
        {
            return "Редактирование процедуры \"" + get_op_name() + "\" (шаг " + func_pos.ToString() + ")";
        }

        /// <summary>
        /// Zero when there are no inputs, otherwise the array length.
        /// </summary>
        public int get_input_arg_count()
        {
            if (input_params != null)
            {
                return input_params.Length;
            }
            return 0;
        }

        /// <summary>
        /// Counts only the main result, so the answer is 0 or 1 even when result_secondary is set.
        /// </summary>
        public int get_output_arg_count()
        {
            if (result != null)
            {
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Index i is not checked. Calling it with no inputs, or with i outside 0 to count − 1,
        /// throws.
        /// </summary>
        public RCOpArgDescriptor get_input_param_descr_at(int i)
        {
            return input_params[i];
        }

        /// <summary>
        /// Returns the main result descriptor itself, or null when there is none.
        /// </summary>
        public RCOpArgDescriptor get_input_res_descr()
        {
            return result;
        }
    }
}
