/*
 * Turns one file record from a PostgreSQL query into a row for a list view or tree: an ordinary
 * document, a transport archive (when the transport flag is passed in) or an empty separator row.
 * The reader constructor copies columns into protected fields, then builds the display strings:
 * requisites, short and long status text, and send-error suffixes. Later calls only read those
 * fields. create_lv_item and get_img_idx build the list row and pick its image from proc_status
 * bits, create_node_item builds a tree node, and get_full_info writes a multi-line description.
 * get_full_info reads backup paths and body text that only cache_info fills, through extra queries
 * by id. The flow-type getters sort a row by volume, direction, SMEV flag and file-name prefix.
 */
using System;
using System.IO;
using Npgsql;
using System.Windows.Forms;
using System.Drawing;
using System.Collections;
using System.Collections.Generic;


namespace ixvobex{
    /// <summary>
    /// Overrides the base list element's hooks for background and text colour, the min/max flag,
    /// the separator flag and list-item creation, with fields for document files and transport
    /// archives.
    /// </summary>
    public class RFnsListElem: RMessageListElemBase{
        /// <summary>
        /// Copy constructor: after the base copy it assigns each field declared in this class one
        /// by one. A new field has to be added here too, or copies will silently keep its default.
        /// </summary>
        public RFnsListElem( RFnsListElem other ):base(other){
                                                             id= other.id;
                                                             is_smev_2026 = other.is_smev_2026;

                                                             is_transp_item=other.is_transp_item;
                                                             is_space_elem = other.is_space_elem; 
                                                             doc_tag=other.doc_tag;doc_internal_type=other.doc_internal_type;
                                                             doc_io_type=other.doc_io_type;
                                                             proc_status=other.proc_status;
                                                             smev_client_id=other.smev_client_id;
                                                             smev_zapros_id=other.smev_zapros_id;
                                                             smev_message_id=other.smev_message_id;
                                                             smev_ko_res=other.smev_ko_res;
                                                             is_smev_send_fault=other.is_smev_send_fault;is_ens=other.is_ens;
                                                             is_smev=other.is_smev;
                                                             evt_time_pb=other.evt_time_pb;
                                                             evt_time_fns=other.evt_time_fns;
                                                             evt_time_pfr=other.evt_time_pfr;
                                                             evt_time_fss=other.evt_time_fss;
                                                             evt_time_arch_check=other.evt_time_arch_check;
                                                             smev_q_date_time=other.smev_q_date_time;
                                                             dt_create=other.dt_create;
                                                             dt_doc_date=other.dt_doc_date;
                                                             doc_req_short=other.doc_req_short;
                                                             doc_req_long=other.doc_req_long;
                                                             fk_doc_parent_id=other.fk_doc_parent_id;
                                                             fk_doc_root_id=other.fk_doc_root_id;
                                                             file_name_short=other.file_name_short;
                                                             file_name_short_root=other.file_name_short_root;
                                                             file_name_full=other.file_name_full;
                                                             rule_id=other.rule_id;
                                                             rule_str_name=other.rule_str_name;
                                                             volume=other.volume;
                                                             tr_file_id=other.tr_file_id;
                                                             tr_file_name_short=other.tr_file_name_short;
                                                             proc_status_st=other.proc_status_st;
                                                             proc_status_st_long=other.proc_status_st_long;
                                                             inf_full_reserv_path=other.inf_full_reserv_path;
                                                             inf_full_reserv_path_tran_file=other.inf_full_reserv_path_tran_file;
                                                             inf_own_process_status=other.inf_own_process_status;
                                                             inf_body_content=other.inf_body_content;
                                                             tr_f_count=other.tr_f_count;
                                                             att_fname_short=other.att_fname_short;
                                                             out_440_smev_mode=other.out_440_smev_mode;
                                                            }

        /// <summary>
        /// The reader must sit on a row that has every column named below. Values are unboxed with
        /// exact casts, so a column whose database type differs (for example int instead of
        /// smallint for volume_id) throws InvalidCastException. A non-null value is also required
        /// for each column read without a DBNull check. The two flags pick between
        /// ordinary-document and transport-archive handling and between those and a separator row.
        /// </summary>
        public RFnsListElem(NpgsqlDataReader reader,bool _is_tran_file,bool _is_space_elem): base(){
            is_transp_item= _is_tran_file;
            is_space_elem = _is_space_elem;
            // Separator rows return before any column is read, so the reader is never touched for
            // them and every field keeps its declared default.
            if(is_space_elem){
                return;
            }
            // volume_id is unboxed as short before the enum cast, so the column has to arrive as a
            // 16-bit integer.
            volume= (EFnsVolumeType)(short)reader["volume_id"];
            id=(int)reader["file_id"];
            // When _tr_file_id is NULL, tr_file_id stays -1, which later means "not linked to a
            // transport archive" (see get_img_idx and cache_info).
            if(reader["_tr_file_id"]!=DBNull.Value){
                   tr_file_id= (int)reader["_tr_file_id"];
            }
            // A transport row takes the transport file id as its own id, so cache_info and its
            // queries work on the archive record rather than on file_id. If _tr_file_id was NULL
            // this makes id -1.
            if(_is_tran_file){
                id=tr_file_id;
            }
            // Only a transport row takes its display name from the archive name here. An ordinary
            // row gets file_name_short from f_short_name further down.
            if(reader["tr_short_name"]!=DBNull.Value){
                tr_file_name_short=(string)reader["tr_short_name"];
                if(_is_tran_file){
                    file_name_short=tr_file_name_short;
                }
            }
            // The prefix test runs on the archive name for both kinds of row, so an ordinary
            // document inside such an archive is flagged too. A NULL tr_short_name leaves the name
            // "", so the flag stays false. Example: "uns_0001.zip" upper-cases to "UNS_0001.ZIP"
            // and matches.
            if(tr_file_name_short.ToUpper().StartsWith("UBS_") ||
               tr_file_name_short.ToUpper().StartsWith("UNS_")||
               tr_file_name_short.ToUpper().StartsWith("BNK_")){
                
                // This flag reverses how smev_ko_res is read later: for these rows a positive code
                // is a send error, and for other rows a code of 0 is (see the error suffixes at
                // the end of this constructor and get_img_idx).
                is_smev_2026= true;
            }
            // tr_f_count is stored as smallint and widened to the int field. It drives the
            // file-count suffix in the list and in get_full_info.
            tr_f_count=(short)reader["tr_f_count"];
            if(reader["att_short_name"]!=DBNull.Value){
                   att_fname_short= (string)reader["att_short_name"];
            }
            // Only ordinary rows take the tag from the database. Transport rows keep the default
            // tag value.
            if(reader["fns_tag_id"]!=DBNull.Value && _is_tran_file==false){
                doc_tag=(EFnsTagDocType)(short)reader["fns_tag_id"];
            }
            // io_type true means incoming and false outgoing. Everything below that depends on
            // direction follows from this one column.
            if(((bool)reader["io_type"])){
                doc_io_type=EDocIOType.DOC_IN;
            }else{
                doc_io_type=EDocIOType.DOC_OUT;
            }
            // A transport row works out its internal type from volume and direction instead of
            // reading doc_internal_type. A volume other than 311 or 440 leaves the type at its
            // default. The SMEV identifiers are read only here, so ordinary rows keep them as "",
            // which the resend checks rely on.
            if(_is_tran_file){
                if(volume==EFnsVolumeType.FNS_VOLUME_311){
                    if(doc_io_type==EDocIOType.DOC_IN){
                        doc_internal_type=EDocFoivType.DOC_TYPE_311_TRANSP_FILE_TO_KO;   //входящий  м.б прислан по СМЭВ или прислали на ДОКА
                    }else{
                        doc_internal_type=EDocFoivType.DOC_TYPE_311_TRANSP_FILE_FROM_KO; //сформирован сами и не послали никуда
                    }
                   
                     
                }
                if(volume==EFnsVolumeType.FNS_VOLUME_440){
                     if(doc_io_type==EDocIOType.DOC_IN){
                        doc_internal_type=EDocFoivType.DOC_TYPE_440_TRANSP_FILE_TO_KO;
                    }else{
                        doc_internal_type=EDocFoivType.DOC_TYPE_440_TRANSP_FILE_FROM_KO;
                    }
                }
                if(reader["smev_client_id"]!=DBNull.Value){
                    smev_client_id=(string)reader["smev_client_id"];
                 }
                if(reader["smev_zapros_id"]!=DBNull.Value){
                    smev_zapros_id=(string)reader["smev_zapros_id"];
                 }
                if(reader["smev_message_id"]!=DBNull.Value){
                    smev_message_id=(string)reader["smev_message_id"];
                 }
            }else{
                    // An ordinary row reads its internal type directly; the column must come back
                    // as a 32-bit integer.
                    doc_internal_type=(EDocFoivType)(int)reader["doc_internal_type"];
             }
            is_ens=(bool)reader["is_ens"];
            is_smev = (bool)reader["is_smev"];
            // A NULL smev_flow_type leaves out_440_smev_mode null, so the ENS suffix below falls
            // through to the generic ending and get_out_440_smev_flow_type falls back to the SMEV
            // flag.
            if(reader["smev_flow_type"]!=DBNull.Value){
                out_440_smev_mode=(EFns440OptOutEsSorting)(int)reader["smev_flow_type"];
            }
            // Requisites for ordinary rows: the long form starts as the short text, is replaced by
            // the tag's filter string when a tag is set, and then gets an ENS ending chosen by the
            // 440 mode. Example: is_ens with mode FNS_OUT_SMEV_SEL_403 appends " (ЕНС 4.0.3)", and
            // with a null mode it appends " ЕНС". Transport rows fill both strings later from the
            // archive name.
            if(reader["str_doc_req"]!=DBNull.Value && _is_tran_file==false  ){
                doc_req_short=reader["str_doc_req"] as string;
                doc_req_long=doc_req_short;
                if(doc_tag!=EFnsTagDocType.FNS_TAG_NOT_SET){
                    doc_req_long=FnsWorkFlow.FnsDocTypeToFilterStrLong(doc_tag);
                }
                if(is_ens){
                    if(out_440_smev_mode==EFns440OptOutEsSorting.FNS_OUT_SMEV_SEL_403){
                        doc_req_long +=" (ЕНС 4.0.3)";
                    }else if(out_440_smev_mode==EFns440OptOutEsSorting.FNS_OUT_SMEV_6952_ONLY){ 
                        doc_req_long +=" (6952-у)";
                    }else{
                        doc_req_long +=" ЕНС";
                    }
                }
            }
            // The column is a signed int. The cast to uint keeps the bit pattern in C#'s default
            // unchecked context, so a negative value still shows its high bit as a flag.
            proc_status=(uint)(int)reader["proc_status"];
            if(_is_tran_file==false){
                // Ordinary rows OR in a second status word. Example: proc_status 0x1 with
                // proc_status_440_in 0x4 gives 0x5. The zero test only skips an OR that would
                // change nothing.
                uint _orchival_bit=(uint)(int)reader["proc_status_440_in"]; //на выходе в системе прямо не биты! (для ТА) на входе засунут внутрь проц статуса
                if(_orchival_bit!=0){
                    proc_status|=_orchival_bit;
                }
                if(reader["str_proc_res"]!=DBNull.Value){
                    inf_own_process_status = reader["str_proc_res"] as string;
                }
            }else{
                // Transport rows keep only the archived, signed and replied bits. Any other bit
                // from the database cannot reach the status text or the image choice.
                proc_status&=( uint)( RBaseMessageInfo.FNS_STATUS_ARH|RBaseMessageInfo.FNS_STATUS_SIGNED|RBaseMessageInfo.FNS_STATUS_REPLIED); //для трансп архива показывать только битые из базы решающие это
            }
            // Status text is built only for these nine internal types. Any other type keeps "" for
            // both strings, and get_full_info tests the same list, so the two lists have to change
            // together. Both outgoing transport types are listed, but of the incoming transport
            // types only the 440 one.
            if(doc_internal_type==EDocFoivType.DOC_TYPE_311_DOC ||
               doc_internal_type==EDocFoivType.DOC_TYPE_440_DOC ||
               doc_internal_type==EDocFoivType.DOC_TYPE_440_PAPER_DOC ||
               doc_internal_type==EDocFoivType.DOC_TYPE_440_KVIT_PB ||
               doc_internal_type==EDocFoivType.DOC_TYPE_440_TRANSP_FILE_FROM_KO||
               doc_internal_type==EDocFoivType.DOC_TYPE_311_TRANSP_FILE_FROM_KO||
               doc_internal_type==EDocFoivType.DOC_TYPE_440_TRANSP_FILE_TO_KO||
               doc_internal_type==EDocFoivType.DOC_TYPE_440_BZ1||
               doc_internal_type==EDocFoivType.DOC_TYPE_440_NOTIFICATION
                ){
                // The short text also depends on whether this is a transport row; the long text is
                // built from status, direction and volume only.
                proc_status_st=FnsDbFactory.get_proc_status_st_short(proc_status,doc_io_type,volume,_is_tran_file);
                proc_status_st_long=FnsDbFactory.get_proc_status_st_long(proc_status,doc_io_type,volume);    
            }
            // dt_create is cast without a NULL check, so a row with no creation time throws here.
            dt_create=(DateTime)reader["dt_create"];
            if(reader["dt_q_smev"]!=DBNull.Value){
                smev_q_date_time=(DateTime)reader["dt_q_smev"];
            }
            // This time has to be read before the transport branch below, which copies it into
            // evt_time_fns for archived transport rows.
            if(reader["evt_time_arch_check"]!=DBNull.Value){
                evt_time_arch_check=(DateTime)reader["evt_time_arch_check"];
            }
            if(!_is_tran_file){
                file_name_short=reader["f_short_name"] as string;
                // When f_path is NULL, file_name_full stays "". An empty path gives a leading
                // backslash. Example: f_path "D:\in" and name "a.xml" give "D:\in\a.xml", while ""
                // gives "\a.xml".
                if(reader["f_path"]!=DBNull.Value){//там для доков в транспортном архиве стоит 'null',d для обычных =''
                    file_name_full=(string)reader["f_path"]+"\\"+file_name_short;
                }
                if(reader["f_short_name_root"]!=DBNull.Value){
                    file_name_short_root=(string)reader["f_short_name_root"];
                }
                // One column feeds two fields: for incoming 440 documents it becomes the PB
                // processing time, and for every other ordinary row it becomes the FNS received
                // time. So at most one of the two list columns shows a value for that row.
                if(reader["evt_time2"]!=DBNull.Value){
                    if(doc_io_type==EDocIOType.DOC_IN &&  doc_internal_type==EDocFoivType.DOC_TYPE_440_DOC){ //eto na ПБ pishu
                        evt_time_pb=(DateTime)reader["evt_time2"];
                    }else{
                        evt_time_fns= (DateTime)reader["evt_time2"];
                    }
                }
                if(reader["evt_time_pfr"]!=DBNull.Value){
                    evt_time_pfr=(DateTime)reader["evt_time_pfr"];
                }
                if(reader["evt_time_fss"]!=DBNull.Value){
                    evt_time_fss=(DateTime)reader["evt_time_fss"];
                }
                if(reader["doc_date"]!=DBNull.Value){
                    dt_doc_date=(DateTime)reader["doc_date"];
                }
                // Parent and root ids stay -1 when the columns are NULL, and the parent_doc_id and
                // root_doc_id properties expose them as they are.
                if(reader["emsg_parent_id"]!=DBNull.Value){
                    fk_doc_parent_id=(int)reader["emsg_parent_id"];
                }
                if(reader["emsg_root_id"]!=DBNull.Value){
                    fk_doc_root_id=(int)reader["emsg_root_id"];
                }
            }else{                
                // For transport rows, requisites and the document date come from FnsDbFactory,
                // looked up from the archive file name and volume. Both out values overwrite what
                // the fields held before.
                FnsDbFactory.read_tran_file_reqs_by_name(out doc_req_short, out dt_doc_date, file_name_short, volume);
                doc_req_long = doc_req_short;
                // Only the long form gets the SMEV ending here. The list column adds the same
                // ending to the short form on its own in create_lv_item.
                if(is_smev){
                    doc_req_long += " (СМЭВ)"; // для транспортного архива
                }
                // An archived transport row shows its archive check time in the "received by FNS"
                // column. If that check time was NULL, the column stays empty because MinValue is
                // skipped there.
                if((proc_status&RBaseMessageInfo.FNS_STATUS_ARH)>0){
                    evt_time_fns=evt_time_arch_check;
                }
            }
            // smev_send_fault is cast without a NULL check, so every row type except separators
            // needs a boolean in this column.
            is_smev_send_fault = (bool)reader["smev_send_fault"];
            if(reader["s_rule_id"]!=DBNull.Value){
                rule_id=(long)reader["s_rule_id"];
            }
            if(reader["s_rule_str_name"]!=DBNull.Value){
                rule_str_name=(string)reader["s_rule_str_name"];
            }
            // smev_ko_res stays -1 when the response code is NULL. -1 is neither positive nor
            // zero, so it never triggers the error text below or the error image in get_img_idx.
            if(reader["smev_send_res"]!=DBNull.Value){
                smev_ko_res = (short)reader["smev_send_res"];
            }





            // The send-error ending is added to both status strings, with a separating space only
            // when the string is not empty. Example: a row with is_smev_2026, code 3 and short
            // status "X" ends as "X Ошибка отправки". With an empty status it is just the ending.
            // The long form also notes the adapter when the fault flag is set.
            if(is_smev_2026){
                if(is_smev_send_fault==true || smev_ko_res>0){
                    if(proc_status_st!=""){
                             proc_status_st+=" ";
                    }
                    proc_status_st+="Ошибка отправки";
                    if(proc_status_st_long!=""){
                             proc_status_st_long+=" ";
                    }
                    proc_status_st_long+="Ошибка отправки";
                    if(is_smev_send_fault==true){
                        proc_status_st_long+=" адаптером Минкомсвязи";
                    }
                }
            }else{
                // For rows without the 2026 flag, the fault flag or a code of exactly 0 adds the
                // same ending. Codes -1 and above 0 do not. This mirrors the has_smev_error rule
                // in get_img_idx.
                if(is_smev_send_fault==true ||  smev_ko_res==0){
                    if(proc_status_st!=""){
                            proc_status_st+=" ";
                    }
                    proc_status_st+="Ошибка отправки";
                    if(proc_status_st_long!=""){
                            proc_status_st_long+=" ";
                    }
                    proc_status_st_long+="Ошибка отправки";
                    if(is_smev_send_fault==true){
                        proc_status_st_long+=" адаптером Минкомсвязи";
                    }
                }
            }
        }

/// <summary>
/// Returns false for the four transport types, KVIT_SPEC and the three document types, and true for
/// every other internal type. Transport types and KVIT_SPEC are therefore false both here and in
/// is_es_type_document.
/// </summary>
public bool is_es_type_service(){
     if(doc_internal_type==EDocFoivType.DOC_TYPE_311_TRANSP_FILE_FROM_KO ||
        doc_internal_type==EDocFoivType.DOC_TYPE_311_TRANSP_FILE_TO_KO ||
        doc_internal_type==EDocFoivType.DOC_TYPE_440_TRANSP_FILE_FROM_KO ||
        doc_internal_type==EDocFoivType.DOC_TYPE_440_TRANSP_FILE_TO_KO ||
        doc_internal_type==EDocFoivType.DOC_TYPE_440_KVIT_SPEC
        ){
         return false;        
     }
     if(
        doc_internal_type==EDocFoivType.DOC_TYPE_440_DOC ||
        doc_internal_type==EDocFoivType.DOC_TYPE_440_PAPER_DOC ||
        doc_internal_type==EDocFoivType.DOC_TYPE_311_DOC
        ){
         return false;        
     }
    return true;
}

        /// <summary>
        /// Only outgoing transport files qualify. They also need the SMEV flag and both a client id
        /// and a request id. Those ids are read only for transport rows and stay "" otherwise.
        /// </summary>
        public bool is_smev_tran_can_be_resended(){
                                         if(this.doc_internal_type==EDocFoivType.DOC_TYPE_440_TRANSP_FILE_FROM_KO || 
                                            this.doc_internal_type==EDocFoivType.DOC_TYPE_311_TRANSP_FILE_FROM_KO){
                                             if(is_smev && smev_client_id!="" && smev_zapros_id!=""){
                                                return true;
                                             }
                                         }
                                         return false;
        }

        /// <summary>
        /// Incoming transport files qualify with the SMEV flag and a request id alone; the client
        /// id is not checked here, unlike the outgoing case.
        /// </summary>
        public bool is_smev_tran_can_ack_resended(){
                                         if(this.doc_internal_type==EDocFoivType.DOC_TYPE_440_TRANSP_FILE_TO_KO || 
                                            this.doc_internal_type==EDocFoivType.DOC_TYPE_311_TRANSP_FILE_TO_KO){
                                             if(is_smev  && smev_zapros_id!=""){
                                                return true;
                                             }
                                         }
                                         return false;
        }

        /// <summary>
        /// True only for the three document types (440 document, 440 paper document, 311 document);
        /// every other internal type gives false.
        /// </summary>
        public bool is_es_type_document(){
            if(doc_internal_type==EDocFoivType.DOC_TYPE_311_TRANSP_FILE_FROM_KO ||
                doc_internal_type==EDocFoivType.DOC_TYPE_311_TRANSP_FILE_TO_KO ||
                doc_internal_type==EDocFoivType.DOC_TYPE_440_TRANSP_FILE_FROM_KO ||
                doc_internal_type==EDocFoivType.DOC_TYPE_440_TRANSP_FILE_TO_KO ||
                doc_internal_type==EDocFoivType.DOC_TYPE_440_KVIT_SPEC
                ){
                return false;
            }
            if(
                doc_internal_type==EDocFoivType.DOC_TYPE_440_DOC ||
                doc_internal_type==EDocFoivType.DOC_TYPE_440_PAPER_DOC ||
                doc_internal_type==EDocFoivType.DOC_TYPE_311_DOC
                ){
                return true;
            }
            return false;
        }
        /// <summary>
        /// Simply returns the transport flag, so every transport row answers true and every
        /// ordinary or separator row false.
        /// </summary>
        public override bool get_is_min_max_element(){
            return (is_transp_item);  //для открытия более менее приемлемого количества элементов в тр. архивах
        }

        /// <summary>
        /// Picks an index into a five-image tree list with its own colour names. Transport rows are
        /// always orange. Ordinary rows return -1 unless a rule below matches.
        /// </summary>
        protected int get_img_for_tree(){
            int img_orange=0;
            int img_grey=1;
            int img_red=2;
            int img_yellow=3;
            int img_green=4;
            if(is_transp_item){
                return img_orange;
            }
            int ind=-1;
            // The 311 checks are separate ifs, so a later match overrides an earlier one. Example:
            // a DOC_TYPE_311_DOC row is green whatever its tag, because that test runs last.
            if(volume==EFnsVolumeType.FNS_VOLUME_311){
                if(doc_tag==EFnsTagDocType.FNS_TAG_311_UV){ //KVIT_UVEDOM
                   if((proc_status&RBaseMessageInfo.FNS_STATUS_REPLIED)>0){
                     ind=img_red;
                   }else{
                     ind=img_grey;
                   }
                }
                if(doc_tag==EFnsTagDocType.FNS_TAG_311_FNS_OK ||
                   doc_tag==EFnsTagDocType.FNS_TAG_311_FSS_RECV ||
                   doc_tag==EFnsTagDocType.FNS_TAG_311_PFR_RECV||
                   doc_tag==EFnsTagDocType.SFR_TAG_311_KVIT_SMEV
                   ){
                     ind=img_grey;
                   }
                if(doc_tag==EFnsTagDocType.FNS_TAG_311_FNS_WARN){
                     ind=img_yellow;
                   }                
                if(doc_tag==EFnsTagDocType.FNS_TAG_311_FNS_ERROR||
                   doc_tag==EFnsTagDocType.FNS_TAG_311_FSS_CORR||
                   doc_tag==EFnsTagDocType.FNS_TAG_311_PFR_CORR){
                     ind=img_red;
                   }
                if(doc_internal_type==EDocFoivType.DOC_TYPE_311_DOC){
                     ind=img_green;
                }
            }
            // The 440 checks form an else-if chain on the internal type, so only one branch runs.
            // Receipts start grey and turn red on the replied bit (IZVTUB tag) or the warning bit
            // (KWTFCB tag).
            if(volume==EFnsVolumeType.FNS_VOLUME_440){
                if(doc_internal_type==EDocFoivType.DOC_TYPE_440_KVIT_FNS||doc_internal_type==EDocFoivType.DOC_TYPE_440_KVIT_IZVTUB){
                     ind=img_grey;
                     if(doc_tag==EFnsTagDocType.FNS_TAG_440_IZVTUB){
                           if((proc_status&RBaseMessageInfo.FNS_STATUS_REPLIED)>0){
                              ind=img_red;
                           }
                     }else
                     if(doc_tag==EFnsTagDocType.FNS_TAG_440_KWTFCB){ //подтв. поступления для ВБР
                           if((proc_status&RBaseMessageInfo.FNS_STATUS_WARN)>0){ 
                                ind=img_red;
                           }
                     }
                }else
                    if(doc_internal_type==EDocFoivType.DOC_TYPE_440_BZ1||doc_internal_type==EDocFoivType.DOC_TYPE_440_NOTIFICATION){
                     ind=img_grey;
                }else
                if(doc_internal_type==EDocFoivType.DOC_TYPE_440_KVIT_PB){
                     ind=img_grey;
                     // Two bits tested by literal mask: the 65536 bit makes the row yellow and the
                     // 16384 bit red. The red test comes second, so when both bits are set the row
                     // is red.
                     if((proc_status&65536u)>0){
                              ind=img_yellow;
                        }
                     if((proc_status&16384u)>0){
                              ind=img_red;
                        }
                }else
                if(doc_internal_type==EDocFoivType.DOC_TYPE_440_DOC){
                    ind=img_green;
                }
            }
            // Returns -1 when no rule matched, for example for a 440 type not listed above or a
            // volume other than 311 and 440.
            return  ind;
        }
        
        /// <summary>
        /// Picks the list-view image index. Separator rows get -1 (no image). Transport rows get 0,
        /// 1 or 2. Ordinary rows get an odd index from the tables below, and at the end that index
        /// is shifted by one when the row is linked to a transport archive.
        /// </summary>
        protected int get_img_idx(){
            if(is_space_elem){
                return -1;
            }
            // Send-error rule shared with the status text in the constructor: for 2026 rows any
            // positive code is an error, and for other rows code 0 is. Example: is_smev_2026 with
            // code 2 is an error, no flag with code 0 is an error, and code -1 is never one.
            bool has_smev_error=false;
            if(is_smev_2026 && smev_ko_res>0){
                has_smev_error= true;
            }
            if(!is_smev_2026 && smev_ko_res==0){
                has_smev_error= true;
            }
            // Outgoing transport rows: red for the replied bit, a send error or the fault flag,
            // else green when signed. Otherwise NARS/SFRS archives need code 1 to turn green, and
            // other 2026 archives need code 0. Incoming ones are red only on the replied bit.
            // Everything else falls back to 0.
            if(is_transp_item){
                if(doc_io_type==EDocIOType.DOC_OUT){
                    if((proc_status&(uint)RBaseMessageInfo.FNS_STATUS_REPLIED)>0 || has_smev_error || is_smev_send_fault){ //красный вопросительный, если нет отправки или опрос "отвечен"
                        return 2;
                    }
                    if((proc_status&(uint)RBaseMessageInfo.FNS_STATUS_SIGNED)>0 ){//зеленый, если отправлен
                        return 1;
                    }
                    //при отправках СМЭВ NARS/SFRS зеленый только при успешном КодОбр
                    if(file_name_short.StartsWith("NARS") ||file_name_short.StartsWith("SFRS")){
                        if(smev_ko_res==1 ){
                             return 1;
                        }
                    }else if(is_smev_2026 && smev_ko_res==0){
                        return 1;
                    }
                }else
                    if(doc_io_type==EDocIOType.DOC_IN){
                        if((proc_status&(uint)RBaseMessageInfo.FNS_STATUS_REPLIED)>0){ //СМЭВ сообщение с ошибкой!
                            return 2;
                        }
                    }

                return 0;
            }
            int idx=-1;
            // 311 rows: the tag tests are separate ifs and the DOC_TYPE_311_DOC block comes last.
            // Inside that block later tests override earlier ones, so the order of priority is:
            // minor warning, then FNS error, then FNS warning, then FSS, then FNS, then the plain
            // document.
            if(volume==EFnsVolumeType.FNS_VOLUME_311){
                if(doc_tag==EFnsTagDocType.FNS_TAG_311_UV){ //KVIT_UVEDOM
                   if((proc_status&RBaseMessageInfo.FNS_STATUS_REPLIED)>0){
                     idx=5;
                   }else{
                     idx=3;
                   }
                }
                // For this tag the error bit selects 3 and its absence 5, the opposite pairing to
                // the replied test on the FNS_TAG_311_UV tag just above.
                if(doc_tag==EFnsTagDocType.SFR_TAG_311_KVIT_SMEV ){
                    if((proc_status&RBaseMessageInfo.FNS_STATUS_ERROR)>0){
                        idx=3;
                    }else{
                        idx=5;
                    }
                }
                if(doc_tag==EFnsTagDocType.FNS_TAG_311_FNS_OK ||
                   doc_tag==EFnsTagDocType.FNS_TAG_311_FSS_RECV ||
                   doc_tag==EFnsTagDocType.FNS_TAG_311_PFR_RECV
                   ){
                     idx=3;
                   }
                if(doc_tag==EFnsTagDocType.FNS_TAG_311_FNS_WARN){
                     idx=7;
                   }                
                if(doc_tag==EFnsTagDocType.FNS_TAG_311_FNS_ERROR||
                   doc_tag==EFnsTagDocType.FNS_TAG_311_FSS_CORR||
                   doc_tag==EFnsTagDocType.FNS_TAG_311_PFR_CORR){
                     idx=5;
                   }
                // Each status group has a base index, the 7_RES bit adds 24, and the 5_RES bit,
                // tested after it, replaces the result with a listed value that follows no fixed
                // offset. Example: FNS_WARN plus FNS plus 7_RES goes 11, then 35, then 21, then
                // 45. Adding the FSS bit goes on to 23 and then 47, because FSS is tested after
                // FNS inside each group.
                if(doc_internal_type==EDocFoivType.DOC_TYPE_311_DOC){
                    idx=9;//green .doc
                    if((proc_status&RBaseMessageInfo.FNS_STATUS_7_RES)>0 ){//архив обработан хоть где-то
                       idx=33;//.doc
                    }
                    if((proc_status&RBaseMessageInfo.FNS_STATUS_5_RES)>0 ){//архив обработан хоть где-то
                       idx=57;//.doc
                    }

                    if((proc_status&RBaseMessageInfo.FNS_STATUS_FNS)>0){
                       idx=17;//.doc
                        if((proc_status&RBaseMessageInfo.FNS_STATUS_7_RES)>0 ){//архив обработан хоть где-то
                                idx=41;//.doc
                        }
                        if((proc_status&RBaseMessageInfo.FNS_STATUS_5_RES)>0 ){//архив обработан хоть где-то
                                idx=67;//.doc
                        }
                    }
                    if((proc_status&RBaseMessageInfo.FNS_STATUS_FSS)>0){
                       idx=19;//.doc
                        if((proc_status&RBaseMessageInfo.FNS_STATUS_7_RES)>0 ){//архив обработан хоть где-то
                                idx=43;//.doc
                        }
                        if((proc_status&RBaseMessageInfo.FNS_STATUS_5_RES)>0 ){//архив обработан хоть где-то
                                idx=63;//.doc
                        }
                    }
                    if((proc_status&RBaseMessageInfo.FNS_STATUS_FNS_WARN)>0){
                       idx=11;//.doc
                        if((proc_status&RBaseMessageInfo.FNS_STATUS_7_RES)>0 ){//архив обработан хоть где-то
                            idx=35;//.doc 
                        }
                        if((proc_status&RBaseMessageInfo.FNS_STATUS_5_RES)>0 ){//архив обработан хоть где-то
                                idx=59;//.doc
                        }
                        if((proc_status&RBaseMessageInfo.FNS_STATUS_FNS)>0){
                            idx=21;//.doc
                            if((proc_status&RBaseMessageInfo.FNS_STATUS_7_RES)>0 ){//архив обработан хоть где-то
                                idx=45;//.doc
                            }
                            if((proc_status&RBaseMessageInfo.FNS_STATUS_5_RES)>0 ){//архив обработан хоть где-то
                                idx=69;//.doc
                            }
                        }
                        if((proc_status&RBaseMessageInfo.FNS_STATUS_FSS)>0){
                            idx=23;//.doc
                            if((proc_status&RBaseMessageInfo.FNS_STATUS_7_RES)>0 ){//архив обработан хоть где-то
                                idx=47;//.doc
                            } 
                            if((proc_status&RBaseMessageInfo.FNS_STATUS_5_RES)>0 ){//архив обработан хоть где-то
                                idx=71;//.doc
                            }
                        }
                    }
                    if((proc_status&RBaseMessageInfo.FNS_STATUS_FNS_ERROR)>0){
                       idx=13;//.doc
                        if((proc_status&RBaseMessageInfo.FNS_STATUS_7_RES)>0 ){//архив обработан хоть где-то
                                idx=37;//.doc
                        }
                       if((proc_status&RBaseMessageInfo.FNS_STATUS_5_RES)>0 ){//архив обработан хоть где-то
                                idx=61;//.doc
                       }
                        if((proc_status&RBaseMessageInfo.FNS_STATUS_FNS)>0){
                            idx=25;//.doc
                            if((proc_status&RBaseMessageInfo.FNS_STATUS_7_RES)>0 ){//архив обработан хоть где-то
                                idx=49;//.doc
                            } 
                            if((proc_status&RBaseMessageInfo.FNS_STATUS_5_RES)>0 ){//архив обработан хоть где-то
                                idx=73;//.doc
                            }
                        }
                        if((proc_status&RBaseMessageInfo.FNS_STATUS_FSS)>0){
                            idx=27;//.doc
                            if((proc_status&RBaseMessageInfo.FNS_STATUS_7_RES)>0 ){//архив обработан хоть где-то
                                idx=51;//.doc
                            } 
                            if((proc_status&RBaseMessageInfo.FNS_STATUS_5_RES)>0 ){//архив обработан хоть где-то
                                idx=75;//.doc
                            }
                        }
                    }

                    if((proc_status&RBaseMessageInfo.FNS_STATUS_FNS_WARN_MINOR)>0){
                       idx=15;//.doc
                        if((proc_status&RBaseMessageInfo.FNS_STATUS_7_RES)>0 ){//архив обработан хоть где-то
                                idx=39;//.doc
                        }
                       if((proc_status&RBaseMessageInfo.FNS_STATUS_5_RES)>0 ){//архив обработан хоть где-то
                                idx=65;//.doc
                       }
                        if((proc_status&RBaseMessageInfo.FNS_STATUS_FNS)>0){
                            idx=29;//.doc
                            if((proc_status&RBaseMessageInfo.FNS_STATUS_7_RES)>0 ){//архив обработан хоть где-то
                                idx=53;//.doc
                            } 
                            if((proc_status&RBaseMessageInfo.FNS_STATUS_5_RES)>0 ){//архив обработан хоть где-то
                                idx=77;//.doc
                            }
                        }
                        if((proc_status&RBaseMessageInfo.FNS_STATUS_FSS)>0){
                            idx=31;//.doc
                            if((proc_status&RBaseMessageInfo.FNS_STATUS_7_RES)>0 ){//архив обработан хоть где-то
                                idx=55;//.doc
                            } 
                            if((proc_status&RBaseMessageInfo.FNS_STATUS_5_RES)>0 ){//архив обработан хоть где-то
                                idx=79;//.doc
                            }
                        }
                    }
                }
            }

            // 440 rows use a single else-if chain on the internal type. Receipts use 83 (grey) or
            // 85 (red). Notifications and PB receipts go from 83 to 87 on the SBOI bit and to 89
            // on NOT_FATAL or a send error. The later test wins when both apply.
            if(volume==EFnsVolumeType.FNS_VOLUME_440){
                if(doc_internal_type==EDocFoivType.DOC_TYPE_440_KVIT_FNS||doc_internal_type==EDocFoivType.DOC_TYPE_440_KVIT_IZVTUB){
                     idx=83;//серое
                     if(doc_tag==EFnsTagDocType.FNS_TAG_440_IZVTUB){
                           if((proc_status&RBaseMessageInfo.FNS_STATUS_REPLIED)>0){
                              idx=85;//красное
                           }
                     }else
                        if(doc_tag==EFnsTagDocType.FNS_TAG_440_KWTFCB){//подтверждение из НЧЭ отчёт ВБР
                            if((proc_status&RBaseMessageInfo.FNS_STATUS_WARN)>0){ 
                                idx=85;//красное
                            }  
                        }
                }else
                    if(doc_internal_type==EDocFoivType.DOC_TYPE_440_BZ1||doc_internal_type==EDocFoivType.DOC_TYPE_440_NOTIFICATION){
                     idx=83;//серое
                     if(doc_tag==EFnsTagDocType.FNS_TAG_440_NOT__DSB){
                        idx=85;//красное
                     }
                     // Only outgoing notifications look at the status bits and send errors.
                     // Incoming ones stay at 83 or 85, decided by their tag alone.
                     if(doc_io_type==EDocIOType.DOC_OUT){
                        if((proc_status&RBaseMessageInfo.FNS_STATUS_440_REC_SBOI)>0){
                              idx=87;//желтое
                        }
                        if((proc_status&RBaseMessageInfo.FNS_STATUS_440_NOT_FATAL)>0 || has_smev_error || is_smev_send_fault){
                              idx=89;//красное
                        }
                     }
                }else
                if(doc_internal_type==EDocFoivType.DOC_TYPE_440_KVIT_PB){
                     idx=83;//серое
                     if((proc_status&RBaseMessageInfo.FNS_STATUS_440_REC_SBOI)>0){
                              idx=87;//желтое
                     }
                     if((proc_status&RBaseMessageInfo.FNS_STATUS_440_NOT_FATAL)>0 || has_smev_error || is_smev_send_fault){
                              idx=89;//красное
                     }
                }else 
                if(doc_internal_type==EDocFoivType.DOC_TYPE_440_DOC){
                    // Outgoing documents start at 81. OPEN_ON_PB moves them to 91, and NOT_FATAL
                    // or a send error moves them to 93. The error checks come last, so they
                    // override OPEN_ON_PB.
                    if(doc_io_type==EDocIOType.DOC_OUT){
                        idx=81;//зеленое
                        if((proc_status&RBaseMessageInfo.FNS_STATUS_440_OPEN_ON_PB)>0){
                             idx=91; //желтое
                        }
                        if((proc_status&RBaseMessageInfo.FNS_STATUS_440_NOT_FATAL)>0){
                             idx=93; //красное с ошибкой
                        }
                        if(has_smev_error || is_smev_send_fault){
                             idx=93; //красное с ошибкой
                        }
                    }else{
                        idx=81;//зеленое
                        // Incoming documents with any of the three archive flags form three
                        // families, each with a base and three markers that add 12, 14 and 16: 95
                        // (107/109/111), 97 with IS_KWTFCB (113/115/117) and 99 with HAS_IZV_TUB
                        // (119/121/123). HAS_IZV_TUB is tested last and wins, and WAIT_MORE beats
                        // WAIT, which beats NEW_AK.
                        if((proc_status&RBaseMessageInfo.FNS_STATUS_440_IS_ORCHIVED)>0 || (proc_status&RBaseMessageInfo.FNS_STATUS_440_NOT_NEED_PROCESS)>0 ||  (proc_status&RBaseMessageInfo.FNS_STATUS_440_ARCHIVED)>0 ){
                             idx=95; //серое
                             if((proc_status&RBaseMessageInfo.FNS_STATUS_440_HAS_NEW_AK)>0){
                                idx=107;
                             }
                             if((proc_status&RBaseMessageInfo.FNS_STATUS_440_WAIT_KWTFCB)>0){
                                idx=109;
                             }
                             if((proc_status&RBaseMessageInfo.FNS_STATUS_440_WAIT_MORE_KWTFCB)>0){
                                idx=111;
                             }
                             if((proc_status&RBaseMessageInfo.FNS_STATUS_440_IS_KWTFCB)>0){
                                    idx=97;
                                    if((proc_status&RBaseMessageInfo.FNS_STATUS_440_HAS_NEW_AK)>0){
                                            idx=113;
                                    }
                                    if((proc_status&RBaseMessageInfo.FNS_STATUS_440_WAIT_KWTFCB)>0){
                                            idx=115;
                                    }
                                    if((proc_status&RBaseMessageInfo.FNS_STATUS_440_WAIT_MORE_KWTFCB)>0){
                                            idx=117;
                                    }
                              }
                              if((proc_status&RBaseMessageInfo.FNS_STATUS_440_HAS_IZV_TUB)>0){
                                     idx=99;
                                     if((proc_status&RBaseMessageInfo.FNS_STATUS_440_HAS_NEW_AK)>0){
                                          idx=119;
                                     }
                                     if((proc_status&RBaseMessageInfo.FNS_STATUS_440_WAIT_KWTFCB)>0){
                                          idx=121;
                                     }
                                     if((proc_status&RBaseMessageInfo.FNS_STATUS_440_WAIT_MORE_KWTFCB)>0){
                                          idx=123;
                                     }
                              }
                        }else
                            if((proc_status&RBaseMessageInfo.FNS_STATUS_440_OUT_PROCESSED)>0){
                              idx=101;
                        }else
                            if((proc_status&RBaseMessageInfo.FNS_STATUS_440_OUT_SENDED)>0){
                              idx=103;
                        }else
                            if((proc_status&RBaseMessageInfo.FNS_STATUS_440_OUT_ACK)>0){
                              idx=105;
                        }
                    }
                }
            }
            // Ordinary rows linked to a transport archive (tr_file_id not -1) move to the next
            // index. Example: an outgoing 440 document with no status bits in archive 12 goes from
            // 81 to 82. A row with no image (-1) is never shifted to 0.
            if(tr_file_id!=-1 && idx!=-1 ){
                idx+=1;
            }
            return idx;
        }

        #region PROPERTIES
        public string doc_file_name {get{
                                        return file_name_short;
                                     }
                                    } 
        /// <summary>
        /// Both ids are -1 when the row has no parent or root, because the constructor leaves the
        /// -1 defaults when the columns are NULL.
        /// </summary>
        public long parent_doc_id {get{
                                          return fk_doc_parent_id;
                                     }
                                  }  
        public long root_doc_id {get{
                                       return fk_doc_root_id;
                                    }
                                } 
        public DateTime date_q_smev{get{
                                            return smev_q_date_time;
                                         }
                                   }
        public DateTime date_create{get{
                                           return dt_create;
                                         }
                                   }
        public EDocFoivType doc_type{get{
                                         return doc_internal_type;
                                     }
                                    }
        public bool get_is_ens {get{return is_ens;}}
        public bool get_is_smev {get{return is_smev;}}
        public string get_smev_client_id {get{return smev_client_id;}}
        public string get_smev_zapr_id {get{return smev_zapros_id;}}

        /// <summary>
        /// The label is the short file name, and the same tree image index (from get_img_for_tree)
        /// serves as normal and selected image. A null array gives a leaf node. Tag points back to
        /// this element so tree handlers can reach its fields.
        /// </summary>
        public TreeNode create_node_item( TreeNode[] childer){
                                            int idx_img=get_img_for_tree();
                                            TreeNode node=null;
                                            if(childer==null){
                                                node=new TreeNode(file_name_short,idx_img,idx_img);
                                            }else{
                                                node=new TreeNode(file_name_short,idx_img,idx_img,childer);
                                            }
                                         node.Tag= this;
                                         return node;
                                      }
        /// <summary>
        /// Transport rows get a light grey background only while the base filter is not minimized.
        /// Color.Empty keeps the list view's default colour.
        /// </summary>
        protected override Color get_item_back_color(){
                                        if(is_transp_item && filter_is_minimized_state==false){
                                            return Color.FromArgb(240,240,240);
                                        }
                                        return Color.Empty;
                                      }
            /// <summary>
            /// The two receipt types KVIT_UV and KVIT_IZVTUB are drawn in grey text; every other
            /// type keeps the default foreground.
            /// </summary>
            protected override Color get_item_fore_color(){
                                       if(this.doc_internal_type==EDocFoivType.DOC_TYPE_311_KVIT_UV||
                                          this.doc_internal_type==EDocFoivType.DOC_TYPE_440_KVIT_IZVTUB ){
                                           return Color.FromArgb(180,180,180);
                                       }
                                       return Color.Empty;
                             }
        /// <summary>
        /// Builds one cell array sized to the filter's maximum column count, pre-filled with "", so
        /// hidden or unmapped columns stay blank. Every header key looked up here must exist in
        /// columns, because a missing key yields null and the RCColumn access then throws
        /// NullReferenceException.
        /// </summary>
        protected override ListViewItem create_lv_item(SortedList columns){
                ListViewItem item=null;
                string[] array=new string[RCMFilterBase.get_max_col_number()];
                for(int i=0;i<RCMFilterBase.get_max_col_number();++i){
                    array[i]="";
                }
                // Separator rows fill every cell with "..." and get no image, and none of the data
                // fields is looked at.
                if(is_space_elem){
                    for(int i=0;i<RCMFilterBase.get_max_col_number();++i){
                            array[i]="...";
                    }
                    item =new ListViewItem(array);
                    return item;
                }
                string str_value="";
                if(((RCColumn)columns["дата загрузки файла"]).is_on){
                    str_value="";
                    // Ordinary rows show the creation time in this column. Transport rows show the
                    // attachment name instead, but only when its stem differs from the file name's
                    // stem (ignoring case). Example: file "A.zip" and attachment "a.xml" leave the
                    // cell empty, while attachment "b.xml" shows "b.xml".
                    if(dt_create!=DateTime.MinValue && is_transp_item==false){
                        str_value+=(dt_create).ToString("dd.MM.yyyy HH:mm");
                    }
                    if(is_transp_item && att_fname_short!="" && Path.GetFileNameWithoutExtension(att_fname_short).ToLower() != Path.GetFileNameWithoutExtension(file_name_short).ToLower()){
                        str_value=att_fname_short;
                    }
                    array[(columns["дата загрузки файла"] as RCColumn).col_pos]=str_value;
                }
                if(((RCColumn)columns["дата извлеч.СМЭВ"]).is_on){
                    str_value="";
                    // The SMEV queue time is shown only for ordinary rows, even though the
                    // constructor also reads dt_q_smev for transport rows.
                    if(smev_q_date_time!=DateTime.MinValue && is_transp_item==false){
                        str_value+=(smev_q_date_time).ToString("dd.MM.yyyy HH:mm");
                    }
                    array[(columns["дата извлеч.СМЭВ"] as RCColumn).col_pos]=str_value;
                }
                str_value="";
                if(((RCColumn)columns["имя файла"]).is_on){
                    str_value="";
                    str_value+=file_name_short;
                    // Transport rows append their file count. Example: tr_f_count 5 with
                    // _rt_real_f_count 3 gives "name* [3 из 5]". A real count of 0, or of 5 or
                    // more, gives "name  [5]" instead.
                    if(tr_f_count>0 && is_transp_item ){
                        if(_rt_real_f_count>0 && _rt_real_f_count<tr_f_count){
                            str_value+="* ["+_rt_real_f_count.ToString()+" из "+tr_f_count.ToString()+"]";
                        }else{
                              str_value+="  ["+tr_f_count.ToString()+"]";
                        }
                    }
                    array[(columns["имя файла"] as RCColumn).col_pos]=str_value;
                }
                str_value="";
                if(((RCColumn)columns["дата док."]).is_on){
                    if(dt_doc_date!=DateTime.MinValue){
                        // ToShortDateString follows the current culture, unlike the fixed
                        // "dd.MM.yyyy HH:mm" pattern used for the other date columns above.
                        array[(columns["дата док."] as RCColumn).col_pos]=dt_doc_date.ToShortDateString();
                    }
                }
                if(((RCColumn)columns["рекв. документа"]).is_on){
                    // Built from the short requisites: transport rows add the SMEV ending and
                    // ordinary rows get an ENS prefix, independently of the ENS ending stored in
                    // doc_req_long.
                    string req=doc_req_short;
                    if(is_transp_item){
                        if(is_smev){
                            req+=" (СМЭВ)";
                        }
                    }else{
                        if(is_ens){
                            req="[ЕНС] "+req;
                        }
                    }
                    array[(columns["рекв. документа"] as RCColumn).col_pos]= req;
                }
                if(((RCColumn)columns["корневой документ"]).is_on){
                    str_value="";
                    str_value=file_name_short_root;
                    array[(columns["корневой документ"] as RCColumn).col_pos]=str_value;
                }
                if(((RCColumn)columns["результат обработки"]).is_on){
                    array[(columns["результат обработки"] as RCColumn).col_pos]= this.proc_status_st;
                }
                // The time test runs before the column lookup, and && stops early, so these four
                // headers are looked up only when that time is actually set.
                if(evt_time_pb!=DateTime.MinValue && ((RCColumn)columns["Время обр.(PB1/2)"]).is_on){
                    array[(columns["Время обр.(PB1/2)"] as RCColumn).col_pos]=base_utils.date_time_to_string_ai(evt_time_pb);
                }
                if(evt_time_fns!=DateTime.MinValue && ((RCColumn)columns["получен ФНС"]).is_on){
                    array[(columns["получен ФНС"] as RCColumn).col_pos]=base_utils.date_time_to_string_ai(evt_time_fns);
                }
                if(evt_time_fss!=DateTime.MinValue && ((RCColumn)columns["получен СФР"]).is_on){
                    array[(columns["получен СФР"] as RCColumn).col_pos]=base_utils.date_time_to_string_ai(evt_time_fss);
                }
                if(evt_time_pfr!=DateTime.MinValue && ((RCColumn)columns["получен ПФР"]).is_on){
                    array[(columns["получен ПФР"] as RCColumn).col_pos]=base_utils.date_time_to_string_ai(evt_time_pfr);
                }
                if( ((RCColumn)columns["правило."]).is_on){
                    array[(columns["правило."] as RCColumn).col_pos]= rule_str_name;
                }
                // The image index is passed only when it is non-negative. Otherwise the item is
                // created without one.
                int idx_img=get_img_idx();
                if(idx_img>=0){
                    item =new ListViewItem(array,idx_img);
                }else{
                    item=new ListViewItem(array);
                }
                return item;
            }

        /// <summary>
        /// Loads extra detail for get_full_info through separate queries keyed on id, which for
        /// transport rows holds the transport file id. Each reader is closed before the next query.
        /// Transport rows also overwrite dt_create with the archive's crea_time. Paths are joined
        /// with Path.Combine: "D:\res" with "a.xml" gives "D:\res\a.xml".
        /// </summary>
        public void cache_info(PsDb db_conn){
            NpgsqlDataReader reader=null;
            if( this.doc_internal_type==EDocFoivType.DOC_TYPE_311_TRANSP_FILE_FROM_KO || 
                  this.doc_internal_type==EDocFoivType.DOC_TYPE_311_TRANSP_FILE_TO_KO ||
                  this.doc_internal_type==EDocFoivType.DOC_TYPE_440_TRANSP_FILE_FROM_KO || 
                  this.doc_internal_type==EDocFoivType.DOC_TYPE_440_TRANSP_FILE_TO_KO
                ){
                db_conn.do_exec_query("SELECT * FROM s_tr_files WHERE tr_file_id = "+id.ToString(),out reader,true,false);
                if (reader.Read()){
                     if(reader["f_path"]!=DBNull.Value){
                            inf_full_reserv_path= reader["f_path"] as string;
                            inf_full_reserv_path=Path.Combine(inf_full_reserv_path,file_name_short);
                     }
                    dt_create=(DateTime)reader["crea_time"];
                }
                reader.Close();
            }else{
                db_conn.do_exec_query("SELECT * FROM s_fns_files WHERE file_id = "+id.ToString(),out reader,true,false);
                if (reader.Read()){
                        if(reader["f_path_reserv"]!=DBNull.Value){
                            inf_full_reserv_path= reader["f_path_reserv"] as string;
                            inf_full_reserv_path=Path.Combine(inf_full_reserv_path,file_name_short);
                    }
                }
                reader.Close();
                // An ordinary row linked to a transport archive by both id and name also gets that
                // archive's backup path. Otherwise inf_full_reserv_path_tran_file keeps its
                // previous value.
                if(tr_file_id>0 && tr_file_name_short!=""){
                    db_conn.do_exec_query("SELECT * FROM s_tr_files WHERE tr_file_id = "+tr_file_id.ToString(),out reader,true,false);
                    if (reader.Read()){
                        if(reader["f_path"]!=DBNull.Value){
                                inf_full_reserv_path_tran_file= reader["f_path"] as string;
                                inf_full_reserv_path_tran_file=Path.Combine(inf_full_reserv_path_tran_file,tr_file_name_short);
                        }
                    }
                    reader.Close();
                }
            }
            // The body is reset before the query, so a missing row or a NULL body leaves ""
            // instead of the not-loaded placeholder the field starts with.
            inf_body_content="";
            db_conn.do_exec_query("SELECT body_long FROM s_fns_files_ext WHERE file_id = "+id.ToString(),out reader,true,false);
            if (reader.Read()){
                if(reader["body_long"]!=DBNull.Value){
                    inf_body_content= reader["body_long"] as string;
                }
            }
            reader.Close();
        }
        public override bool get_is_space_element(){
            return is_space_elem;
        }
        /// <summary>
        /// Builds the detail text as two-space-indented lines joined by CRLF. The label for
        /// dt_doc_date depends on the kind of row. The status section covers the same nine types as
        /// the constructor. The backup-path line shows a placeholder until cache_info has found a
        /// path. A SMEV block is added only for transport rows.
        /// </summary>
        public string get_full_info(){
            string output="";
            string ttt="  ";
            output=ttt+"Тип: "+doc_req_long;
            output+="\r\n"+ttt+"Дата загрузки в систему: "+base_utils.date_time_to_string_ai(dt_create);
            if(smev_q_date_time!=DateTime.MinValue){
                output+="\r\n"+ttt+"Дата извлечения из очереди СМЭВ: "+base_utils.date_time_to_string_ai(smev_q_date_time);
            }
            
            if(this.is_transp_item==true){
                output+="\r\n"+ttt+"Дата транспортного архива: "+base_utils.date_time_to_string_ai(dt_doc_date);
            }else if(doc_internal_type==EDocFoivType.DOC_TYPE_311_KVIT_FOIV || 
                     doc_internal_type==EDocFoivType.DOC_TYPE_311_KVIT_UV     ||
                     doc_internal_type==EDocFoivType.DOC_TYPE_440_KVIT_FNS    ||
                     doc_internal_type==EDocFoivType.DOC_TYPE_440_KVIT_IZVTUB
                    ){
                output+="\r\n"+ttt+"Дата проверки: "+base_utils.date_time_to_string_ai(dt_doc_date);
            }else{
                output+="\r\n"+ttt+"Дата документа: "+base_utils.date_time_to_string_ai(dt_doc_date);
            }
            if(doc_internal_type==EDocFoivType.DOC_TYPE_311_DOC ||
               doc_internal_type==EDocFoivType.DOC_TYPE_440_DOC ||
               doc_internal_type==EDocFoivType.DOC_TYPE_440_PAPER_DOC ||
                 doc_internal_type==EDocFoivType.DOC_TYPE_440_KVIT_PB ||
                 doc_internal_type==EDocFoivType.DOC_TYPE_440_TRANSP_FILE_FROM_KO||
                doc_internal_type==EDocFoivType.DOC_TYPE_311_TRANSP_FILE_FROM_KO ||
                doc_internal_type==EDocFoivType.DOC_TYPE_440_TRANSP_FILE_TO_KO||
                doc_internal_type==EDocFoivType.DOC_TYPE_440_BZ1||
                doc_internal_type==EDocFoivType.DOC_TYPE_440_NOTIFICATION
                ){
                output+="\r\n"+ttt+"Статус обработки: ";
                // An empty long status, for example a row with no status bits in a listed type,
                // shows an explicit no-status marker instead of nothing.
                if(proc_status_st_long==""){
                    output+="<<Без статуса>>";
                }else{
                    output+=proc_status_st_long;
                    // For outgoing transport files the archive check date is appended on the same
                    // line. For other listed types it gets its own line, and only for outgoing
                    // rows.
                    if(this.doc_internal_type==EDocFoivType.DOC_TYPE_311_TRANSP_FILE_FROM_KO ||
                       this.doc_internal_type==EDocFoivType.DOC_TYPE_440_TRANSP_FILE_FROM_KO
                       ){
                        if(evt_time_arch_check!=DateTime.MinValue){
                                output+=", дата проверки - "+base_utils.date_time_to_string_ai(evt_time_arch_check);
                        }
                    }else{
                        if(evt_time_arch_check!=DateTime.MinValue && doc_io_type==EDocIOType.DOC_OUT){
                                output+="\r\n"+ttt+"Дата проверки транспортного архива с данным файлом: "+base_utils.date_time_to_string_ai(evt_time_arch_check);
                        }
                    }
                }
            }
            if(inf_own_process_status!="" && this.is_transp_item==false){
                    output+="\r\n"+ttt+"Результаты обработки (по содержимому): ";
                    output+=inf_own_process_status;
                    output+="\r\n";
            }
            if(this.is_transp_item && this.tr_f_count>0){
                output+="\r\n"+ttt+"Количество файлов в архиве: "+tr_f_count.ToString();
            }
            if(is_transp_item==false && this.tr_file_name_short!=""){
                output+="\r\n"+ttt+"Файл трансп.архива: "+tr_file_name_short;
            }
            if(att_fname_short!=""){
                output+="\r\n"+ttt+"Файл вложения сообщения: "+att_fname_short;
            }
            output+="\r\n"+ttt+"Путь к файлу (бэкап): ";
            if(inf_full_reserv_path!=""){
                output+=inf_full_reserv_path;
            }else{
                output+="<<файл не был зарезервирован>>";
            }
            if(is_transp_item==false && inf_full_reserv_path_tran_file!=""){
                output+="\r\n"+ttt+"Путь к траспортному файлу (бэкап): "+inf_full_reserv_path_tran_file;
            }
            if(this.is_transp_item){
                if(smev_client_id!=""){
                    output+="\r\n"+ttt+"СМЭВ clientId: "+smev_client_id;
                }
                if(smev_zapros_id!=""){
                    output+="\r\n"+ttt+"СМЭВ ИдЗапрос: "+smev_zapros_id;
                }
                 if(smev_message_id!=""){
                    output+="\r\n"+ttt+"СМЭВ MessageId: "+smev_message_id;
                }
                if(is_smev_send_fault){
                    output+="\r\n"+ttt+"ОТПРАВКА ТР.АРХИВА ОТКЛОНЕНА АДАПТЕРОМ. см. журнал ошибок!";
                }
                // A received code (anything but -1) is printed as is. Without one, an outgoing
                // archive with both ids gets a "still waiting" line, and any other row gets
                // nothing.
                if(this.smev_ko_res!=-1){
                    output+="\r\n"+ttt+"CМЭВ Статус приема (..Response): КодОбр="+this.smev_ko_res;
                }else if(smev_client_id!="" && smev_zapros_id!="" && this.doc_io_type==EDocIOType.DOC_OUT){
                    output+="\r\n"+ttt+"CМЭВ Статус приема (..Response): <Подтверждение по СМЭВ пока не пришло...>";
                }
                
            }
            return output;
        }

        /// <summary>
        /// Returns null unless the row is a 311 incoming file with the SMEV flag. An SFRW prefix
        /// (any case, e.g. "sfrw_1.zip") selects the FSR flow and any other name the FNS flow.
        /// </summary>
        public EFns311OptInArchSorting? get_in_311_smev_flow_type(){
            if(volume!=EFnsVolumeType.FNS_VOLUME_311){return null;}
            if(doc_io_type!=EDocIOType.DOC_IN){return null;}
            if(is_smev){
                if(this.file_name_short.ToUpper().StartsWith("SFRW")){
                    return EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FSR;
                }
                return EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FNS;
            }
            return null;
        }

        /// <summary>
        /// For 440 incoming files a value is always returned, without looking at the SMEV flag.
        /// FNS1_/FNS2_ prefixes give 6952, UNS_ gives 403, and any other name gives the generic
        /// SMEV flow.
        /// </summary>
        public EFns440OptInArchSorting? get_in_440_smev_flow_type(){
            if(volume!=EFnsVolumeType.FNS_VOLUME_440){return null;}
            if(doc_io_type!=EDocIOType.DOC_IN){return null;}
            if(file_name_short.ToUpper().StartsWith("FNS1_") || file_name_short.ToUpper().StartsWith("FNS2_")){
                return EFns440OptInArchSorting.FNS_IN_SORT_SMEV_6952;
            }
            if(file_name_short.ToUpper().StartsWith("UNS_")){
                return EFns440OptInArchSorting.FNS_IN_SORT_SMEV_403;
            }
            return EFns440OptInArchSorting.FNS_IN_SORT_SMEV;
        }

        /// <summary>
        /// For 440 outgoing files a stored mode of SEL_403 or 6952_ONLY is returned as is. Any
        /// other stored mode, or none, falls back to the SMEV flag: SEL when set, otherwise null.
        /// </summary>
        public  EFns440OptOutEsSorting? get_out_440_smev_flow_type(){
            if(volume!=EFnsVolumeType.FNS_VOLUME_440){return null;}
            if(doc_io_type!=EDocIOType.DOC_OUT){return null;}
            
            if(out_440_smev_mode== EFns440OptOutEsSorting.FNS_OUT_SMEV_SEL_403){
                    return EFns440OptOutEsSorting.FNS_OUT_SMEV_SEL_403;
            }
            if(out_440_smev_mode==EFns440OptOutEsSorting.FNS_OUT_SMEV_6952_ONLY){
                    return EFns440OptOutEsSorting.FNS_OUT_SMEV_6952_ONLY;
            }
            if(is_smev){
                return EFns440OptOutEsSorting.FNS_OUT_SMEV_SEL;
            }
            return null;
        }

        /// <summary>
        /// For 311 outgoing SMEV files an SFRS prefix (any case) selects the SFR-only flow and
        /// other names the FNS-only flow. Files without the SMEV flag get null.
        /// </summary>
        public EFns311OptOutEsSorting? get_out_311_smev_flow_type(){
            if(volume!=EFnsVolumeType.FNS_VOLUME_311){return null;}
            if(doc_io_type!=EDocIOType.DOC_OUT){return null;}
            if(this.file_name_short.ToUpper().StartsWith("SFRS") && is_smev){
                return EFns311OptOutEsSorting.FNS_OUT_311_SMEV_SFR_ONLY;
            }
            if(is_smev){
                   return EFns311OptOutEsSorting.FNS_OUT_311_SMEV_FNS_ONLY;
            }
            return null;
        }

        #endregion

        #region IMPLEMENT_NECESSARY_GETS
                public EFnsVolumeType get_volume_type(){return volume;}
                public EDocIOType get_io_type(){return doc_io_type;}
                public EDocFoivType get_doc_int_type(){return doc_internal_type; }
                public bool is_space_el(){return is_space_elem;}
        #endregion
        #region FNS_ATTRIBUTES
        protected bool is_ens = false;
        protected bool is_smev = false;
        /// <summary>
        /// Set by the constructor from the transport archive name prefix. It reverses how
        /// smev_ko_res is read when choosing the error text and images.
        /// </summary>
        protected bool is_smev_2026 = false;
        protected bool is_transp_item=false; //для фильтра только. Взависимости от этого флага работает поиск по документам из реестра или из трансп.архива
        protected bool is_space_elem = false; //пустышка для выдачи разделительной строки

        /// <summary>
        /// Defaults to 311, which separator rows keep because they return before volume_id is read.
        /// </summary>
        protected EFnsVolumeType  volume=EFnsVolumeType.FNS_VOLUME_311;
        protected EFnsTagDocType doc_tag;  //successfull flw type or error flow type  -необходимо значение из XML
        protected EDocFoivType doc_internal_type;
        protected EDocIOType doc_io_type;
        /// <summary>
        /// Status bit set read from the database. For transport rows only the archived, signed and
        /// replied bits are kept, and ordinary rows may have a second status word ORed in.
        /// </summary>
        protected uint proc_status;
        /// <summary>
        /// Both status strings stay "" for types outside the status list, but they can still
        /// receive the send-error ending.
        /// </summary>
        protected string proc_status_st="";
        protected string proc_status_st_long="";

        /// <summary>
        /// DateTime.MinValue marks a time that was not set. Every display method checks for it
        /// before formatting a time, except the creation time and document date lines in
        /// get_full_info, which print it anyway.
        /// </summary>
        protected DateTime evt_time_pb=DateTime.MinValue;
        protected string smev_client_id="";       //для транспортного архива по СМЭВ
        protected string smev_zapros_id="";
        protected string smev_message_id="";
        protected DateTime smev_q_date_time=DateTime.MinValue; //ДЛЯ ТР. АРХИВА ИЗ СМЭВ
        protected bool is_smev_send_fault; //ОШИБКА отправки сообщения в ЕНС СМЭВ!!! В транспортном архиве
        /// <summary>
        /// -1 means no response code was read. Positive or zero codes count as errors depending on
        /// is_smev_2026.
        /// </summary>
        protected short smev_ko_res=-1; //Ответ СМЭВ на подтверждиние сообщения о прибытии ТР АРХ !!! В транспортном архиве
        protected DateTime evt_time_arch_check=DateTime.MinValue;
        protected DateTime evt_time_fns=DateTime.MinValue;
        protected DateTime evt_time_pfr=DateTime.MinValue;
        protected DateTime evt_time_fss=DateTime.MinValue;

        protected DateTime dt_create= DateTime.MinValue;
        protected DateTime dt_doc_date = DateTime.MinValue;
        protected string doc_req_short="";
        protected string doc_req_long="";
        protected string file_name_short="";
        protected string file_name_short_root="";
        protected string file_name_full="";
        protected long fk_doc_parent_id=-1;
        protected long fk_doc_root_id=-1;
        protected long rule_id=-1;
        protected string rule_str_name="";

        /// <summary>
        /// Used as a count in the list label and the detail text, and tested in create_lv_item only
        /// together with the transport flag.
        /// </summary>
        protected int tr_f_count=0;//количество файлов в тр.архиве загружаем как признак типа тр.архива +делаем из него дерево
        /// <summary>
        /// -1 means "not linked"; get_img_idx and cache_info test against it, and for transport
        /// rows the constructor copies this value into id.
        /// </summary>
        protected int tr_file_id=-1; //для обычных файлов указывает где он должен быть ! в каком ТР.АРХИВЕ он есть, если он там есть...
        protected string tr_file_name_short=""; //для обычных файлов указывает где он должен быть ! в каком ТР.АРХИВЕ он есть, если он там есть...
        /// <summary>
        /// These public fields stay "" until cache_info fills the backup paths, and the constructor
        /// fills inf_own_process_status from str_proc_res for ordinary rows.
        /// </summary>
        public string inf_full_reserv_path = "";
        public string inf_full_reserv_path_tran_file= "";
        public string inf_own_process_status = "";
        /// <summary>
        /// Placeholder shown until cache_info runs; after that it holds the body text or "".
        /// </summary>
        public string inf_body_content="<<Содержимое не загружено>>";
        protected string att_fname_short="";

        /// <summary>
        /// Null when smev_flow_type is NULL; it picks the ENS ending in the constructor and part of
        /// the result of get_out_440_smev_flow_type.
        /// </summary>
        protected EFns440OptOutEsSorting? out_440_smev_mode;
        #endregion
    }
}
