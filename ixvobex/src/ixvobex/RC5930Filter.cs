/*
 * Holds the selection state for a list of inbox or outbox messages stored in table s_5930_files,
 * and turns that state into a PostgreSQL SELECT. The direction is fixed at construction. It
 * decides which base named filters exist, the io_type predicate, which state sequence is polled,
 * the column layout and the caption. Callers narrow the list by selecting named filters, internal
 * document types and a free-text search. fill_records_from_db builds its query through
 * fill_sql_query and runs it only when the direction's state sequence has moved past the value the
 * caller passes in. State is saved with pack_to_xml and restored by the string constructor.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using Npgsql;

namespace ixvobex
{
  /*****************************фильтр списка сообщений********************/
  public class RC5930Filter : RCMFilterBase
  {
    /// <summary>
    /// Direction of the list: only MSG_FILTER_5930_IN or MSG_FILTER_5930_OUT are handled by the
    /// branches below. Any other value makes those branches add nothing.
    /// </summary>
    EFilterBaseType base_type = EFilterBaseType.MSG_FILTER_5930_IN;
    /// <summary>
    /// Stays 0 in every shown path: it is set to 0 on load, copied on clone, and returned by
    /// get_state_index.
    /// </summary>
    protected int _obj_index = 0;
    /// <summary>
    /// Catalogue of filters that can be chosen. It is filled by _init_base_filters and
    /// add_new_user_filter, and pruned by remove_user_filter_by_name. Selection by name is only
    /// accepted for names found here.
    /// </summary>
    List<RC5930UserFilter> user_filters = new List<RC5930UserFilter>();
    List<string> user_filters_selected = new List<string>();//полный набор (а не только выбранные) разделенных "|" имен фильтров включенных в запрос

   
    

    /// <summary>
    /// Cleared whenever the text search value changes, and also on load from XML. set_confirmed and
    /// reset_confirmed both call after_confirmed_change.
    /// </summary>
    bool confirmed_flag = false;
    /// <summary>
    /// Current trimmed text search. An empty string means no text filter; otherwise it is at least
    /// 4 characters long (see text_search_set_curr_val).
    /// </summary>
    protected string text_filter_val = "";
    /// <summary>
    /// Picks the sort order for fill_sql_query. If any selected filter has category 21, the list is
    /// sorted by doc_date; otherwise it is sorted by dt_create. For example, selecting "за неделю"
    /// alone gives LOAD_DT, unless its category is 21.
    /// </summary>
    protected EDocViewStyle get_view_style()
    {
      for (int i = 0; i < user_filters.Count; i++)
      {
        if ((user_filters[i].get_filter_cat() == 21) && //что-то из ОТЧ даты
            (user_filters_selected.Contains(user_filters[i].get_filter_name()))
            )
        {
          return EDocViewStyle.DOC_VIEW_STYLE_OTCH_DT;
        }
      }
      return EDocViewStyle.DOC_VIEW_STYLE_LOAD_DT;
    }

    public override ImageList get_img_list()
    {
      return CFormIxvoBex.pFormIxvoBex.imageList5930;
    }

    /// <summary>
    /// Selected doc_internal_type values. fill_sql_query ORs them together, and get_caption lists
    /// their short names.
    /// </summary>
    List<int> user_docs_selected = new List<int>();

    public enum EDocViewStyle
    {
      DOC_VIEW_STYLE_LOAD_DT = 1, //при вьюшке списка это приведет к его сортировке по траспортной дате
      DOC_VIEW_STYLE_OTCH_DT = 2, //при вьюшке списка это приведет к его сортировке по дате готовности к обороту
    }

    protected bool is_expanded = true;//окно результата АС Документопоток

    /// <summary>
    /// Returns true only when a filter with exactly this name exists in user_filters and reports
    /// itself as a date filter. Unknown names give false.
    /// </summary>
    public bool is_date_filter(string f_name)//название фильтра yвляется фильтром по дате
    {
      for (int i = 0; i < user_filters.Count; i++)
      {
        if (user_filters[i].is_date_filter() && (f_name == user_filters[i].get_filter_name()))
        {
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Only the two 5930 directions are accepted. Anything else throws RexBaseException before any
    /// filters are created.
    /// </summary>
    public RC5930Filter(EFilterBaseType _base_type)
    {
      if (
            (_base_type != EFilterBaseType.MSG_FILTER_5930_IN)
              && 
            (_base_type != EFilterBaseType.MSG_FILTER_5930_OUT)
         )
      {
        throw new RexBaseException("RC5930Filter - ошибка создания (_base_type - недопустимый диапазон)!");
      }
      base_type = _base_type;
      _init_base_filters();
    }


    /// <summary>
    /// Deep copy: each user filter is rebuilt through the RC5930UserFilter copy constructor, and
    /// the name and id lists get new List instances. Later edits to either object therefore do not
    /// show in the other. _init_base_filters is not called here, because the copied user_filters
    /// already hold the base filters.
    /// </summary>
    public RC5930Filter(RC5930Filter other)
    {
      this._base_copy_from(other);
      this.is_expanded = other.is_expanded;
      confirmed_flag = other.confirmed_flag;
      _obj_index = other._obj_index;
      base_type = other.base_type;
      //
      user_filters.Clear();
      for (int i = 0; i < other.user_filters.Count; i++)
      {
        user_filters.Add(new RC5930UserFilter(other.user_filters[i]));
      }
      user_filters_selected.Clear();
      for (int i = 0; i < other.user_filters_selected.Count; i++)
      {
        user_filters_selected.Add(other.user_filters_selected[i]);
      }

      text_filter_val = other.text_filter_val;

      user_docs_selected.Clear();
      for (int i = 0; i < other.user_docs_selected.Count; i++)
      {
        user_docs_selected.Add(other.user_docs_selected[i]);
      }
    }

    /// <summary>
    /// Same deep copy as the copy constructor, applied to an existing object. Each list is cleared
    /// first, so nothing from the previous state survives.
    /// </summary>
    public void copy_from(RC5930Filter other)
    {
      this._base_copy_from(other);
      this.is_expanded = other.is_expanded;
      confirmed_flag = other.confirmed_flag;
      _obj_index = other._obj_index;
      base_type = other.base_type;
      //
      user_filters.Clear();
      for (int i = 0; i < other.user_filters.Count; i++)
      {
        user_filters.Add(new RC5930UserFilter(other.user_filters[i]));
      }
      user_filters_selected.Clear();
      for (int i = 0; i < other.user_filters_selected.Count; i++)
      {
        user_filters_selected.Add(other.user_filters_selected[i]);
      }

      text_filter_val = other.text_filter_val;

      user_docs_selected.Clear();
      for (int i = 0; i < other.user_docs_selected.Count; i++)
      {
        user_docs_selected.Add(other.user_docs_selected[i]);
      }

    }

    public override int get_state_index()
    {
      return _obj_index;
    }

    public override bool is_confirmed()
    {
      return confirmed_flag;
    }

    /// <summary>
    /// The flag is changed before after_confirmed_change runs, so that hook already sees the new
    /// value.
    /// </summary>
    public override void set_confirmed()
    {
      confirmed_flag = true;
      after_confirmed_change();
    }
    public override void reset_confirmed()
    {
      confirmed_flag = false;
      after_confirmed_change();
    }


    /// <summary>
    /// Restores state written by pack_to_xml. If there is no RC5930Filter element, the constructor
    /// returns at once and the object keeps its field defaults with no base filters loaded.
    /// </summary>
    public RC5930Filter(string _xml_str)
    {
      XmlDocument xdoc = new XmlDocument();
      // With no resolver, XmlDocument does not fetch external DTDs or entities referenced by the
      // input.
      xdoc.XmlResolver = null;
      StringReader sr = new StringReader(_xml_str);
      xdoc.Load(sr);
      XmlNode group = xdoc.GetElementsByTagName("RC5930Filter")[0];
      if (group == null)
      {
        return;
      }
      //
      XmlElement xml_e = null;
      //
      if (group.Attributes["is_expanded"] != null)
      {
        // Case-insensitive: "True" or "TRUE" give true, and any other value gives false. If the
        // attribute is absent, the default true is kept.
        is_expanded = (group.Attributes["is_expanded"].Value.ToLower().CompareTo("true") == 0);
      }
      //
      for (int i = 0; i < group.ChildNodes.Count; i++)
      {
        xml_e = (XmlElement)group.ChildNodes[i];
        if (xml_e.Name == "base_type")
        {
          // Parsed before _init_base_filters runs below, so the base filter set matches the stored
          // direction. Text that is not an integer makes Int32.Parse throw a FormatException out
          // of the constructor.
          base_type = (EFilterBaseType)(Int32.Parse(xml_e.InnerText.Trim()));
        }
        if (xml_e.Name == "selected_filters")//фильтр основанный на документах
        {
          XmlNodeList nodes_to_parse = xml_e.ChildNodes;
          for (int n = 0; n < nodes_to_parse.Count; n++)
          {
            XmlElement xml_ee = (XmlElement)nodes_to_parse[n];
            // Blank filter_name or doc_id elements are skipped rather than parsed, so an empty
            // doc_id does not throw.
            if (xml_ee.InnerText.Trim() == "")
            {
              continue;
            }
            if (xml_ee.Name == "filter_name")
            {
              string f_name = xml_ee.InnerText.Trim();
              user_filters_selected.Add(f_name);
              
            }
            if (xml_ee.Name == "doc_id")
            {
              user_docs_selected.Add(Int32.Parse(xml_ee.InnerText.Trim()));
            }
          }
        }
      }
      //
      confirmed_flag = false;
      // Confirmation is never restored from XML. A loaded filter always starts unconfirmed.
      _obj_index = 0;
      _init_base_filters();
      //сносим те фильтры, которых в базовом фильтре не объявлен
      for (int i = user_filters_selected.Count - 1; i >= 0; i--)
      {
        bool finded = false;
        for (int j = 0; j < user_filters.Count; j++)
        {
          if (user_filters[j].get_filter_name() == user_filters_selected[i])
          {
            finded = true;
            break;
          }
        }
        if (!finded)
        {
          user_filters_selected.RemoveAt(i);
        }
      }
    }

    
    /// <summary>
    /// Runtime filters are left out of the saved selection. Names are escaped for XML, so a name
    /// containing "&lt;" or "&amp;" parses back. The selected_filters element is written only when
    /// there is something inside it.
    /// </summary>
    public string pack_to_xml()
    {
      // is_expanded is written as an attribute so the constructor can read it with
      // group.Attributes.
      string res = "<RC5930Filter is_expanded=\"" + (is_expanded ? "true" : "false") + "\">";
      //
      res += "\r\n<base_type>" + ((int)base_type).ToString() + "</base_type>";
      //
      List<string> non_runtime_names = new List<string>();
      for (int i = 0; i < user_filters.Count; i++)
      {
        if(!user_filters[i].is_runtime_filter())
        {
          non_runtime_names.Add(user_filters[i].get_filter_name());
        }
      }
      if ((user_filters_selected.Count > 0) || (user_docs_selected.Count > 0))
      {
        res += "\r\n<selected_filters>";
        for (int i = 0; i < user_filters_selected.Count; i++)
        {
          string f_name = user_filters_selected[i];
          // Selected names that belong to runtime filters, or that no longer exist in
          // user_filters, are skipped. Doc ids are written without such a check.
          if (non_runtime_names.Contains(f_name))
          {
            res += "\r\n<filter_name>";
            res += System.Security.SecurityElement.Escape(f_name);
            res += "</filter_name>";
          }
        }
        //
        for (int i = 0; i < user_docs_selected.Count; i++)
        {
          res += "\r\n<doc_id>";
          res += user_docs_selected[i].ToString();
          res += "</doc_id>";
        }
        res += "\r\n</selected_filters>";
      }
      //
      res += "\r\n</RC5930Filter>\r\n";
      //
      return res;
    }

    /// <summary>
    /// Appends to user_filters without clearing it, and gives each direction five fixed names. It
    /// is called only right after base_type is set, on a list that is still empty.
    /// </summary>
    void _init_base_filters()
    {
      if (base_type == EFilterBaseType.MSG_FILTER_5930_IN)
      {
        user_filters.Add(new RC5930UserFilter("за сегодня"));
        user_filters.Add(new RC5930UserFilter("за неделю"));
        user_filters.Add(new RC5930UserFilter("Инициативные"));
        user_filters.Add(new RC5930UserFilter("Ответные"));
        user_filters.Add(new RC5930UserFilter("Тестовый ЕПВВ"));
      }
      if (base_type == EFilterBaseType.MSG_FILTER_5930_OUT)
      {
        user_filters.Add(new RC5930UserFilter("за сегодня"));
        user_filters.Add(new RC5930UserFilter("за неделю"));
        user_filters.Add(new RC5930UserFilter("С ошибками отправки"));
        user_filters.Add(new RC5930UserFilter("Нет ответн.ЭС"));
       user_filters.Add(new RC5930UserFilter("Тестовый ЕПВВ"));
      }
       
      
    }

    public override bool is_minimizible()
    {
      return true;
    }
    public override bool text_search_is_avail()
    {
      return true;
    }

    public override string text_search_get_hint()
    {
      return "поиск по имени файла ЭС, рег-номеру, уникальному ID...";
    }
    public override bool text_search_is_using_now()
    {
      return (text_filter_val.Length > 0);
    }
    /// <summary>
    /// Input is trimmed first. A result of 1 to 3 characters is rejected with false and the old
    /// value is kept, while an empty result clears the search. For example, "ab" returns false and
    /// "abcd" returns true and unconfirms the filter. Setting the same value again returns false
    /// and keeps the confirmation.
    /// </summary>
    public override bool text_search_set_curr_val(string _new_val)
    {
      _new_val = _new_val.Trim();
      if ((_new_val.Length > 0) && (_new_val.Length < 4))
      {
        return false;
      }
      if (text_filter_val != _new_val)
      {
        reset_confirmed();
        text_filter_val = _new_val;
        return true;
      }
      return false;
    }

    /// <summary>
    /// Returns true whenever the name exists, even if it was already selected; duplicates are never
    /// added. With exclusive set, the previous selection is dropped only when the name is valid.
    /// Unlike the text search, this does not reset confirmation.
    /// </summary>
    public bool set_user_filter_selected(string filter_name, bool exclusive = false)
    {
      bool exists = false;
      for (int i = 0; i < user_filters.Count; i++)
      {
        if (user_filters[i].get_filter_name() == filter_name)
        {
          exists = true;
        }
      }
      if (exists)
      {
        if (exclusive)
        {
          user_filters_selected.Clear();
        }
        if (!user_filters_selected.Contains(filter_name))
        {
          user_filters_selected.Add(filter_name);
        }
        return true;
      }
      return false;
    }

    /// <summary>
    /// Removing a name that is not selected does nothing.
    /// </summary>
    public void clear_user_filter_selected(string filter_name)
    {
      if (user_filters_selected.Contains(filter_name))
      {
        user_filters_selected.Remove(filter_name);
      }
    }

    /// <summary>
    /// System filters are refused: the method returns false with _is_system_filter set to true. An
    /// unknown name returns false with the flag false. A removed filter is also taken out of the
    /// selection, so it cannot be packed or queried afterwards.
    /// </summary>
    public bool remove_user_filter_by_name(string f_name,
                                           out bool _is_system_filter)
    {
      _is_system_filter = false;
      for (int i = 0; i < user_filters.Count; i++)
      {
        if (user_filters[i].get_filter_name() == f_name)
        {
          if (user_filters[i].get_is_system())
          {
            _is_system_filter = true;
            return false;
          }
          user_filters.RemoveAt(i);
          user_filters_selected.Remove(f_name);
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Builds the full SELECT from four parts joined by AND. The parts are the direction's io_type
    /// test, the selected named filters, the text search and the selected doc types.
    /// </summary>
    protected string fill_sql_query()
    {
      string sql = "";

      //******доп фильтр по типу документа
      if (user_docs_selected.Count > 0)
      {
        // Doc types are ORed, for example 200 and 204 give "doc_internal_type = 200 OR
        // doc_internal_type = 204". The result is wrapped in parentheses at the end.
        for (int i = 0; i < user_docs_selected.Count; i++)
        {
          if (i > 0)
          {
            sql += " OR ";
          }
          sql += ("doc_internal_type = " + user_docs_selected[i].ToString());
        }
      }
      ///**** доп фильтр по строке
      bool text_filter_was_usage = false;

      string where_clause = "";

      EDocViewStyle actual_style = get_view_style();
      if (base_type == EFilterBaseType.MSG_FILTER_5930_IN) {
        where_clause = " WHERE "
                  + " ( " +
                         "io_type = 1" +
                  " ) ";
      }
      if (base_type == EFilterBaseType.MSG_FILTER_5930_OUT) {
        where_clause = " WHERE "
                  + " ( " +
                         "io_type = 0" +
                  " ) ";
      }
      //
      int filters_cats_num = 0;
      var cats_to_filters = new SortedList<int, string>();
      // Predicates are grouped by category, in user_filters order rather than selection order.
      // Within category 0 they are ANDed, and within any other category they are ORed. For
      // example, A and B in category 0 with C and D in category 21 give "(A) AND (B)" and "(C) OR
      // (D)".
      for (int i = 0; i < user_filters.Count; i++)
      {
        string f_name = user_filters[i].get_filter_name();
        if (user_filters_selected.Contains(f_name))//если чё то выбрано - так и запихиваем
        {
          filters_cats_num = user_filters[i].get_filter_cat();
          string existed_val = "";
          if (cats_to_filters.ContainsKey(filters_cats_num))
          {
            existed_val = cats_to_filters[filters_cats_num];
            if (filters_cats_num == 0)
            {
              existed_val += " AND ";
            }
            else
            {
              existed_val += " OR ";
            }
          }
          existed_val += "(";
          existed_val += user_filters[i].get_sql_predicat();
          existed_val += ")";
          cats_to_filters[filters_cats_num] = existed_val;
        }
      }
      string filters_cats_words = "";
      var dict_keys = cats_to_filters.Keys;
      // Categories are ANDed in ascending key order, because SortedList keeps its keys sorted. The
      // example gives " ((A) AND (B)) AND ((C) OR (D)) ".
      for (int i = 0; i < dict_keys.Count; i++)
      {
        if (filters_cats_words != "")
        {
          filters_cats_words += " AND ";
        }
        filters_cats_words += " (";
        filters_cats_words += cats_to_filters[dict_keys[i]];
        filters_cats_words += ") ";
      }
      if (filters_cats_words != "")
      {
        where_clause += " AND ";
        // The outer parentheses are added only when more than one category is present. A single
        // category is already wrapped by the loop above.
        if (dict_keys.Count > 1) {
          where_clause += "(";
        }
        where_clause += filters_cats_words;
        if (dict_keys.Count > 1)
        {
          where_clause += ") ";
        }
      }
      //**общий текстовый доп фильртр
      if (text_filter_val != "")
      {
        string pattern_str = sql_utils.str_to_text_search_pattern(text_filter_val);
        // If sql_utils returns an empty pattern, the text search is skipped entirely and no LIMIT
        // is applied.
        if (pattern_str != "")
        {
          // The same pattern is matched case-insensitively against seven name and number columns.
          // A row passes if any one of them matches.
          where_clause += " AND (" +
                         "f_short_name ILIKE " + pattern_str +
                         " OR last_es_answer_fname ILIKE " + pattern_str +
                         " OR tr_reg_num ILIKE " + pattern_str +
                         " OR tr_file_guid ILIKE  " + pattern_str +
                         " OR attached_fname ILIKE " + pattern_str +
                         " OR ref_ed_fname ILIKE " + pattern_str +
                         " OR ref_ed_no ILIKE " + pattern_str +
                         ") ";
          //
          text_filter_was_usage = true;
        }
      }
      //*** допфильтры по типам документов
      if (sql != "")
      {
        where_clause += " AND (";
        where_clause += sql;
        where_clause += ") ";
      }

      string res = "SELECT " +
                           "file_id, dt_create, doc_date, f_short_name, f_size, doc_internal_type, " +
                           "io_type, tr_file_id, tr_file_name,tr_file_count, tr_file_guid, tr_dt_send, " +
                           "tr_last_status, tr_last_status_txt, tr_last_status_dt, tr_reg_num, tr_reg_num_dt, " +
                           "oes_path_backup, oes_path_cache, root_doc_id, \"in_proс_err_user_fl\", in_proc_err_txt, " +
                           "ed_no, ed_author,ed_receiver, is_cb_initial, ref_ed_no, ref_ed_fname, " +
                           "attached_fname, attached_path_backup, attached_path_tmp_cache, attached_fsize, c208_res, c208_res_annotation, " +
                           "last_es_answer_fname, was_es_user_notify, was_msg_bckp_user_notify, " +
                           "oes_file_hash32, test_flow, abs_actual_path, receipt_files_guid FROM s_5930_files  ";
      res += where_clause;
      // Both sorts fall back to file_id DESC, so rows from the same day keep a fixed newest-first
      // order.
      if (actual_style == EDocViewStyle.DOC_VIEW_STYLE_OTCH_DT)
      {
        res += " ORDER BY date(doc_date) DESC, file_id DESC ";
      }
      if (actual_style == EDocViewStyle.DOC_VIEW_STYLE_LOAD_DT)
      {
        res += " ORDER BY date(dt_create) DESC, file_id DESC ";
      }
      //
      if (text_filter_was_usage)
      {
        res += " LIMIT 1000";
      }
      return res;
    }

    /// <summary>
    /// The sequence is read first and compared with the caller's new_msg_id. If they are equal, the
    /// method returns with elems and sbar_info both null and runs no query. Otherwise new_msg_id is
    /// updated before the query runs. elems is also null when the query returns no rows, but in
    /// that case sbar_info is set with a count of 0.
    /// </summary>
    public override void fill_records_from_db(out RMessageList elems,
                                              PsDb db_conn,
                                              ref long new_msg_id,
                                              out RCTagListInfo sbar_info)
    {
      sbar_info = null;
      elems = null;
      int LIMIT_COUNT = 0;
      List<RMessageListElemBase> records = new List<RMessageListElemBase>();
      //
      long new_state_val = 0;
      if (base_type == EFilterBaseType.MSG_FILTER_5930_IN)
      {
        new_state_val = db_conn.get_seq_val("s_5930_inbox_state_seq");
      }
      if (base_type == EFilterBaseType.MSG_FILTER_5930_OUT)
      {
        new_state_val = db_conn.get_seq_val("s_5930_outbox_state_seq");
      }

      

      if (new_state_val == new_msg_id)
      {
        return;
      }
      new_msg_id = new_state_val;
      
      NpgsqlDataReader rdr = null;
      string sql = fill_sql_query();
      db_conn.do_exec_query(sql, out rdr);
      // LIMIT_COUNT counts the rows read and goes into the status bar info. With a text search it
      // is at most 1000.
      while (rdr.Read())
      {
        records.Add(new R5930ListElem(rdr));
        LIMIT_COUNT++;
      }
      rdr.Close();
      sbar_info = new RCTagListInfo(LIMIT_COUNT, 0, 0, false, false);
      // Parent lookups run only after rdr.Close(), so the reader is no longer open while each
      // element issues its own calls through db_conn.
      foreach (var it in records)
      {
        var el = it as R5930ListElem;
        if(el != null)
        {
          el.try_load_parent_es(db_conn);
        }
      }
      if (records.Count > 0)
      {
        elems = new RMessageList(records);
        return;
      }
      elems = null;
    }

    /// <summary>
    /// Returns an empty string for any direction other than the two 5930 ones.
    /// </summary>
    public string get_filter_title()
    {
      if (this.base_type == EFilterBaseType.MSG_FILTER_5930_IN)
      {
        return "Входящие";
      }
      if (this.base_type == EFilterBaseType.MSG_FILTER_5930_OUT)
      {
        return "Исходящие";
      }
      return "";
    }

    /// <summary>
    /// Builds a caption of at most 153 characters. Example: IN with "за сегодня" selected and the
    /// search "abcd" gives "Входящие ("за сегодня"), поиск по тексту-"abcd"". With nothing selected
    /// and no search, it gives "Входящие (без фильтра)".
    /// </summary>
    public override string get_caption()
    {
      string doc_str = "";
      string txt_str = "";

      if (base_type == EFilterBaseType.MSG_FILTER_5930_IN)
      {
        doc_str = "Входящие";
      }
      else if (base_type == EFilterBaseType.MSG_FILTER_5930_OUT)
      {
        doc_str = "Исходящие";
      }

      
      for (int i = 0; i < user_docs_selected.Count; i++)
      {
        // Each selected id is cast to EDoc5930InternalType for its short name. An id outside that
        // enum is still passed through the cast.
        string it_txt = lkcb_workflow.ActiveKoReq.DocIntTypeToStrShort((lkcb_workflow.EDoc5930InternalType)user_docs_selected[i]);
        if (i == 0)
        {
          txt_str = it_txt;
        }
        else
        {
          txt_str += ", ";
          txt_str += it_txt;
        }
      }


      if (text_filter_val != "")
      {
        if (txt_str != "")
        {
          txt_str += ", ";
        }
        txt_str += "поиск по тексту-\"";
        string tmp_str = text_filter_val;
        // A search longer than 20 characters is shown as its first 17 characters plus "...". The
        // result is 20 characters long.
        if (tmp_str.Length > 20)
        {
          tmp_str = tmp_str.Substring(0, 17) + "...";
        }
        txt_str += tmp_str;
        txt_str += "\"";
      }
      //
      if (user_filters_selected.Count > 0)
      {
        doc_str += " (";
        for (int i = 0; i < user_filters_selected.Count; i++)
        {
          if (i > 0)
          {
            doc_str += ", ";
          }
          doc_str += "\"";
          doc_str += convert_user_filter_name_to_display_name(user_filters_selected[i]);
          doc_str += "\"";
        }
        doc_str += ")";
        if (txt_str != "")
        {
          doc_str += ", ";
          doc_str += txt_str;
        }
      }
      else if (txt_str == "")
      {
        doc_str += " (без фильтра)";
      }
      else
      {
        doc_str += ", ";
        doc_str += txt_str;
      }
      // Captions over 150 characters are cut to 150 characters and "..." is appended.
      if((doc_str != "") && doc_str.Length > 150)
      {
        doc_str = doc_str.Substring(0,150) + "...";
      }
      return doc_str;
    }

    public const string STR_COL_F_PIC = "Тип";
    public const string STR_COL_F_CR_DATE = "Дата загрузки";
    public const string STR_COL_F_CF_OTCH_DATE = "Код ф./отч. дт.";
    public const string STR_COL_F_INP_TYPE = "Инициативн./Ответн.";
    public const string STR_COL_F_SHORT_NAME = "Имя файла ЭС";
    public const string STR_COL_F_STATUS = "Статус сообщения";
    public const string STR_COL_F_REGNUM = "Рег. номер";
    public const string STR_COL_F_STATUS_EDO = "Статус ЭС";


    /// <summary>
    /// The SortedList is keyed by column caption, so enumerating it yields captions in sort order.
    /// The display order is carried separately by the col_cnt passed to each RCColumn. The icon
    /// column width is 32 + 6 = 38. IN passes false as the first RCColumn argument for both status
    /// columns, while OUT passes false only for the input-type column.
    /// </summary>
    public override SortedList get_columns_config()
    {
      SortedList res = new SortedList();
      int pic_w = 32;
      pic_w += 6;
      int col_cnt = 0;
      res.Add(STR_COL_F_PIC, new RCColumn(true, pic_w, col_cnt++, base_type, STR_COL_F_PIC));
      if (base_type == EFilterBaseType.MSG_FILTER_5930_IN)
      {
        res.Add(STR_COL_F_CR_DATE, new RCColumn(true, 200, col_cnt++, base_type, STR_COL_F_CR_DATE));
        res.Add(STR_COL_F_CF_OTCH_DATE, new RCColumn(true, 130, col_cnt++, base_type, STR_COL_F_CF_OTCH_DATE));
        res.Add(STR_COL_F_INP_TYPE, new RCColumn(true, 170, col_cnt++, base_type, STR_COL_F_INP_TYPE));
        res.Add(STR_COL_F_SHORT_NAME, new RCColumn(true, 300, col_cnt++, base_type, STR_COL_F_SHORT_NAME));
        res.Add(STR_COL_F_REGNUM, new RCColumn(true, 200, col_cnt++, base_type, STR_COL_F_REGNUM));
        res.Add(STR_COL_F_STATUS, new RCColumn(false, 300, col_cnt++, base_type, STR_COL_F_STATUS));
        res.Add(STR_COL_F_STATUS_EDO, new RCColumn(false, 300, col_cnt++, base_type, STR_COL_F_STATUS_EDO));
      }
      if (base_type == EFilterBaseType.MSG_FILTER_5930_OUT)
      {
        res.Add(STR_COL_F_CR_DATE, new RCColumn(true, 200, col_cnt++, base_type, STR_COL_F_CR_DATE));
        res.Add(STR_COL_F_CF_OTCH_DATE, new RCColumn(true, 130, col_cnt++, base_type, STR_COL_F_CF_OTCH_DATE));
        res.Add(STR_COL_F_SHORT_NAME, new RCColumn(true, 300, col_cnt++, base_type, STR_COL_F_SHORT_NAME));
        res.Add(STR_COL_F_STATUS, new RCColumn(true, 300, col_cnt++, base_type, STR_COL_F_STATUS));
        res.Add(STR_COL_F_REGNUM, new RCColumn(true, 200, col_cnt++, base_type, STR_COL_F_REGNUM));
        res.Add(STR_COL_F_STATUS_EDO, new RCColumn(true, 300, col_cnt++, base_type, STR_COL_F_STATUS_EDO));
        res.Add(STR_COL_F_INP_TYPE, new RCColumn(false, 170, col_cnt++, base_type, STR_COL_F_INP_TYPE));
      }
      return res;
    }

   


    public override EFilterBaseType get_filter_base_type()
    {
      return base_type;
    }

    /// <summary>
    /// Lists filter names in three groups: load date, report date, then non-date. The two out
    /// indexes mark where UI buttons go between groups. The second index adds 1 because the first
    /// button slot comes before it. For example, with 2 load-date and 3 report-date filters, the
    /// indexes are 2 and 6. Selected names not found in this listing are left out of
    /// _selected_f_names.
    /// </summary>
    public void enum_filter_names_n_ids(out string[] f_names,
                                        out List<string> _selected_f_names,
                                        out int button_insert_load_dt_index,
                                        out int button_insert_proc_dt_index
                                       )
    {
      List<string> res = new List<string>();
      button_insert_load_dt_index = -1;
      button_insert_proc_dt_index = -1;
      RC5930UserFilter.add_load_date_filters_incl_user(user_filters, res);
      button_insert_load_dt_index = res.Count;
      RC5930UserFilter.add_otch_date_filters_incl_user(user_filters, res);
      button_insert_proc_dt_index = res.Count + 1;
      RC5930UserFilter.add_non_date_filters_incl_user(user_filters, res);
      //
      _selected_f_names = new List<string>();
      f_names = res.ToArray();
      for (int i = 0; i < user_filters_selected.Count; i++)
      {
        if (res.Contains(user_filters_selected[i]))
        {
          _selected_f_names.Add(user_filters_selected[i]);
        }
      }
    }

    /// <summary>
    /// Converts a name's position in f_names into a display position that skips the two button
    /// slots. Continuing the example, names 0 and 1 map to 0 and 1, names 2 to 4 map to 3 to 5, and
    /// name 5 maps to 7. Slots 2 and 6 stay empty. An unknown name returns -1.
    /// </summary>
    public int get_user_filter_idx(string f_name)
    {
      int button_insert_load_dt_index = -1;
      int button_insert_proc_dt_index = -1;
      string[] f_names;
      List<string> selected_names;
      this.enum_filter_names_n_ids(out f_names,
                                   out selected_names,
                                   out button_insert_load_dt_index,
                                   out button_insert_proc_dt_index);

      int add_idx = 0;
      for (int i = 0; i < f_names.Length; i++)
      {
        if (((i + add_idx) == button_insert_load_dt_index) && (button_insert_load_dt_index > -1)
            || ((i + add_idx) == button_insert_proc_dt_index) && (button_insert_proc_dt_index > -1))
        {
          add_idx++;
        }
        if (f_names[i] == f_name)
        {
          return i + add_idx;
        }
      }
      return -1;
    }

    /// <summary>
    /// Names must be unique. A duplicate returns false and leaves the catalogue unchanged. The
    /// argument is copied, so later changes to _uf do not affect this filter.
    /// </summary>
    public bool add_new_user_filter(RC5930UserFilter _uf)
    {
      for (int i = 0; i < user_filters.Count; i++)
      {
        if (user_filters[i].get_filter_name() == _uf.get_filter_name())
        {
          return false;
        }
      }
      user_filters.Add(new RC5930UserFilter(_uf));
      return true;
    }

    /// <summary>
    /// With exclusive set, the list is cleared first. Adding the same id again then returns true,
    /// because it is no longer present. Without exclusive, a duplicate returns false.
    /// </summary>
    public bool set_doc_id_selected(int form_id, bool exclusive = false)
    {
      if (exclusive)
      {
        user_docs_selected.Clear();
      }
      if (!user_docs_selected.Contains(form_id))
      {
        user_docs_selected.Add(form_id);
        return true;
      }
      return false;
    }

    public void clear_doc_id_selected(int f_id)
    {
      if (user_docs_selected.Contains(f_id))
      {
        user_docs_selected.Remove(f_id);
      }
    }

    
    /// <summary>
    /// all_docs always gets a fresh list of the direction's document types, in the order written
    /// below. selected_docs is overwritten with the current selection only when it is not null.
    /// </summary>
    public void enum_selected_docs(out List<int> all_docs,
                                   List<int> selected_docs)
    {
      all_docs = new List<int>();
      if (this.base_type == EFilterBaseType.MSG_FILTER_5930_IN)
      {
        // PS3.1ВП2-4.9_Правила_ведения_процессов.doc
        all_docs.Add((int)lkcb_workflow.EDoc5930InternalType.DOC_TYPE_5930_C200);//= 200;//извещение
        all_docs.Add((int)lkcb_workflow.EDoc5930InternalType.DOC_TYPE_5930_C201);//= 201; //Универсальный передаточный документ
        all_docs.Add((int)lkcb_workflow.EDoc5930InternalType.DOC_TYPE_5930_C202);//= 202; //Счет
        all_docs.Add((int)lkcb_workflow.EDoc5930InternalType.DOC_TYPE_5930_C203);//= 203; //Доверенность
        all_docs.Add((int)lkcb_workflow.EDoc5930InternalType.DOC_TYPE_5930_C204);//= 204; //Счет-фактура
        all_docs.Add((int)lkcb_workflow.EDoc5930InternalType.DOC_TYPE_5930_C205);//= 205; //Счет-фактура корректировочный
        all_docs.Add((int)lkcb_workflow.EDoc5930InternalType.DOC_TYPE_5930_C206);//= 206; //Счет-фактура возмещения по расходному документу покупателя
        all_docs.Add((int)lkcb_workflow.EDoc5930InternalType.DOC_TYPE_5930_C207);//= 207; //Согласие на исправление счета-фактуры
        all_docs.Add((int)lkcb_workflow.EDoc5930InternalType.DOC_TYPE_5930_C209);//= 209; //Счет-фактура торг-12
        all_docs.Add((int)lkcb_workflow.EDoc5930InternalType.DOC_TYPE_5930_C210);//= 210; //Счет-фактура торг-13
        all_docs.Add((int)lkcb_workflow.EDoc5930InternalType.DOC_TYPE_5930_C211);//= 211; //Счет-фактура торг-2
        all_docs.Add((int)lkcb_workflow.EDoc5930InternalType.DOC_TYPE_5930_C208);//= 208; //Счет-фактура торг-УПД
        all_docs.Add((int)lkcb_workflow.EDoc5930InternalType.DOC_TYPE_5930_C299);//= 299; //Без счет-фактуры
      }
      if (this.base_type == EFilterBaseType.MSG_FILTER_5930_OUT)
      {
        // PS3.1ВП2-4.9_Правила_ведения_процессов.doc
        all_docs.Add((int)lkcb_workflow.EDoc5930InternalType.DOC_TYPE_5930_C100);//= 100;//извещение
        all_docs.Add((int)lkcb_workflow.EDoc5930InternalType.DOC_TYPE_5930_C101);//= 101; //Универсальный передаточный документ
        all_docs.Add((int)lkcb_workflow.EDoc5930InternalType.DOC_TYPE_5930_C102);//= 102; //Счет
        all_docs.Add((int)lkcb_workflow.EDoc5930InternalType.DOC_TYPE_5930_C103);//= 103; //Доверенность
        all_docs.Add((int)lkcb_workflow.EDoc5930InternalType.DOC_TYPE_5930_C104);//= 104; //Счет-фактура
        all_docs.Add((int)lkcb_workflow.EDoc5930InternalType.DOC_TYPE_5930_C105);//= 105; //Счет-фактура корректировочный
        all_docs.Add((int)lkcb_workflow.EDoc5930InternalType.DOC_TYPE_5930_C106);//= 106; //Счет-фактура возмещения по расходному документу покупателя
        all_docs.Add((int)lkcb_workflow.EDoc5930InternalType.DOC_TYPE_5930_C107);//= 107; //Согласие на исправление счета-фактуры
        all_docs.Add((int)lkcb_workflow.EDoc5930InternalType.DOC_TYPE_5930_C109);//= 109; //Счет-фактура торг-12
        all_docs.Add((int)lkcb_workflow.EDoc5930InternalType.DOC_TYPE_5930_C110);//= 110; //Счет-фактура торг-13
        all_docs.Add((int)lkcb_workflow.EDoc5930InternalType.DOC_TYPE_5930_C111);//= 111; //Счет-фактура торг-2
        all_docs.Add((int)lkcb_workflow.EDoc5930InternalType.DOC_TYPE_5930_C199);//= 199; //Без счет-фактуры
      }

      if (selected_docs != null)
      {
        selected_docs.Clear();
        for (int i = 0; i < user_docs_selected.Count; i++)
        {
          selected_docs.Add(user_docs_selected[i]);
        }
      }
    }


    /// <summary>
    /// Same as the selection part of enum_selected_docs. The caller's list is cleared and refilled,
    /// and a null list is ignored.
    /// </summary>
    public void get_selected_docs(List<int> selected_docs)
    {
      if (selected_docs != null)
      {
        selected_docs.Clear();
        for (int i = 0; i < user_docs_selected.Count; i++)
        {
          selected_docs.Add(user_docs_selected[i]);
        }
      }
    }

    public bool get_is_expanded()
    {
      return is_expanded;
    }

    /// <summary>
    /// Only stores the flag. pack_to_xml writes it out, and the XML constructor reads it back.
    /// </summary>
    public void set_is_expanded(bool _ise)
    {
      is_expanded = _ise;
    }
  }
}
