/*
 * Holds two pieces of workflow configuration that round-trip through XML text: backup directory
 * paths and zip flags for dossier processing, and a map from an outgoing flow type plus test flag
 * to a node id in table tr_nodes. Each class parses its own element by tag name in a constructor
 * and rebuilds the same element from scratch in get_xml. get_xml_elem reparses that text so the
 * result can be imported into another XmlDocument. RCP5AccMapConfig keeps RCP5AccMapItem objects
 * and hands out copies of them. check_in_p5_rules uses that map to write resolved node ids into
 * named rows of tr_rules.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.IO;
using ixvobex;
using System.Windows.Forms;

namespace lkcb_workflow
{
  // ---------------------------------- Параметры работы воркфлоу для работы с досье кпц
  class RCKycConfig
  {
    /// <summary>
    /// Tag searched for by the parsing constructor; get_xml writes the same name as a literal, so
    /// the two must change together.
    /// </summary>
    public const string xml_class_name = "RCKycConfig";
    /// <summary>
    /// Directory fields hold the text exactly as set or parsed; the get_dir_* methods add the
    /// trailing backslash only when the value is read, and an empty value stays empty.
    /// </summary>
    protected string dir_kyc_in_backup = ""; // Для пост-обработки входящих файлов уже из РЦ
    protected string dir_kyc_out_backup = "";
    protected string dir_zip_out_backup = "";
    protected string dir_zip_in_backup = "";
    protected string dir_kvit_files_backup = ""; // Для файлов-квитанций пришедших к нам архивах
    /// <summary>
    /// Each flag defaults to false and is parsed as set only when its trimmed element text is
    /// exactly "true", so "True" or "1" read back as false.
    /// </summary>
    public bool zip_out_incl_enc;
    public bool zip_out_incl_sig;
    public bool zip_in_incl_enc;
    public bool zip_in_incl_sig;
    public bool check_out_es_uniqueness;

    public RCKycConfig()
    {
    }
    /// <summary>
    /// Takes the first RCKycConfig element anywhere in the text; if there is none, the list indexer
    /// yields null and every field keeps its default. Unknown child names are ignored, and when a
    /// name repeats the last occurrence wins.
    /// </summary>
    public RCKycConfig(string _xml_str)
    {
      XmlDocument doc = new XmlDocument();
      StringReader str_reader = new StringReader(_xml_str);
      doc.Load(str_reader);
      XmlNode node_tasks = doc.GetElementsByTagName(xml_class_name)[0];
      if (node_tasks == null)
        return;
      for (int j = 0; j < node_tasks.ChildNodes.Count; j++)
      {
        XmlElement inode_task = (XmlElement)node_tasks.ChildNodes[j];
        // The string fields are assigned directly, so a loaded dir_kvit_files_backup skips the
        // normalization in set_dir_kvit_files_backup and is kept as written.
        string st_inner_text = inode_task.InnerText.Trim();
        if (inode_task.Name == "dir_kvit_files_backup")
          dir_kvit_files_backup = st_inner_text;
        if (inode_task.Name == "dir_kyc_in_backup")
          dir_kyc_in_backup = st_inner_text;
        if (inode_task.Name == "dir_kyc_out_backup")
          dir_kyc_out_backup = st_inner_text;
        if (inode_task.Name == "dir_zip_out_backup")
          dir_zip_out_backup = st_inner_text;
        if (inode_task.Name == "dir_zip_in_backup")
          dir_zip_in_backup = st_inner_text;
        if (inode_task.Name == "zip_out_incl_enc")
          zip_out_incl_enc = inode_task.InnerText.Trim() == "true";
        if (inode_task.Name == "zip_out_incl_sig")
          zip_out_incl_sig = inode_task.InnerText.Trim() == "true";
        if (inode_task.Name == "zip_in_incl_enc")
          zip_in_incl_enc = inode_task.InnerText.Trim() == "true";
        if (inode_task.Name == "zip_in_incl_sig")
          zip_in_incl_sig = inode_task.InnerText.Trim() == "true";
        if (inode_task.Name == "check_out_es_uniqueness")
          check_out_es_uniqueness = inode_task.InnerText.Trim() == "true";

      }
    }

    /// <summary>
    /// Builds the element in a temporary document from get_xml and deep-imports it into
    /// related_doc; the returned node belongs to related_doc but is not appended, so the caller
    /// must insert it.
    /// </summary>
    public XmlNode get_xml_elem(XmlDocument related_doc)
    {
      XmlDocument doc = new XmlDocument();
      StringReader str_reader = new StringReader(get_xml());
      doc.Load(str_reader);

      XmlNode node_res = related_doc.ImportNode(doc.DocumentElement, true);
      return node_res;

    }

    public void set_dir_kyc_in_backup(string val)
    {
      dir_kyc_in_backup = val;
    }
    public void set_dir_kyc_out_backup(string val)
    {
      dir_kyc_out_backup = val;
    }
    public void set_dir_zip_in_backup(string val)
    {
      dir_zip_in_backup = val;
    }
    public void set_dir_zip_out_backup(string val)
    {
      dir_zip_out_backup = val;
    }
    /// <summary>
    /// Normalizes a receipt backup path: it trims the value, keeps an empty value as empty, ensures
    /// a trailing backslash and appends a default placeholder subfolder when neither placeholder is
    /// present. Example: "D:\kv" becomes "D:\kv\&lt;P5_KVIT_ORD&gt;_&lt;P5_KVIT_NAME&gt;\", while
    /// "D:\kv\&lt;P5_KVIT_NAME&gt;" only gains the trailing backslash.
    /// </summary>
    public void set_dir_kvit_files_backup(string val)
    {
      val = val.Trim();
      // The empty case must return before val[val.Length - 1], which would throw on an empty
      // string.
      if (val == "")
      {
        dir_kvit_files_backup = val; return;
      }
      // A single backslash is the only separator checked, so a value ending in '/' still gets "\"
      // appended.
      if (val[val.Length - 1] != '\\')
      {
        val += "\\";
      }
      if (!val.Contains("<P5_KVIT_ORD>") && !val.Contains("<P5_KVIT_NAME>"))
      {
        val += "<P5_KVIT_ORD>" + "_" + "<P5_KVIT_NAME>" + "\\";
      }
      dir_kvit_files_backup = val;
    }

    /// <summary>
    /// Returns a copy with a trailing backslash added if missing, for example "C:\in" becomes
    /// "C:\in\"; the stored field is not changed, and the empty check guards the last-character
    /// index.
    /// </summary>
    public string get_dir_kyc_in_backup()
    {
      string str_res = dir_kyc_in_backup;
      if (str_res == "")
        return "";
      if (str_res[str_res.Length - 1] != '\\')
        str_res += "\\";
      return str_res;
    }

    /// <summary>
    /// Same trailing-backslash rule as get_dir_kyc_in_backup, applied to the incoming zip backup
    /// path.
    /// </summary>
    public string get_dir_zip_in_backup()
    {
      string str_res = dir_zip_in_backup;
      if (str_res == "")
        return "";
      if (str_res[str_res.Length - 1] != '\\')
        str_res += "\\";
      return str_res;
    }

    public string get_dir_kyc_out_backup()
    {
      string str_res = dir_kyc_out_backup;
      if (str_res == "")
        return "";
      if (str_res[str_res.Length - 1] != '\\')
        str_res += "\\";
      return str_res;
    }

    public string get_dir_zip_out_backup()
    {
      string str_res = dir_zip_out_backup;
      if (str_res == "")
        return "";
      if (str_res[str_res.Length - 1] != '\\')
        str_res += "\\";
      return str_res;
    }
    /// <summary>
    /// The four plain directory paths are trimmed on output, but dir_kvit_files_backup is written
    /// as stored. For a round trip, the flag elements must carry text that the constructor reads
    /// back as "true" when the flag is set.
    /// </summary>
    public string get_xml()
    {
      string str_xml =
      "<RCKycConfig>\r\n "
      + ixvobex.xml_utils.form_child_elem_value("dir_kyc_in_backup", dir_kyc_in_backup.Trim())
      + ixvobex.xml_utils.form_child_elem_value("dir_kyc_out_backup", dir_kyc_out_backup.Trim())
      + ixvobex.xml_utils.form_child_elem_value("dir_zip_out_backup", dir_zip_out_backup.Trim())
      + ixvobex.xml_utils.form_child_elem_value("dir_zip_in_backup", dir_zip_in_backup.Trim())
      + ixvobex.xml_utils.form_child_elem_value("dir_kvit_files_backup", dir_kvit_files_backup)
      + ixvobex.xml_utils.bool_to_xml_str(zip_out_incl_enc, "zip_out_incl_enc")
      + ixvobex.xml_utils.bool_to_xml_str(zip_out_incl_sig, "zip_out_incl_sig")
      + ixvobex.xml_utils.bool_to_xml_str(zip_in_incl_enc, "zip_in_incl_enc")
      + ixvobex.xml_utils.bool_to_xml_str(zip_in_incl_sig, "zip_in_incl_sig")
      + ixvobex.xml_utils.bool_to_xml_str(check_out_es_uniqueness, "check_out_es_uniqueness")
      + "</RCKycConfig>\r\n";
      return str_xml;
    }

    /// <summary>
    /// Unlike the get_dir_* methods, this returns the raw stored value, placeholders included, with
    /// nothing added.
    /// </summary>
    public string get_dir_kvit_files_backup { get { return dir_kvit_files_backup; } }

  }


  // ------------- Объекты классификации исходящих потоков воркфлоу
  class RCP5AccMapConfig
  {
    public const string xml_class_name = "RCP5AccMapConfig";
    /// <summary>
    /// After parsing, items are in ascending order of transfer type; add_item appends new entries
    /// at the end, so that order is not kept afterwards. Lookups scan the list and return the first
    /// match.
    /// </summary>
    protected List<RCP5AccMapItem> items = new List<RCP5AccMapItem>();
    public RCP5AccMapConfig() { }
    /// <summary>
    /// Each RCP5AccMapItem child is built from its own OuterXml and inserted after every item whose
    /// type is not greater than its own, so equal types keep file order. Example: types 2001, 1002,
    /// 2001 give [1002, first 2001, second 2001]. Children with other names are skipped.
    /// </summary>
    public RCP5AccMapConfig(string _xml_str)
    {
      XmlDocument doc = new XmlDocument();
      StringReader str_reader = new StringReader(_xml_str);
      doc.Load(str_reader);
      XmlNode node_tasks = doc.GetElementsByTagName(xml_class_name)[0];
      if (node_tasks == null)
        return;
      for (int j = 0; j < node_tasks.ChildNodes.Count; j++)
      {
        XmlElement inode_task = (XmlElement)node_tasks.ChildNodes[j];
        if (inode_task.Name == RCP5AccMapItem.xml_class_name)
        {
          RCP5AccMapItem n_item = 
            new RCP5AccMapItem(inode_task.OuterXml);
          int ins_index = 0;
          for (int i = 0; i < items.Count; i++)
          {
            if (items[i].get_p5_tran_type > n_item.get_p5_tran_type)
              break;
            ins_index++;
          }
          items.Insert(ins_index, n_item);
        }
      }
    }

    /// <summary>
    /// For each listed rule name with io_type=0, this reads the rule id from tr_rules and resolves
    /// a node id for the given flow type. If the rule exists, it writes that node id to tr_node_id.
    /// The blocks are independent, and a rule missing from the table is skipped.
    /// </summary>
    public void check_in_p5_rules(PsDb db_conn)
    {
      // Both flags are out parameters, so each call to get_node_id_for_otch_type overwrites them;
      // nothing carries over between blocks.
      bool was_warn = false; 
      bool was_error = false;
      Npgsql.NpgsqlDataReader dr_tmp = null;
      dr_tmp = null;
      int tr_rules_id_i = -1;
      db_conn.do_exec_query("SELECT \"id\" FROM tr_rules WHERE name = 'ПЗСК' AND io_type=0 ", out dr_tmp);
      // Only the first matching row is read; when no row exists the id stays -1 and the update is
      // skipped.
      if (dr_tmp.Read())
        tr_rules_id_i = (int)dr_tmp["id"];
      dr_tmp.Close();
      if (tr_rules_id_i > 0)
      {
        // The non-test blocks update unless was_error, so a flow type with no explicit mapping
        // still receives the fallback node id, which is the first row of tr_nodes.
        string st_node_id = get_node_id_for_otch_type(db_conn, 1002u, out was_warn, out was_error);
        if (!was_error)
        {
          // The node id goes in as parameter :param01, while the integer rule id is concatenated
          // into the text.
          db_conn.do_command_query_par("UPDATE tr_rules SET tr_node_id=:param01 WHERE \"id\"=" + tr_rules_id_i.ToString(), new string[] { st_node_id });
        }
      }
      dr_tmp = null;
      tr_rules_id_i = -1;
      db_conn.do_exec_query("SELECT \"id\" FROM tr_rules WHERE name = 'Дельта_кл_входящие' AND io_type=0 ", out dr_tmp);
      if (dr_tmp.Read())
        tr_rules_id_i = (int)dr_tmp["id"];
      dr_tmp.Close();
      if (tr_rules_id_i > 0)
      {
        string st_node_id = get_node_id_for_otch_type(db_conn, 2001u, out was_warn, out was_error);
        if (!was_error)
        {
          db_conn.do_command_query_par("UPDATE tr_rules SET tr_node_id=:param01 WHERE \"id\"=" + tr_rules_id_i.ToString(), new string[] { st_node_id });
        }
      }
      dr_tmp = null;
      tr_rules_id_i = -1;
      db_conn.do_exec_query("SELECT \"id\" FROM tr_rules WHERE name = 'Дельта_ф310_входящие' AND io_type=0 ", out dr_tmp);
      if (dr_tmp.Read())
        tr_rules_id_i = (int)dr_tmp["id"];
      dr_tmp.Close();
      if (tr_rules_id_i > 0)
      {
        string st_node_id = get_node_id_for_otch_type(db_conn, 3001u, out was_warn, out was_error);
        if (!was_error)
        {
          db_conn.do_command_query_par("UPDATE tr_rules SET tr_node_id=:param01 WHERE \"id\"=" + tr_rules_id_i.ToString(), new string[] { st_node_id });
        }
      }
      dr_tmp = null;
      tr_rules_id_i = -1;
      db_conn.do_exec_query("SELECT \"id\" FROM tr_rules WHERE name = 'Активы_КО_входящие' AND io_type=0 ", out dr_tmp);
      if (dr_tmp.Read())
        tr_rules_id_i = (int)dr_tmp["id"];
      dr_tmp.Close();
      if (tr_rules_id_i > 0)
      {
        string st_node_id = get_node_id_for_otch_type(db_conn, 4001u, out was_warn, out was_error);
        if (!was_error)
        {
          db_conn.do_command_query_par("UPDATE tr_rules SET tr_node_id=:param01 WHERE \"id\"=" + tr_rules_id_i.ToString(), new string[] { st_node_id });
        }
      }
      dr_tmp = null;
      tr_rules_id_i = -1;
      db_conn.do_exec_query("SELECT \"id\" FROM tr_rules WHERE name = 'Активы_КО_входящие_тестовый' AND io_type=0 ", out dr_tmp);
      if (dr_tmp.Read())
        tr_rules_id_i = (int)dr_tmp["id"];
      dr_tmp.Close();
      if (tr_rules_id_i > 0)
      {
        // With is_test true the lookup only considers test items, and a missing test mapping sets
        // was_error, so this rule keeps its current node.
        string st_node_id = get_node_id_for_otch_type(db_conn, 4001u, out was_warn, out was_error, true);
        if (!was_error)
        {
          db_conn.do_command_query_par("UPDATE tr_rules SET tr_node_id=:param01 WHERE \"id\"=" + tr_rules_id_i.ToString(), new string[] { st_node_id });
        }
      }

      dr_tmp = null;
      tr_rules_id_i = -1;
      db_conn.do_exec_query("SELECT \"id\" FROM tr_rules WHERE name = 'ЦБАЗВ_входящие' AND io_type=0 ", out dr_tmp);
      if (dr_tmp.Read())
        tr_rules_id_i = (int)dr_tmp["id"];
      dr_tmp.Close();
      if (tr_rules_id_i > 0)
      {
        string st_node_id = get_node_id_for_otch_type(db_conn, 5001u, out was_warn, out was_error);
        if (!was_error)
        {
          db_conn.do_command_query_par("UPDATE tr_rules SET tr_node_id=:param01 WHERE \"id\"=" + tr_rules_id_i.ToString(), new string[] { st_node_id });
        }
      }
      dr_tmp = null;
      tr_rules_id_i = -1;
      db_conn.do_exec_query("SELECT \"id\" FROM tr_rules WHERE name = 'ЦБАЗВ_входящие_тестовый' AND io_type=0 ", out dr_tmp);
      if (dr_tmp.Read())
        tr_rules_id_i = (int)dr_tmp["id"];
      dr_tmp.Close();
      if (tr_rules_id_i > 0)
      {
        string st_node_id = get_node_id_for_otch_type(db_conn, 5001u, out was_warn, out was_error, true);
        if (!was_error)
        {
          db_conn.do_command_query_par("UPDATE tr_rules SET tr_node_id=:param01 WHERE \"id\"=" + tr_rules_id_i.ToString(), new string[] { st_node_id });
        }
      }

      dr_tmp = null;
      tr_rules_id_i = -1;
      db_conn.do_exec_query("SELECT \"id\" FROM tr_rules WHERE name = 'СФМиВК1459_входящие' AND io_type=0 ", out dr_tmp);
      if (dr_tmp.Read())
        tr_rules_id_i = (int)dr_tmp["id"];
      dr_tmp.Close();
      if (tr_rules_id_i > 0)
      {
        string st_node_id = get_node_id_for_otch_type(db_conn, 6001u, out was_warn, out was_error);
        // These blocks also require !was_warn, so the fallback node id is never written; only an
        // explicit map entry for the flow type updates the rule.
        if (!was_error && !was_warn)
        {
          db_conn.do_command_query_par("UPDATE tr_rules SET tr_node_id=:param01 WHERE \"id\"=" + tr_rules_id_i.ToString(), new string[] { st_node_id });
        }
      }
      dr_tmp = null;
      tr_rules_id_i = -1;
      db_conn.do_exec_query("SELECT \"id\" FROM tr_rules WHERE name = 'СФМиВК1459_входящие_тестовый' AND io_type=0 ", out dr_tmp);
      if (dr_tmp.Read())
        tr_rules_id_i = (int)dr_tmp["id"];
      dr_tmp.Close();
      if (tr_rules_id_i > 0)
      {
        string st_node_id = get_node_id_for_otch_type(db_conn, 6001u, out was_warn, out was_error, true);
        if (!was_error && !was_warn)
        {
          db_conn.do_command_query_par("UPDATE tr_rules SET tr_node_id=:param01 WHERE \"id\"=" + tr_rules_id_i.ToString(), new string[] { st_node_id });
        }
      }

      dr_tmp = null;
      tr_rules_id_i = -1;
      db_conn.do_exec_query("SELECT \"id\" FROM tr_rules WHERE name = 'СФМиВК4512_входящие' AND io_type=0 ", out dr_tmp);
      if (dr_tmp.Read())
        tr_rules_id_i = (int)dr_tmp["id"];
      dr_tmp.Close();
      if (tr_rules_id_i > 0)
      {
        string st_node_id = get_node_id_for_otch_type(db_conn, 6001u, out was_warn, out was_error);
        if (!was_error && !was_warn)
        {
          db_conn.do_command_query_par("UPDATE tr_rules SET tr_node_id=:param01 WHERE \"id\"=" + tr_rules_id_i.ToString(), new string[] { st_node_id });
        }
      }
      dr_tmp = null;
      tr_rules_id_i = -1;
      db_conn.do_exec_query("SELECT \"id\" FROM tr_rules WHERE name = 'СФМиВК4512_входящие_тестовый' AND io_type=0 ", out dr_tmp);
      if (dr_tmp.Read())
        tr_rules_id_i = (int)dr_tmp["id"];
      dr_tmp.Close();
      if (tr_rules_id_i > 0)
      {
        string st_node_id = get_node_id_for_otch_type(db_conn, 6001u, out was_warn, out was_error, true);
        if (!was_error && !was_warn)
        {
          db_conn.do_command_query_par("UPDATE tr_rules SET tr_node_id=:param01 WHERE \"id\"=" + tr_rules_id_i.ToString(), new string[] { st_node_id });
        }
      }
      dr_tmp = null;
      tr_rules_id_i = -1;
      db_conn.do_exec_query("SELECT \"id\" FROM tr_rules WHERE name = 'СФМиВК550_входящие' AND io_type=0 ", out dr_tmp);
      if (dr_tmp.Read())
        tr_rules_id_i = (int)dr_tmp["id"];
      dr_tmp.Close();
      if (tr_rules_id_i > 0)
      {
        string st_node_id = get_node_id_for_otch_type(db_conn, 6001u, out was_warn, out was_error);
        if (!was_error && !was_warn)
        {
          db_conn.do_command_query_par("UPDATE tr_rules SET tr_node_id=:param01 WHERE \"id\"=" + tr_rules_id_i.ToString(), new string[] { st_node_id });
        }
      }
      dr_tmp = null;
      tr_rules_id_i = -1;
      db_conn.do_exec_query("SELECT \"id\" FROM tr_rules WHERE name = 'СФМиВК550_входящие_тестовый' AND io_type=0 ", out dr_tmp);
      if (dr_tmp.Read())
        tr_rules_id_i = (int)dr_tmp["id"];
      dr_tmp.Close();
      if (tr_rules_id_i > 0)
      {
        string st_node_id = get_node_id_for_otch_type(db_conn, 6001u, out was_warn, out was_error, true);
        if (!was_error && !was_warn)
        {
          db_conn.do_command_query_par("UPDATE tr_rules SET tr_node_id=:param01 WHERE \"id\"=" + tr_rules_id_i.ToString(), new string[] { st_node_id });
        }
      }
      dr_tmp = null;
      tr_rules_id_i = -1;
      db_conn.do_exec_query("SELECT \"id\" FROM tr_rules WHERE name = 'СФМиВК4498_входящие' AND io_type=0 ", out dr_tmp);
      if (dr_tmp.Read())
        tr_rules_id_i = (int)dr_tmp["id"];
      dr_tmp.Close();
      if (tr_rules_id_i > 0)
      {
        string st_node_id = get_node_id_for_otch_type(db_conn, 6001u, out was_warn, out was_error);
        if (!was_error && !was_warn)
        {
          db_conn.do_command_query_par("UPDATE tr_rules SET tr_node_id=:param01 WHERE \"id\"=" + tr_rules_id_i.ToString(), new string[] { st_node_id });
        }
      }
      dr_tmp = null;
      tr_rules_id_i = -1;
      db_conn.do_exec_query("SELECT \"id\" FROM tr_rules WHERE name = 'СФМиВК4498_входящие_тестовый' AND io_type=0 ", out dr_tmp);
      if (dr_tmp.Read())
        tr_rules_id_i = (int)dr_tmp["id"];
      dr_tmp.Close();
      if (tr_rules_id_i > 0)
      {
        string st_node_id = get_node_id_for_otch_type(db_conn, 6001u, out was_warn, out was_error, true);
        if (!was_error && !was_warn)
        {
          db_conn.do_command_query_par("UPDATE tr_rules SET tr_node_id=:param01 WHERE \"id\"=" + tr_rules_id_i.ToString(), new string[] { st_node_id });
        }
      }
      dr_tmp = null;
      tr_rules_id_i = -1;
      db_conn.do_exec_query("SELECT \"id\" FROM tr_rules WHERE name = 'СФМиВК407_входящие' AND io_type=0 ", out dr_tmp);
      if (dr_tmp.Read())
        tr_rules_id_i = (int)dr_tmp["id"];
      dr_tmp.Close();
      if (tr_rules_id_i > 0)
      {
        string st_node_id = get_node_id_for_otch_type(db_conn, 6001u, out was_warn, out was_error);
        if (!was_error && !was_warn)
        {
          db_conn.do_command_query_par("UPDATE tr_rules SET tr_node_id=:param01 WHERE \"id\"=" + tr_rules_id_i.ToString(), new string[] { st_node_id });
        }
      }
      dr_tmp = null;
      tr_rules_id_i = -1;
      db_conn.do_exec_query("SELECT \"id\" FROM tr_rules WHERE name = 'СФМиВК407_входящие_тестовый' AND io_type=0 ", out dr_tmp);
      if (dr_tmp.Read())
        tr_rules_id_i = (int)dr_tmp["id"];
      dr_tmp.Close();
      if (tr_rules_id_i > 0)
      {
        string st_node_id = get_node_id_for_otch_type(db_conn, 6001u, out was_warn, out was_error, true);
        if (!was_error && !was_warn)
        {
          db_conn.do_command_query_par("UPDATE tr_rules SET tr_node_id=:param01 WHERE \"id\"=" + tr_rules_id_i.ToString(), new string[] { st_node_id });
        }
      }

    }

    /// <summary>
    /// Fills two parallel lists after clearing them, so index i in nodes matches index i in
    /// acc_names. Each node_val is deserialized as rc_tran.PortalConfig and its Username is taken;
    /// the order follows the rows as the query returns them, with no ORDER BY.
    /// </summary>
    public static void enum_nodes_and_acc_names(PsDb db_conn, List<string> nodes, List<string> acc_names)
    {
      nodes.Clear();
      acc_names.Clear();
      Npgsql.NpgsqlDataReader dr = null;
      db_conn.do_exec_query(@"SELECT * FROM tr_nodes", out dr);
      while (dr.Read())
      {
        string st_id = dr["id"] as string;
        string st_node_val = dr["node_val"] as string;
        System.Xml.Serialization.XmlSerializer ser = new System.Xml.Serialization.XmlSerializer(typeof(rc_tran.PortalConfig));
        TextReader str_reader = new StringReader(st_node_val);
        rc_tran.PortalConfig pc = (rc_tran.PortalConfig)ser.Deserialize(str_reader);
        acc_names.Add(pc.Username);
        nodes.Add(st_id);
      }
      dr.Close();
    }

    /// <summary>
    /// Concatenates each item's XML inside the root element in the current list order.
    /// </summary>
    public string get_xml()
    {
      string str_xml = "<RCP5AccMapConfig>\r\n ";
      for (int i = 0; i < items.Count; i++)
        str_xml += items[i].get_xml_val();
      str_xml += "</RCP5AccMapConfig>\r\n";
      return str_xml;
    }
    public XmlNode get_xml_elem(XmlDocument related_doc)
    {
      XmlDocument doc = new XmlDocument();
      StringReader str_reader = new StringReader(get_xml());
      doc.Load(str_reader);

      XmlNode node_res = related_doc.ImportNode(doc.DocumentElement, true);
      return node_res;

    }
    /// <summary>
    /// Matches on the display name built from the transfer type and test flag, removes only the
    /// first match and does nothing when none matches.
    /// </summary>
    public void remove_item(string flow_st_name)
    {
      for (int i = 0; i < items.Count; i++)
      {
        if (items[i].get_full_text_flow_name() == flow_st_name)
        {
          items.RemoveAt(i);
          return;
        }
      }
    }
    /// <summary>
    /// The first pass rejects a node id already mapped to the same type with the opposite test
    /// flag. The second pass replaces an entry with the same type and flag, otherwise the item is
    /// appended. Example: with (1002, non-test, "n1") stored, adding (1002, test, "n1") throws, and
    /// adding (1002, non-test, "n2") replaces it.
    /// </summary>
    public void add_item(RCP5AccMapItem new_item)
    {
      for (int i = 0; i < items.Count; i++)
      {
        if (items[i].get_p5_tran_type == new_item.get_p5_tran_type
          && items[i].is_test_flow() != new_item.is_test_flow()
          && items[i].get_node_id == new_item.get_node_id)
        {
          throw new Exception("Нельзя назначить одинаковую УЗ для тестового и не тестового потока!");
        }
      }
      for (int i = 0; i < items.Count; i++)
      {
        if (items[i].get_p5_tran_type == new_item.get_p5_tran_type
          && items[i].is_test_flow() == new_item.is_test_flow())
        {
          // A copy is stored, so later changes to the caller's object do not reach the map.
          items[i] = new RCP5AccMapItem(new_item); 
          return;
        }
      }
      items.Add(new RCP5AccMapItem(new_item));
    }
    /// <summary>
    /// Returns copies, so callers can edit the result without changing this configuration; changes
    /// are applied through add_item or remove_item.
    /// </summary>
    public List<RCP5AccMapItem> get_items()
    {
      List<RCP5AccMapItem> res_items = new List<RCP5AccMapItem>();
      for (int i = 0; i < items.Count; i++)
      {
        res_items.Add(new RCP5AccMapItem(items[i])); 
      }
      return res_items;
    }
    /// <summary>
    /// First takes the id of the first row of tr_nodes as a fallback. With no row, or an empty id,
    /// it sets both flags and returns "". On a match for the type and test flag, it returns that
    /// node id with both flags false. With no match, it sets was_warn, and also sets was_error for
    /// a test flow, then returns the fallback id.
    /// </summary>
    public string get_node_id_for_otch_type(PsDb db_conn, uint _EDocP5TranType, out bool was_warn, out bool was_error, bool is_test = false)
    {
      was_error = false;
      was_warn = false;
      string st_node_id = "";
      Npgsql.NpgsqlDataReader dr = null;
      // The query has no WHERE or ORDER BY, so which row counts as the fallback depends on the
      // order the database returns.
      db_conn.do_exec_query(@"SELECT ""id"" FROM tr_nodes", out dr);
      if (dr.Read())
      {
        st_node_id = dr["id"] as string;
      }
      dr.Close();
      if (st_node_id == "")
      {
        was_error = true;
        was_warn = true;
      }
      if (!was_error)
      {
        for (int i = 0; i < items.Count; i++)
        {
          if (items[i].get_p5_tran_type == _EDocP5TranType 
            && items[i].is_test_flow() == is_test)
          {
            return items[i].get_node_id;
          }
        }
        was_warn = true;
        if (is_test)
          was_error = true;
      }
      return st_node_id;
    }
  }

  // --------------- Элемент конфигурации назначения УЗ для исходящего потока воркфлоу
  class RCP5AccMapItem
  {
    public const string xml_class_name = "RCP5AccMapItem";
    /// <summary>
    /// Together with is_test this forms the key of a map entry; st_node_id is the value, and an
    /// empty id means unassigned.
    /// </summary>
    protected uint doc_p5_tran_type;
    protected bool is_test = false;
    protected string st_node_id = "";
    /// <summary>
    /// Missing elements leave the defaults 0, false and "". uint.Parse and bool.Parse throw on text
    /// they cannot read; bool.Parse ignores case, unlike the flag parsing in RCKycConfig.
    /// </summary>
    public RCP5AccMapItem(string _xml_str)
    {
      XmlDocument doc = new XmlDocument();
      StringReader str_reader = new StringReader(_xml_str);
      doc.Load(str_reader);
      XmlNode node_tasks = doc.GetElementsByTagName(xml_class_name)[0];
      if (node_tasks == null)
        return;
      is_test = false;
      for (int j = 0; j < node_tasks.ChildNodes.Count; j++)
      {
        XmlElement inode_task = (XmlElement)node_tasks.ChildNodes[j];
        if (inode_task.Name == "doc_p5_tran_type")
          doc_p5_tran_type = uint.Parse(inode_task.InnerText.Trim());
        if (inode_task.Name == "st_node_id")
          st_node_id = inode_task.InnerText.Trim();
        if (inode_task.Name == "is_test")
          is_test = bool.Parse(inode_task.InnerText.Trim());
      }
    }
    /// <summary>
    /// is_test is written with bool.ToString(), giving "True" or "False", which bool.Parse reads
    /// back; the node id is escaped through str_to_xml.
    /// </summary>
    public string get_xml_val()
    {
      string str_xml = "<RCP5AccMapItem>\r\n "
      + "<doc_p5_tran_type>" + (doc_p5_tran_type).ToString() + "</doc_p5_tran_type\r\n>"
      + " <st_node_id>" + ixvobex.xml_utils.str_to_xml(st_node_id) + "</st_node_id>\r\n"
      + " <is_test>" + is_test.ToString() + "</is_test> "
      + "</RCP5AccMapItem>\r\n ";
      return str_xml;
    }

    /// <summary>
    /// This display name is what remove_item compares against.
    /// </summary>
    public string get_full_text_flow_name()
    {
      return EDocP5TranType.get_short_flow_name(doc_p5_tran_type, is_test);
    }
    /// <summary>
    /// Produces "node id, username", or the not-found text when the account cannot be resolved.
    /// </summary>
    public string get_full_text_node_name(PsDb db_conn)
    {
      return get_node_id + ", " + get_full_login_name(db_conn);
    }
    /// <summary>
    /// Copy constructor used by add_item and get_items so the list never shares objects with
    /// callers.
    /// </summary>
    public RCP5AccMapItem(RCP5AccMapItem other)
    {
      this.doc_p5_tran_type = other.doc_p5_tran_type;
      this.st_node_id = other.st_node_id;
      this.is_test = other.is_test;
    }
    /// <summary>
    /// is_test keeps its default of false, so this constructor only builds non-test entries.
    /// </summary>
    public RCP5AccMapItem(uint _EDocP5TranType, string _st_node_id)
    {
      doc_p5_tran_type = _EDocP5TranType;
      st_node_id = _st_node_id;
    }
    /// <summary>
    /// Transfer type and test flag both come from a flow name string through
    /// EDocP5TranType.str_flow_name_to_params.
    /// </summary>
    public RCP5AccMapItem(string flow_type_st, string _st_node_id)
    {
      EDocP5TranType.str_flow_name_to_params(flow_type_st, out doc_p5_tran_type, out is_test);
      st_node_id = _st_node_id;
    }

    /// <summary>
    /// Returns the placeholder text when the node id is empty or no row matches; if several rows
    /// match, the Username of the last row read wins. The id enters the query text through
    /// sql_utils.StrVal.
    /// </summary>
    public string get_full_login_name(PsDb db_conn)
    {
      string st_res = " <<учетная запись - не найдена>>";
      if (st_node_id == "")
        return st_res;
      Npgsql.NpgsqlDataReader dr = null;
      db_conn.do_exec_query("SELECT node_val FROM tr_nodes WHERE id= " + sql_utils.StrVal(st_node_id), out dr);
      while (dr.Read())
      {
        string st_node_val = dr["node_val"] as string;
        System.Xml.Serialization.XmlSerializer ser = new System.Xml.Serialization.XmlSerializer(typeof(rc_tran.PortalConfig));
        TextReader str_reader = new StringReader(st_node_val);
        rc_tran.PortalConfig pc = (rc_tran.PortalConfig)ser.Deserialize(str_reader);
        st_res = pc.Username;
      }
      dr.Close();
      return st_res;
    }
    public bool is_test_flow()
    {
      return is_test;
    }

    public uint get_p5_tran_type { get { return doc_p5_tran_type; } }
    public string get_node_id { get { return st_node_id; } }
  }
}
