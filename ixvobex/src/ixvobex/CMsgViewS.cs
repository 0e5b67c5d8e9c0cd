/*
 * Opens one message's document in the program registered for its file type. set_file_struct must
 * run first: it stores the element and picks a source, either an object id in the database or, for
 * transport files without an id, an existing file in the XML temp folder. view_doc_external then
 * opens that file directly, loads the object into a temp file, or writes the element's stored text
 * to a temp file, and starts the result.
 */
namespace ixvobex
{
  using System;
  using System.Text;
  using System.IO;
  using System.Diagnostics;

  public class CMsgViewS
  {
    public bool conv_by_oid = false;
    public UInt32 conv_oid = 0;
    public bool conv_by_f_name = false;
    public RMessageListElem m_elem = null;
    public RQvitStruct curr_qvit_sec1 = new RQvitStruct();
    public RQvitStruct curr_qvit_sec2 = new RQvitStruct();
    public bool self_edit = false;    

    public string full_f_path = "";

    public void set_file_struct(RMessageListElem _m_elem)
    {
      m_elem = new RMessageListElem(_m_elem);

      conv_by_oid = false;
      conv_oid = 0;

      conv_by_f_name = false;
      full_f_path = "";

      // The object id counts only when ext_info is present, flagged as filled, and nonzero.
      if ((null != _m_elem.ext_info) && (true == _m_elem.ext_info_filled))
      {
        if (0 != _m_elem.ext_info.f_oid)
        {
          conv_by_oid = true;
          conv_oid = _m_elem.ext_info.f_oid;
        }
      } // if((null != _m_elem.ext_info) && (true == _m_elem.ext_info_filled))

      // The file-name lookup is a fallback, tried only when no object id was found.
      if ((false == conv_by_oid) && (EDocType.DOC_TYPE_TRANSP_FILE == _m_elem.doc_internal_type))
      {
        string candida_path_x = Path.Combine(RCXmlOutDocument.xml_tmp_dir, _m_elem.f_short_name);

        if (File.Exists(candida_path_x))
        {
          full_f_path = candida_path_x;
          conv_by_f_name = true;
        }
      }
    } // public void set_file_struct

    public void view_doc_external(string temp_dir_path, string orig_f_name, bool short_mode, bool full_mode)
    {
      string temp_f_save = orig_f_name;

      // An empty name is replaced by a GUID-based name, so the temp file never takes an empty
      // name.
      if ("" == orig_f_name)
      {
        // Генерируем временное имя
        temp_f_save = "_r_coll_tmp_" + Guid.NewGuid().ToString() + ".xml";
      }

      string temp_f_path = Path.Combine(temp_dir_path, temp_f_save);
      string proc_f_name = "";

      // In full mode a file already found in the temp folder is opened where it is, and no copy is
      // made.
      if ((true == full_mode) && (true == conv_by_f_name) && ("" != full_f_path))
      {
        proc_f_name = full_f_path;
      } // if((true == full_mode) && (true == conv_by_f_name) && ("" != full_f_path))
      else
      {
        // On a name clash, numeric prefixes are tried in order. For example, if "a.xml" exists,
        // "0_a.xml" is tried next, then "1_a.xml", up to "9999_a.xml". If all of them are taken,
        // an error is shown and nothing opens.
        if (File.Exists(temp_f_path) == true)
        {
          bool is_created = false;
          string file_nname_arr = "";

          for (int i = 0; i < (10000); i++)
          {
            file_nname_arr = Convert.ToString(i) + "_" + temp_f_save;
            temp_f_path = Path.Combine(temp_dir_path, file_nname_arr);

            if (File.Exists(temp_f_path) == false)
            {
              is_created = true;
              break;
            }
          } // for(int i=0;i<10000;i++)

          if (false == is_created)
          {
            base_utils.ShowErrorMessage(@"Не возможно создать временный файл по причине конфликта имен!", "");
            return;
          }
        } // if(File.Exists(temp_f_path) == true)

        proc_f_name = temp_f_path;

        // Сами заполняем данные
        if (true == full_mode)
        {
          // Full mode takes the content from the database. Without a connection it stops before
          // creating any file.
          PsDb conn = TrGlobal.get_int_db_conn();

          if (null == conn)
          {
            base_utils.ShowErrorMessage(@"Нет соединения с БД!", "");
            return;
          } // if(null == conn)

          // With full_mode but no object id, nothing is written, and the missing temp file is
          // reported instead of being opened.
          if (true == conv_by_oid)
          {
            if (conv_oid > 0)
            {
              if (conn.load_oid_to_file(conv_oid, proc_f_name) == false)
              {
                base_utils.ShowErrorMessage(@"Ошибка выгрузки файла из БД!", "");
                return;
              }
            } // if(conv_oid > 0)
          } // if(true == conv_by_oid)

          // This check catches a failed or skipped load before the process is started on a missing
          // path.
          if (File.Exists(proc_f_name) == false)
          {
            base_utils.ShowErrorMessage(@"Файл имеет нулевую длину либо не загружен!", "");
            return;
          }
        } // if((true == full_mode))
        else
        {
          // In short mode the text stored in ext_info is written with the system default encoding.
          // Empty text or a missing ext_info is reported as an error.
          string t_upload = "";

          if ((null != m_elem) && (null != m_elem.ext_info))
          {
            t_upload = m_elem.ext_info.long_string;
          }

          if (t_upload.Length == 0)
          {
            base_utils.ShowErrorMessage(@"Файл имеет нулевую длину либо не загружен!", "");
            return;
          }

          File.WriteAllText(proc_f_name, t_upload, Encoding.Default);
        } // if((false == full_mode))
      } // else on if((true == full_mode) && (true == conv_by_f_name) && ("" != full_f_path))

      if ("" != proc_f_name)
      {
        // Starting a file path opens it with the program associated with its extension.
        Process.Start(proc_f_name);
      }

    } // public void view_doc_external
  } // public class CMsgViewS
} // namespace ixvobex
