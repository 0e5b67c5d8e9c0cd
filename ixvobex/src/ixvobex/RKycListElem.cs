/*
 * Models one row of a document list or tree: a document, a transport file, a receipt, or a
 * placeholder row. The reader constructor fills the fields from one PostgreSQL result row.
 * is_tran_item and is_doc_item tell a transport-file row from a document row by comparing id with
 * tr_file_id. cache_info has to run with a live connection before get_full_info can return the
 * text that cache_info builds, except for receipt elements, which take their name, image and info
 * from receipt_info. create_node_item and create_lv_item turn the element into TreeView and
 * ListView entries. Their images and colours are picked from direction, last status and load-error
 * fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using lkcb_workflow;
using Npgsql;
using System.Drawing;
using ICSharpCode.SharpZipLib.Zip;
using System.Xml.Serialization;


namespace ixvobex
{
  public class RKycListElem : RMessageListElemBase
  {
    //общ. свойства для всех
    protected bool     is_space_elem = false;//элемент с пустым значением для пустого списка
    /// <summary>
    /// When this equals id, the element stands for the transport file itself; otherwise it is a
    /// document inside that file.
    /// </summary>
    protected long     tr_file_id = 0;//для всех
    protected int      tr_file_count = 0;
    protected string   tr_file_name_short = "";
    protected string   tr_regnum = "";
    protected DateTime tr_regnum_dt = DateTime.MinValue;

    //для итемов ответов и отчетов
    protected string      file_name_short = "";//у ZIP -сообщения - это имя сообщения (не файла)
    protected EDocIOType  doc_io_type = EDocIOType.DOC_IN;
    public DateTime       dt_create = DateTime.MinValue;
    public DateTime       dt_send = DateTime.MinValue;//не у всех
    public DateTime       dt_doc_date = DateTime.MinValue;
    protected string      guid = "";
    protected string      st_tran_guid = "";
    /// <summary>
    /// -1 means no status came from the database; get_img_idx and get_item_back_color pass it to
    /// RP5Helper status checks.
    /// </summary>
    protected int         tr_last_status_i = -1;
    protected string      tr_last_status_txt = "";
    protected DateTime    tr_last_status_dt = DateTime.MinValue;
    /// <summary>
    /// Read only for incoming rows; any nonzero value makes get_item_back_color return a highlight
    /// colour.
    /// </summary>
    protected uint        in_proc_err = 0;
    protected string      in_proc_err_msg = "";

    //здесь используются для док. 303 Ту -квитанций
    protected EDocKycInternalType doc_type = EDocKycInternalType.DOC_TYPE_KYC_IN_DOC;
    /// <summary>
    /// A non-null value makes is_p5_kvit true and makes cache_info do nothing; name, tree image and
    /// full info then come from this object.
    /// </summary>
    protected RP5ReceiptInfo receipt_info = null;

    //для доп инфо
    protected string      f_path_backup = "";
    /// <summary>
    /// Filled only by cache_info; returned by get_full_info when there is no receipt.
    /// </summary>
    protected string      summary_text_info = "";//информация о всей порции + файл бэкап

    /// <summary>
    /// Placeholder row: only the flag is set, so create_lv_item renders "..." in every column.
    /// </summary>
    public RKycListElem()  //фиктивный элемент
    {
      is_space_elem = true;
    }
    /// <summary>
    /// Receipt elements store a new RP5ReceiptInfo built from the argument and are also flagged as
    /// placeholders, so is_doc_item returns false for them.
    /// </summary>
    public RKycListElem(RP5ReceiptInfo _receipt_info)
    {
      receipt_info = new RP5ReceiptInfo(_receipt_info);
      is_space_elem = true;
    }
    /// <summary>
    /// Copies every field; receipt_info is rebuilt through the RP5ReceiptInfo constructor instead
    /// of sharing the other element's reference.
    /// </summary>
    public RKycListElem(RKycListElem other):base(other)
    {
      this.is_space_elem = other.is_space_elem;
      this.tr_file_id = other.tr_file_id;
      this.tr_file_count = other.tr_file_count;
      this.tr_file_name_short = other.tr_file_name_short;      
      this.tr_regnum = other.tr_regnum;
      this.tr_regnum_dt = other.tr_regnum_dt; 

      this.file_name_short = other.file_name_short;
      this.doc_io_type = other.doc_io_type;

      this.doc_type = other.doc_type;

      this.dt_create = other.dt_create;
      this.dt_doc_date = other.dt_doc_date;
      this.dt_send = other.dt_send;
      this.guid = other.guid;
      this.st_tran_guid = other.st_tran_guid;

      this.tr_last_status_i = other.tr_last_status_i;
      this.tr_last_status_txt = other.tr_last_status_txt;
      this.tr_last_status_dt = other.tr_last_status_dt;

      this.in_proc_err = other.in_proc_err;
      this.in_proc_err_msg = other.in_proc_err_msg;

      this.summary_text_info = other.summary_text_info;
      this.f_path_backup = other.f_path_backup;

      if (other.receipt_info != null)
      {
        this.receipt_info = new RP5ReceiptInfo(other.receipt_info);
      }
    }
    /// <summary>
    /// Precondition: the columns cast directly here (file_id, io_type, doc_internal_type,
    /// tr_file_count, dt_create, and in_proc_status for incoming rows) must not be DBNull, or the
    /// cast throws InvalidCastException.
    /// </summary>
    public RKycListElem(NpgsqlDataReader reader, bool _is_tran_file)
    {
      this.id = (int)(reader["file_id"]);
      if (reader["tr_file_id"] != System.DBNull.Value)
      {
        this.tr_file_id = (int)(reader["tr_file_id"]);
      }
      //проверим - входящий или исходящий
      int zzz = (int)(reader["io_type"]);
      // Only io_type 1 counts as incoming; every other value, including 0, is treated as outgoing.
      if (zzz == 1)
      {
        doc_io_type = EDocIOType.DOC_IN;
      }
      else
      {
        doc_io_type = EDocIOType.DOC_OUT;
      }

      doc_type = (EDocKycInternalType)(int)(reader["doc_internal_type"]);
      // For transport-file rows, id is replaced by tr_file_id so that is_tran_item becomes true.
      // doc_type is then overridden by direction: incoming gives TO_KO and outgoing gives FROM_KO.
      if (_is_tran_file == true)
      {
        id = tr_file_id;
        if (this.doc_io_type == EDocIOType.DOC_IN)
        {
           doc_type = EDocKycInternalType.DOC_TYPE_KYC_TRANSP_FILE_TO_KO;
        }
        else
        {
           doc_type = EDocKycInternalType.DOC_TYPE_KYC_TRANSP_FILE_FROM_KO;
        }
      }      
      // An "as string" cast on DBNull yields null, so file_name_short can be null here.
      this.file_name_short = (reader["f_short_name"] as string);
      
      if (reader["tr_file_name"] != System.DBNull.Value)
      {
        this.tr_file_name_short = (reader["tr_file_name"] as string);
        // is_tran_item is true here when _is_tran_file was set or when file_id already equals
        // tr_file_id; such rows show the transport file name instead of the document name.
        if (this.is_tran_item()==true)
        {
          this.file_name_short = tr_file_name_short;
        }
      }


      if (reader["f_path_backup"] != System.DBNull.Value)
      {
        f_path_backup = (reader["f_path_backup"] as string);
      }

      this.tr_file_count  = (int)(reader["tr_file_count"]);
      this.dt_create      = (DateTime)(reader["dt_create"]);

      if (reader["tr_file_guid"] != System.DBNull.Value)
      {
        this.st_tran_guid = (reader["tr_file_guid"] as string);
      }
     
      if (this.is_tran_item()==true)
      {
        if (reader["tr_doc_date"] != System.DBNull.Value)
        {
          this.dt_doc_date = (DateTime)(reader["tr_doc_date"]);
        }
        this.guid = st_tran_guid;
      }
      else
      {
        if (reader["doc_date"] != System.DBNull.Value)
        {
          this.dt_doc_date = (DateTime)(reader["doc_date"]);
        }
        if (reader["doc_guid"] != System.DBNull.Value)
        {
          this.guid = (reader["doc_guid"] as string);
        }
      }

      if (reader["tr_dt_send"] != System.DBNull.Value)
      {
        this.dt_send = (DateTime)(reader["tr_dt_send"]);
      }

      if (reader["tr_reg_num_dt"] != System.DBNull.Value)
      {
        this.tr_regnum_dt = (DateTime)(reader["tr_reg_num_dt"]);
      }

      if (reader["tr_reg_num"] != System.DBNull.Value)
      {
        this.tr_regnum = (reader["tr_reg_num"] as string);
      }

      if (reader["tr_last_status"] != System.DBNull.Value)
      {
        this.tr_last_status_i = (int)(reader["tr_last_status"]);
      }
      if (reader["tr_last_status_txt"] != System.DBNull.Value)
      {
        this.tr_last_status_txt = (reader["tr_last_status_txt"] as string);
      }
      if (reader["tr_last_status_dt"] != System.DBNull.Value)
      {
        this.tr_last_status_dt = (DateTime)(reader["tr_last_status_dt"]);
      }
      if (this.doc_io_type == EDocIOType.DOC_IN)
      {
        // The int is reinterpreted as uint, so a negative value such as -1 becomes 4294967295 and
        // still counts as an error, because only 0 means no error.
        this.in_proc_err = (uint)(int)(reader["in_proc_status"]);        
        if (reader["in_proc_status_txt"] != System.DBNull.Value)
        {
          this.in_proc_err_msg = (reader["in_proc_status_txt"] as string);
        }
      }
    }

    //true - если string-а или пустой итем и т.п.
    public override bool get_is_space_element()
    {
      return is_space_elem;
    }
    /// <summary>
    /// Only transport-file rows count as min/max elements.
    /// </summary>
    public override bool get_is_min_max_element()
    {
      return (is_tran_item());
    }
    /// <summary>
    /// True exactly when the element was built from, or copied from, a receipt.
    /// </summary>
    public  bool is_p5_kvit()
    {
      if (receipt_info==null)
      {
        return false;
      }
      return true;
    }

    /// <summary>
    /// Placeholders and transport-file rows both return false; only rows whose id differs from
    /// tr_file_id count as documents.
    /// </summary>
    public bool is_doc_item()
    {
      if (is_space_elem == true) return false;
      if (this.id != this.tr_file_id) return true;
      return false;
    }
    public bool is_tran_item()
    {
      if (this.id == this.tr_file_id) return true;
      return false;
    }
    public int get_tr_f_count()
    {
      return tr_file_count;
    }
    /// <summary>
    /// Receipt info is indented by 4 through base_utils.format_str_indent. Otherwise
    /// summary_text_info is returned, which stays empty until cache_info has run.
    /// </summary>
    public string get_full_info()
    {
      if (receipt_info != null)
      {
        return base_utils.format_str_indent(receipt_info.get_full_info(),4);
      }
      return summary_text_info;
    }

    /// <summary>
    /// An unlisted doc_type adds no label, so the result can be empty or hold only the date part.
    /// </summary>
    public string get_short_es_info()
    {
      string elem_info = "";
      if (doc_type == EDocKycInternalType.DOC_TYPE_KYC_IN_DOC)
      {
        elem_info += "ПЗСК входящий ";
      }
      else if (doc_type == EDocKycInternalType.DOC_TYPE_KYC_OUT_DOC)
      {
        elem_info += "ПЗСК исходящий ";
      }
      else if (doc_type == EDocKycInternalType.DOC_TYPE_KYC_TRANSP_FILE_FROM_KO)
      {
        elem_info += "Исходящий ПЗСК архив (zip) ";
      }
      else if (doc_type == EDocKycInternalType.DOC_TYPE_KYC_TRANSP_FILE_TO_KO)
      {
        elem_info += "Входящий ПЗСК архив (zip) ";
      }
      else if (doc_type == EDocKycInternalType.DOC_TYPE_KYC_TRANSP_FILE_SIG)
      {
        elem_info += "Файл подписи (sig) ";
      }
            
      if (dt_doc_date != DateTime.MinValue)
      {
        elem_info += "за " + base_utils.date_time_to_string_ai(dt_doc_date);
      }
      return elem_info;
    }

    /// <summary>
    /// Every part ends in "\r\n"; the final Substring drops the last two characters, which are the
    /// CRLF after the guid line.
    /// </summary>
    public string get_full_es_info()
    {
      string elem_info = "тип: ";
      if (doc_type == EDocKycInternalType.DOC_TYPE_KYC_IN_DOC)
      {
        elem_info += "ПЗСК входящий ";
      }
      else if (doc_type == EDocKycInternalType.DOC_TYPE_KYC_OUT_DOC)
      {
        elem_info += "ПЗСК исходящий";
      }
      else if (doc_type == EDocKycInternalType.DOC_TYPE_KYC_TRANSP_FILE_FROM_KO)
      {
        elem_info += "Исходящий ПЗСК архив (zip) ";
      }
      else if (doc_type == EDocKycInternalType.DOC_TYPE_KYC_TRANSP_FILE_TO_KO)
      {
        elem_info += "Входящий ПЗСК архив (zip) ";
      }
      else if (doc_type == EDocKycInternalType.DOC_TYPE_KYC_TRANSP_FILE_SIG)
      {
        elem_info += "Файл подписи (sig) ";
      }
      elem_info += "\r\n";
      elem_info += "имя файла отчета: " + file_name_short + "\r\n";

      if (dt_doc_date != DateTime.MinValue)
      {
        elem_info += "дата отчета: " + base_utils.date_time_to_string_ai(dt_doc_date) + "\r\n";
      }
      elem_info += "уникальный ИД отчета: " + guid + "\r\n";
      return (elem_info.Substring(0, elem_info.Length - 2));
    }

    public void cache_info(PsDb db_conn)
    {      
        // Returns without changes when there is no connection, for placeholder rows, and for
        // receipt elements.
        if (db_conn == null) return;
        if (is_space_elem == true) return;
        if (receipt_info!=null) return;

        string space_s = "  ";
        if (this.is_tran_item()==true)
        {
          // The backup path is reset first, so a transport file with no row or a NULL path ends up
          // showing the not-yet-backed-up text below.
          this.f_path_backup = "";
          NpgsqlDataReader reader = null;
          string sql_s = "SELECT * FROM s_p5_tr_files WHERE tr_file_id=" + this.id.ToString();
          db_conn.do_exec_query(sql_s, out reader, true, true);
          if (reader.Read() == true)
          {
            if (reader["f_path_backup"] != System.DBNull.Value)
            {
              this.f_path_backup = (reader["f_path_backup"] as string);
            }
          }
          reader.Close();
        }

        // Lines are appended to summary_text_info rather than replacing it, so every call adds
        // another block of text; each line starts with two spaces.
        this.summary_text_info += space_s + "Тип: ";
        switch (doc_type)
        {
        case EDocKycInternalType.DOC_TYPE_KYC_IN_DOC:
          this.summary_text_info += "ПЗСК входящее";
          break;
        case EDocKycInternalType.DOC_TYPE_KYC_OUT_DOC:
          this.summary_text_info += "ПЗСК исходящиее";
          break;
        case EDocKycInternalType.DOC_TYPE_KYC_TRANSP_FILE_FROM_KO:
          this.summary_text_info += "Исходящий ПЗСК архив (zip)";
          break;
        case EDocKycInternalType.DOC_TYPE_KYC_TRANSP_FILE_TO_KO:
          this.summary_text_info += "Входящий ПЗСК архив (zip)";
          break;
        case EDocKycInternalType.DOC_TYPE_KYC_TRANSP_FILE_SIG:
          this.summary_text_info += "Файл подписи (sig)";
          break;
        default:
          this.summary_text_info += "не определен";
          break;
        }


        this.summary_text_info += "\r\n";
        this.summary_text_info += space_s + "Дата обработки RCollector: " + base_utils.date_time_to_string_ai(dt_create) + "\r\n";
        // Incoming rows show the message date only when one is set. Outgoing rows always get a
        // send-date line, with a placeholder text when nothing was sent.
        if (this.doc_io_type == EDocIOType.DOC_IN)
        {
          if (this.dt_send != DateTime.MinValue)
          {
            this.summary_text_info += space_s + "Дата сообщения (ЛК ЦБ): " + base_utils.date_time_to_string_ai(dt_send) + "\r\n";
          }
        }
        else
        {
          if (this.dt_send != DateTime.MinValue)
          {
            this.summary_text_info += space_s + "Дата отправки в ЛК ЦБ: " + base_utils.date_time_to_string_ai(dt_send) + "\r\n";
          }
          else
          {
            this.summary_text_info += space_s + "Дата отправки в ЛК ЦБ: <<отправка в ЛК ЦБ - не производилась>>\r\n";
          }
        }

        if (this.dt_doc_date != DateTime.MinValue)
        {
          this.summary_text_info += space_s + "Отчетная дата: " + base_utils.date_time_to_string_ai(dt_doc_date) + "\r\n";
        }

        // Document rows show their own ID. For transport rows guid equals st_tran_guid, so that
        // value appears only once, on the GUID line below.
        if ((this.is_doc_item()==true)&&(this.guid != ""))
        {
          this.summary_text_info += space_s + "ID отчета: " + guid + "\r\n";
        }

        if (st_tran_guid != "")
        {
          this.summary_text_info += space_s + "GUID сообщения: " + st_tran_guid;
          this.summary_text_info += "\r\n";
        }

        // Document rows name the transport file that carried them; transport rows already show
        // that name as their own file name.
        if (is_tran_item()==false)
        {
          this.summary_text_info += space_s + "Имя транспортного файла: " + tr_file_name_short + "\r\n";
        }

        // The last-status line appears only for outgoing rows; the raw status text is mapped
        // through RP5Helper.get_suggested_status_rus.
        if (this.doc_io_type == EDocIOType.DOC_OUT)
        {
          this.summary_text_info += space_s + "Крайний статус ЛК ЦБ: ";

          if (tr_last_status_txt != "")
          {
            this.summary_text_info += RP5Helper.get_suggested_status_rus(tr_last_status_txt);
          }
          else
          {
            this.summary_text_info += "<<отсутствует>>";
          }

          if (tr_last_status_dt != DateTime.MinValue)
          {
            this.summary_text_info += " (" + base_utils.date_time_to_string_ai(tr_last_status_dt) + ")";
          }
          this.summary_text_info += "\r\n";
        }
        if (tr_regnum != "")
        {
          this.summary_text_info += space_s + "Регистрационный номер: " + tr_regnum + "\r\n";
        }

        if (this.doc_io_type == EDocIOType.DOC_IN)
        {
            if (in_proc_err_msg != "")
            {
                this.summary_text_info += space_s + "Ошибка загрузки RCollector: " + in_proc_err_msg + "\r\n";
            }
        }
        
        this.summary_text_info += space_s + "Путь к файлу (бэкап): ";
        if (this.f_path_backup != "")
        {
          this.summary_text_info += f_path_backup;
        }
        else
        {
          this.summary_text_info += "<<на настоящ. момент - в бэкап не выгружался>>";
        }
        this.summary_text_info += "\r\n";
    }
    /// <summary>
    /// The parent id comes from the receipt; every other element returns 0.
    /// </summary>
    public Int64 get_root_doc_id()
    {
      if (receipt_info != null)
      {
        return receipt_info.get_parent_es_id;
      }
      return 0;
    }

    /// <summary>
    /// Tree images: the receipt's own image if there is one, 0 for transport files, 1 for
    /// documents, and -1 for anything else, which create_node_item then builds without an image.
    /// </summary>
    protected int get_img_for_tree()
    {
        if (receipt_info != null)
        {
            return receipt_info.get_img_for_tree();
        }
        if (is_tran_item() == true)  return 0;
        if (is_doc_item() == true)   return 1;
        return -1;
    }

    //картинка для списка - отображать
    protected int get_img_idx()
    {
      // List images: incoming rows use 0 for a document and 3 for a transport file. Outgoing rows
      // use 2 or 4 for a bad status, 1 or 5 for a registered status, and 0 or 3 otherwise.
      if (is_space_elem == true) return -1;

      if (this.doc_io_type == EDocIOType.DOC_IN)
      {
          if (is_doc_item() == true) return 0;
          return 3;
      }
      else
      {
        if (RP5Helper.check_int_out_rest_status_bad(tr_last_status_i)==true)
        {
          if (is_doc_item() == true) return 2;
          return 4;
        }
        if (RP5Helper.check_int_out_rest_status_registered(tr_last_status_i) == true)
        {
          if (is_doc_item() == true) return 1;
          return 5;
        }
        //иначе - "ок" и/или не определен
        if (is_doc_item() == true) return 0;
        return 3;
      }
    }

    //цвет итема
    protected override System.Drawing.Color get_item_back_color()
    {
      // Incoming rows with a load error, and outgoing rows with a bad status, get a light
      // highlight for documents and a darker one for transport files. Transport rows otherwise get
      // grey unless the filter is minimized. Color.Empty leaves the default colour.
      if (is_space_elem == true) return Color.Empty;


      if (this.doc_io_type == EDocIOType.DOC_IN)
      {
          if (this.in_proc_err != 0)
          {
              if (this.is_doc_item() == true)
              {
                  return Color.FromArgb(255, 230, 210);
              }
              else
              {
                  return Color.FromArgb(235, 210, 190);
              }
          }
      }
      else
      {
        if (RP5Helper.check_int_out_rest_status_bad(tr_last_status_i)==true)
        {
          if (this.is_doc_item() == true)
          {
            return Color.FromArgb(255,230, 210);
          }
          else
          {
            return Color.FromArgb(235, 210, 190);
          }
        }
      }

      // filter_is_minimized_state comes from the base class; in minimized mode transport rows are
      // drawn without the grey background.
      if ((this.is_doc_item() == false) && (this.filter_is_minimized_state==false))
      {
        return Color.FromArgb(240, 240, 240);
      }

      return Color.Empty;
    }

    //цвет текста
    protected override Color get_item_fore_color()
    {
        return Color.Empty;
    }

    //получить элемент для treeview -нода
    public TreeNode create_node_item(TreeNode[] childer)
    {
      // childer may be null; the four TreeNode constructors cover each combination of having an
      // image and having child nodes.
      int img_idx = this.get_img_for_tree();      
      string name_str = file_name_short;
      if (receipt_info != null)
      {
        name_str = receipt_info.get_elem_name();
      }
      TreeNode node_db = null;
      if (img_idx == -1)
      {
        if (childer == null)
        {
          node_db = new TreeNode(name_str);
        }
        else
        {
            node_db = new TreeNode(name_str, childer);
        }
      }
      else
      {

        if (childer == null)
        {
          node_db = new TreeNode(name_str, img_idx, img_idx);
        }
        else
        {
            node_db = new TreeNode(name_str, img_idx, img_idx,childer);
        }
      }
      // The Tag carries the element itself, so code that handles the node can get the source row
      // back.
      node_db.Tag = (object)this;
      return node_db;
    }

    //получить итем для лист вью
    protected override ListViewItem create_lv_item(SortedList columns)
    {
      // Precondition: columns must contain every header key looked up below. A missing key yields
      // null, and the is_on access then throws.
      ListViewItem item_le = null;
  
      //кол-во колонок -может изменяться при добавлении
      string[] s_arr = new string[RCMFilterBase.get_max_col_number()];
      // The array is sized by RCMFilterBase.get_max_col_number, so each col_pos must be smaller
      // than that count.
      for (int i = 0; i < RCMFilterBase.get_max_col_number(); i++)
      {
        s_arr[i] = "";
      }

      if (this.is_space_elem == true)
      {
        for (int i = 0; i < RCMFilterBase.get_max_col_number(); i++)
        {
          s_arr[i] = "...";
        }
        item_le = new ListViewItem(s_arr);
        return item_le;
      }

      if (((RCColumn)columns["Дата загрузки"]).is_on == true)
      {
        int pos = (columns["Дата загрузки"] as RCColumn).col_pos;
        s_arr[pos] = base_utils.date_time_to_string_ai(dt_create);
      }

      // Both date columns show dt_send: one is labelled for incoming messages and the other for
      // sending.
      if (((RCColumn)columns["Дата сообщения (ЛК)"]).is_on == true)
      {
        int pos = (columns["Дата сообщения (ЛК)"] as RCColumn).col_pos;
        s_arr[pos] = base_utils.date_time_to_string_ai(dt_send);
      }

      if (((RCColumn)columns["Дата отправки"]).is_on == true)
      {
        int pos = (columns["Дата отправки"] as RCColumn).col_pos;
        s_arr[pos] = base_utils.date_time_to_string_ai(dt_send);
      }

      if (((RCColumn)columns["Имя файла"]).is_on == true)
      {
        int pos = (columns["Имя файла"] as RCColumn).col_pos;
        s_arr[pos] = file_name_short;
      }

      //дата док
      if (((RCColumn)columns["Дата док."]).is_on == true)
      {
        int pos = (columns["Дата док."] as RCColumn).col_pos;
        if (this.is_doc_item() == true)
        {
          s_arr[pos] = base_utils.date_time_to_string_ai(dt_doc_date);
        }
        else
        {//только для варианта "свернуть"!!!
          // Transport rows show a document date only in minimized mode, when they stand in for
          // their collapsed documents.
          if ((this.filter_is_minimized_state==true) && (this.is_tran_item()))
          {
            s_arr[pos] = base_utils.date_time_to_string_ai(dt_doc_date);
          }
        }
      }

      if (((RCColumn)columns["GUID/ID"]).is_on == true)
      {
        int pos = (columns["GUID/ID"] as RCColumn).col_pos;
        s_arr[pos] = guid;
      }

      if (((RCColumn)columns["Рег. номер"]).is_on == true)
      {
        int pos = (columns["Рег. номер"] as RCColumn).col_pos;
        s_arr[pos] = tr_regnum;
      }
      
      if (((RCColumn)columns["Статус"]).is_on == true)
      {        
        // Status text is filled only for outgoing rows; incoming rows leave the cell empty.
        if (this.doc_io_type == EDocIOType.DOC_OUT)
        {
          int pos = (columns["Статус"] as RCColumn).col_pos;
          string t_str = RP5Helper.get_suggested_status_rus(tr_last_status_txt);
          if (tr_last_status_dt != DateTime.MinValue)
          {
            // The text is shortened only when a date is appended; for example, a 30-character
            // status keeps its first 21 characters plus "..." and then " (date)".
            if (t_str.Length > 21)
            {
              t_str = t_str.Substring(0, 21) + "...";
            }
            t_str = t_str + " (" + base_utils.date_time_to_string_ai(tr_last_status_dt) + ")";
          }
          s_arr[pos] = t_str;
        }
      }
      int img_idx = this.get_img_idx();
      if (img_idx >= 0)
      {
        item_le = new ListViewItem(s_arr, img_idx);
      }
      else
      {
        item_le = new ListViewItem(s_arr);
      }      
      return item_le;
    }

    //свойства
    public string get_short_f_name
    {
      get { return this.file_name_short; }
    }
    public EDocIOType get_doc_io_type
    {
      get { return this.doc_io_type; }
    }
    public long get_tr_file_id
    {
      get { return this.tr_file_id; }
    }
    public string get_tran_file_name
    {
      get { return this.tr_file_name_short; }
    }
    public string get_rc_tran_guid
    {
      get { return this.st_tran_guid; }

    }
  }
}
