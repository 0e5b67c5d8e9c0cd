/*
 * Describes one view of the 1459 document list. It holds one of four base types, a set of named
 * predicate filters with the user's selection among them, a selection of document types, and a
 * text search value, and turns these into PostgreSQL queries over s_1459_files. fill_sql_query
 * builds the WHERE, ORDER BY and LIMIT parts. fill_records_from_db runs one query per pass and
 * folds consecutive rows that share an archive key into a title element followed by its file
 * elements. get_view_style feeds the query, the grouping key and the column layout, so a change of
 * selected filters changes all three. State is saved by pack_to_xml, read back by the XML
 * constructor, and copied by the copy constructor or copy_from.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Npgsql;
using System.Xml;

namespace ixvobex
{


	 /// <summary>
	 /// Instances are built from a base type, from another instance, or from the XML that
	 /// pack_to_xml produces.
	 /// </summary>
	 public class RC1459Filter : RCMFilterBase
	 {
		   /// <summary>
		   /// Each column name is both the key in the SortedList returned by get_columns_config and
		   /// the title passed to its RCColumn, so the names must stay distinct.
		   /// </summary>
		   public const string STR_COL_F_PIC = "Тип";
		   public const string STR_COL_F_CR_DATE = "Дата загрузки";   // Дата создания записи в БД
		   public const string STR_COL_F_PROC_DATE = "Дата обработки"; // Дата создания документа  банком
		   public const string STR_COL_F_SHORT_NAME = "Имя файла";
		   public const string STR_COL_F_DOC_DATE = "Дата док.";
		   public const string STR_COL_F_REQ = "Наим. организации";
		   public const string STR_COL_F_KO_RES = "Статус обработки";
		   public const string STR_COL_F_CB_RES = "Статус ЦБ";
		   public const string STR_COL_F_ESDT_NAME = "Архивн.файл ФТС";
		   public const string STR_COL_F_KESDT_NAME = "Архивн.файл КО";
		   public const string STR_COL_F_WARN_NOTE = "Замечания";

        //--------------------------------

        protected int _obj_index;
        /// <summary>
        /// Selects doc_state in queries, the sequence read in fill_records_from_db, the base
        /// filters, the title and the columns. The enum and copy constructors replace this
        /// initializer, and so does the XML constructor when a base_type element is present.
        /// </summary>
        private EFilterBaseType base_type = EFilterBaseType.MSG_FILTER_1459_INBOX;
        /// <summary>
        /// Holds every known filter, both base and user-added. Selection and queries refer to
        /// entries by name, so names are expected to be unique, which add_new_user_filter checks.
        /// </summary>
        private List<RC1459UserFilter> user_filters = new List<RC1459UserFilter>();
        /// <summary>
        /// Names of selected filters. set_user_filter_selected keeps this list free of duplicates
        /// and of names absent from user_filters, and the XML constructor prunes unknown names.
        /// </summary>
        private List<string> user_filters_selected = new List<string>();
        /// <summary>
        /// Selected document types as integer EDoc1459InternalType values. When the list is empty,
        /// fill_records_from_db loads both types.
        /// </summary>
        private List<int> user_docs_selected = new List<int>();
        /// <summary>
        /// Holds the trimmed text search value. Empty means no text search, which lets
        /// fill_sql_query apply its date window.
        /// </summary>
        protected string text_filter_val = "";
        protected bool is_expanded = true;
        /// <summary>
        /// Cleared whenever the text search changes and by the XML constructor; only set_confirmed
        /// sets it.
        /// </summary>
        private bool confirmed_flag;
        /// <summary>
        /// TR_OUT always uses the OUT_ARCH style. ARCHIVE uses it only while a selected filter has
        /// category 11. Every other case, including INBOX and ABS_OUT, is IN_ARCH. For example, an
        /// ARCHIVE filter with no selection yields IN_ARCH, but selecting a category-11 filter
        /// switches grouping to tr_kesd_id, moves the date window to proc_date and changes the
        /// column layout.
        /// </summary>
        protected E1459DocViewStyle get_view_style()
        {
            if (base_type == EFilterBaseType.MSG_FILTER_1459_TR_OUT)
                return E1459DocViewStyle.DOC_VIEW_STYLE_1459_OUT_ARCH;

            if (base_type == EFilterBaseType.MSG_FILTER_1459_ARCHIVE)
            {
                for (int i = 0; i < user_filters.Count; i++)
                {
                    if (user_filters[i].get_filter_cat() == 11 &&
                         user_filters_selected.Contains(user_filters[i].get_filter_name()))
                    {
                        return E1459DocViewStyle.DOC_VIEW_STYLE_1459_OUT_ARCH;
                    }
                }
            }
            return E1459DocViewStyle.DOC_VIEW_STYLE_1459_IN_ARCH;
        }
        /// <summary>
        /// In single mode, an empty selection or one holding exactly two types passes. Otherwise
        /// exactly one selected type is required, so with one type selected single mode returns
        /// false and the other mode returns true.
        /// </summary>
        public bool is_compatible_to_extract_fts_archs(bool is_single_mode = false)
        {
            if (is_single_mode)
            {
                if (user_docs_selected.Count == 0 ||
                    user_docs_selected.Count == 2)
                    return true;

                return false;
            }

            if (user_docs_selected.Count == 1)
                return true;

            return false;
        }

        /// <summary>
        /// Both availability flags start true and are lowered only when a document selection exists
        /// that lacks the matching type, so an empty selection reports both as available. The loop
        /// then scans the selected filters. A selected category-10 filter raises
        /// not_all_docs_selected, and the first selected filter of any other category returns false
        /// at once. With no filters selected, the result is true and not_all_docs_selected is
        /// false.
        /// </summary>
        public bool is_kesdt_generation_allowed(out bool not_all_docs_selected, out bool is_dt_avail, out bool is_sf_avail)
        {
            is_dt_avail = true;
            is_sf_avail = true;
            if (user_docs_selected.Count > 0)
            {
                if (!user_docs_selected.Contains((int)EDoc1459InternalType.DOC_TYPE_1459_IN_DOC))
                {
                    is_dt_avail = false;
                }
                if (!user_docs_selected.Contains((int)EDoc1459InternalType.DOC_TYPE_1459_IN_DOC_SF))
                {
                    is_sf_avail = false;
                }
            }

            not_all_docs_selected = false;
            for (int i = 0; i < user_filters.Count; i++)
            {
                if (user_filters_selected.Contains(user_filters[i].get_filter_name()))
                {
                    if (user_filters[i].get_filter_cat() == 10)
                        not_all_docs_selected = true;
                    else
                        return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Returns the form-wide 1459 image list rather than one owned by this filter.
        /// </summary>
        public override ImageList get_img_list()
        {
            return CFormIxvoBex.pFormIxvoBex.imageList1459;
        }
        /// <summary>
        /// True only when a filter with exactly this name exists and reports itself as a date
        /// filter; an unknown name gives false.
        /// </summary>
        public bool is_date_filter(string f_name )
        {
			for (int i=0;i<user_filters.Count;i++)
			{
				if(user_filters[i].is_date_filter () && (f_name == user_filters[i].get_filter_name ()))
				{
					return true;
				}
			}
			return false;
        }

        /// <summary>
        /// Only the four 1459 base types are accepted; any other value throws before any field
        /// changes. Base filters are added only after base_type is set, because _init_base_filters
        /// chooses them by that value.
        /// </summary>
        public RC1459Filter(EFilterBaseType _base_type)
        {
            if (_base_type != EFilterBaseType.MSG_FILTER_1459_ABS_OUT &&
                 _base_type != EFilterBaseType.MSG_FILTER_1459_ARCHIVE &&
                 _base_type != EFilterBaseType.MSG_FILTER_1459_INBOX &&
                 _base_type != EFilterBaseType.MSG_FILTER_1459_TR_OUT)
            {
                throw new RexBaseException("RC1459Filter - ошибка создания (_base_type - недопустимый диапазон)!", true, false);
            }
            base_type = _base_type;
            _init_base_filters();
        }
		 /// <summary>
		 /// Builds an independent copy. Each user filter is rebuilt through the RC1459UserFilter
		 /// copy constructor, and the name and type selections go into new lists, so a later
		 /// selection change on either instance does not affect the other.
		 /// </summary>
		 public RC1459Filter(RC1459Filter other)
		 {
			 _base_copy_from(other);
			 is_expanded = other.is_expanded;
			 confirmed_flag = other.confirmed_flag;

			 _obj_index = other._obj_index;
			 base_type = other.base_type;
			 
			 user_filters.Clear();
			 for (int i=0;i<other.user_filters.Count;i++)
			 {
				 user_filters.Add(new RC1459UserFilter(other.user_filters[i]));
			 }
			 
			 user_filters_selected.Clear();
			 for (int i=0;i<other.user_filters_selected.Count;i++)
			 {
				 user_filters_selected.Add(other.user_filters_selected[i]);
			 }

			 text_filter_val = other.text_filter_val;
			 
			 user_docs_selected.Clear();
			 for (int i=0;i<other.user_docs_selected.Count;i++)
			 {
				 user_docs_selected.Add(other.user_docs_selected[i]);
			 }

		 }
		 /// <summary>
		 /// Copies the same way as the copy constructor, but into an existing instance. Every list
		 /// is cleared before it is filled, so the receiver's previous filters, selections and
		 /// document types are replaced rather than merged.
		 /// </summary>
		 public void copy_from(RC1459Filter other)
		 {
			 _base_copy_from(other);
			 is_expanded = other.is_expanded;
			 confirmed_flag = other.confirmed_flag;

			 _obj_index = other._obj_index;
			 base_type = other.base_type;
			 
			 user_filters.Clear();
			 for (int i=0;i<other.user_filters.Count;i++)
			 {
				 user_filters.Add(new RC1459UserFilter(other.user_filters[i]));
			 }
			 
			 user_filters_selected.Clear();
			 for (int i=0;i<other.user_filters_selected.Count;i++)
			 {
				 user_filters_selected.Add(other.user_filters_selected[i]);
			 }

			 text_filter_val = other.text_filter_val;
			 
			 user_docs_selected.Clear();
			 for (int i=0;i<other.user_docs_selected.Count;i++)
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
		 /// Both setters update the flag and then call after_confirmed_change. The constructors
		 /// assign confirmed_flag directly and so skip that call.
		 /// </summary>
		 public override void  set_confirmed()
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
		 /// Reads the layout written by pack_to_xml. Anything absent keeps its field default:
		 /// is_expanded stays true and base_type stays INBOX. The text search, confirmation and
		 /// object index are not read from the XML.
		 /// </summary>
		 public RC1459Filter(string _xml_str)
		 {
			 XmlDocument doc = new XmlDocument();
			 // With no resolver, external DTDs and entities referenced by the input are not
			 // fetched.
			 doc.XmlResolver = null;
			 StringReader sr = new StringReader( _xml_str);
			 doc.Load(sr);
			 // When no RC1459Filter element exists, the constructor returns here, before any base
			 // filters are added, so user_filters stays empty.
			 XmlNode f_n = (doc.GetElementsByTagName("RC1459Filter")[0]);
			 if(f_n == null)
			 {
				 return;
			 }
			 
			 XmlElement f_nel = null;            
			 if(f_n.Attributes["is_expanded"] != null)
			 {
				 // The comparison is case-insensitive, so "True" and "TRUE" both mean expanded;
				 // any other value means collapsed.
				 is_expanded = (f_n.Attributes["is_expanded"].Value.ToLower().CompareTo("true") == 0)?true:false;
			 }
			 
			 for(int i=0;i < f_n.ChildNodes.Count;i++)
			 {
				 f_nel = (XmlElement)f_n.ChildNodes[i];
				 if(f_nel.Name == "base_type")
				 {
					 // Int32.Parse throws on a non-numeric value, which aborts construction.
					 base_type = (EFilterBaseType)(Int32.Parse(f_nel.InnerText.Trim()));
				 }
				 if(f_nel.Name == "selected_filters")
				 {
					 XmlNodeList sf_nodes = f_nel.ChildNodes;
					 for(int k=0;k < sf_nodes.Count;k++)
					 {
						 XmlElement xe= ((XmlElement)sf_nodes[k]);
						 // Blank entries are skipped for both filter_name and doc_id.
						 if(xe.InnerText.Trim() == "")
							 continue;
						 
						 if(xe.Name == "filter_name")
						 {
							 string f_name = xe.InnerText.Trim();
							 user_filters_selected.Add(f_name);
						 }					                                    
						 if(xe.Name == "doc_id")
						 {
							 int t_id = 0;
							 // A doc_id that does not parse as an integer is dropped. Duplicates
							 // are kept as written, because Add is not guarded by Contains here.
							 if(Int32.TryParse(xe.InnerText.Trim(),out t_id))
							 {
								 user_docs_selected.Add(t_id);
							 }
						 }                        
					 }                    
				 }
			 }            
			 // The base filters are added only after the loop, because _init_base_filters depends
			 // on the base_type just read.
			 confirmed_flag = false;
			 _obj_index = 0;
			 _init_base_filters();
			 //now for correctness
			 for(int i=user_filters_selected.Count-1;i >=0 ;i--)
			 {
				 // The selection is walked backwards so that RemoveAt drops a name without
				 // shifting entries still to be visited. Only names of the freshly added base
				 // filters survive, since this constructor never adds user filters.
				 bool f_app = false; 
				 for(int j=0;j<user_filters.Count;j++)
				 {
					 if(user_filters[j].get_filter_name() == user_filters_selected[i])
					 {
						 f_app  = true;break;
					 }
				 }
				 if(!f_app )
				 {
					 user_filters_selected.RemoveAt(i);
				 }
			 }           
		 }
		 /// <summary>
		 /// The output matches what the XML constructor reads: is_expanded as an attribute,
		 /// base_type as its integer value, and a selected_filters element with filter_name and
		 /// doc_id children. That element is omitted when nothing is selected, so an unselected
		 /// filter packs to just the opening tag, base_type and the closing tag.
		 /// </summary>
		 public string pack_to_xml()
		 {
			 string _retval = "<RC1459Filter is_expanded=\""+((is_expanded == true)?"true":"false")+"\">";
			 _retval += "\r\n<base_type>"+((int)base_type).ToString()+"</base_type>";
			 // Selected names that belong to runtime filters are not written, so only static
			 // filters survive a save and reload.
			 List<string> static_filter_names = new List <string>();
			 for(int i=0;i<user_filters.Count;i++)
			 {
				 if(!user_filters[i].is_runtime_filter())
				 {
					 static_filter_names.Add(user_filters[i].get_filter_name());                    
				 }
			 }
			                
			 if(user_filters_selected.Count > 0 || user_docs_selected.Count>0)
			 {
				 _retval += "\r\n<selected_filters>";
				 for(int i=0;i<user_filters_selected.Count;i++)
				 {
					 string f_name = user_filters_selected[i];
					 if(static_filter_names.Contains(f_name))
					 {
						 _retval += "\r\n<filter_name>";
                        // Escaping keeps names containing <, >, & or quotes as valid XML;
                        // InnerText in the reader returns the original text.
                        _retval += System.Security.SecurityElement.Escape(f_name);
                        _retval += "</filter_name>";
					 }
				 }

				 // Document types are written as plain integers, which the reader parses with
				 // Int32.TryParse.
				 for(int i=0;i<user_docs_selected.Count;i++)
				 {
					 _retval += "\r\n<doc_id>"; 
                    _retval += user_docs_selected[i].ToString();
                    _retval += "</doc_id>";
				 }
				 _retval += "\r\n</selected_filters>";
			 }
			 _retval += "\r\n</RC1459Filter>\r\n";
			 return _retval;
		 }
		 /// <summary>
		 /// Date filters are matched by SQL predicate, not by name. A new filter whose predicate
		 /// equals an existing date filter's predicate is not added, even if its name differs.
		 /// Non-date filters are never compared.
		 /// </summary>
		 private void _add_special_date_filter(RC1459UserFilter _add_filter)
		 {
			 string upd_pred = _add_filter.get_sql_predicat ();
			 for(int i=0;i<user_filters.Count;i++)
			 {
				 if(user_filters[i].is_date_filter ())
				 {
					 //можно проверять только по predicat
					 if(user_filters[i].get_sql_predicat () == upd_pred)//замена имен - не сработает
					 {
						 return ; //уже есть , скажем "за непонятно как указанный период"
					 }
				 }
			 }
			 user_filters.Add(_add_filter);
			 
		 }
		/// <summary>
		/// Appends the fixed filters for the current base_type without clearing, so it runs on a
		/// fresh list from the enum and XML constructors. Names containing $(...) go through
		/// _add_special_date_filter and are skipped when an earlier date filter already yields the
		/// same predicate.
		/// </summary>
		private void _init_base_filters()
		 {
			 if(base_type == EFilterBaseType.MSG_FILTER_1459_INBOX)
			 {
				 user_filters.Add(new RC1459UserFilter("за сегодня")); 
				 user_filters.Add(new RC1459UserFilter("за вчера"));  
				 _add_special_date_filter(new RC1459UserFilter(@"за $(TODAY-3+H)"));
				 user_filters.Add(new RC1459UserFilter(@"С предупреждениями"));
			}
			 if(base_type == EFilterBaseType.MSG_FILTER_1459_ABS_OUT )
			 {
				 user_filters.Add(new RC1459UserFilter(@"за сегодня")); 
				 user_filters.Add(new RC1459UserFilter(@"за вчера"));  
				 _add_special_date_filter(new RC1459UserFilter(@"за $(TODAY-3+H)"));
				  
				 user_filters.Add(new RC1459UserFilter(@"Обработан банком"));
				 user_filters.Add(new RC1459UserFilter(@"Не принят банком"));
			}
			 if(base_type == EFilterBaseType.MSG_FILTER_1459_TR_OUT )
			 {
				 // TR_OUT gets a single filter and no date filters.
				 user_filters.Add(new RC1459UserFilter(@"ЦБ-арх.не принят"));
			}
			 if(base_type == EFilterBaseType.MSG_FILTER_1459_ARCHIVE )
			 {
				 user_filters.Add(new RC1459UserFilter(@"за сегодня")); 
				 user_filters.Add(new RC1459UserFilter(@"за вчера"));  
				 _add_special_date_filter(new RC1459UserFilter(@"за $(TODAY-3+H)"));
				 user_filters.Add(new RC1459UserFilter(@"за неделю"));
				 user_filters.Add(new RC1459UserFilter(@"Обработан сегодня"));
				 
				 _add_special_date_filter(new RC1459UserFilter(@"обраб. $(пред.рабоч.)"));
				 user_filters.Add(new RC1459UserFilter(@"Не принят банком"));
            }
		 }
		 
		 public override bool is_minimizible()
		 {
			 return true;
		 }
		 
		 //---------------------
		 public override bool text_search_is_avail() {  return true; }
		 public override string text_search_get_hint()
		 {
			 return "поиск по имени файла ЭС,квитанции КО, транспортного архива, организации...";
		 }
		 /// <summary>
		 /// Text search counts as active whenever a value is stored. text_search_set_curr_val never
		 /// stores a value of one to three characters.
		 /// </summary>
		 public override bool text_search_is_using_now()
		 {
			 return (text_filter_val.Length > 0 );
		 }

		 /// <summary>
		 /// Trims first, then rejects values of one to three characters without changing anything;
		 /// for example, "ab" returns false. An empty value clears the search. Only an actual
		 /// change resets confirmation and returns true. Resubmitting the current value, such as "
		 /// abcd " when "abcd" is stored, returns false.
		 /// </summary>
		 public override bool text_search_set_curr_val(string _new_val)
		 {
			 _new_val = _new_val.Trim();
			 if((_new_val.Length > 0) && (_new_val.Length < 4))
			 {
				 return false;
			 }

			 if(text_filter_val != _new_val)
			 {
				 reset_confirmed();
				 text_filter_val = _new_val;
				 return true;
			 }
			 return false;
		 }

		 /// <summary>
		 /// Only names present in user_filters can be selected. An unknown name returns false and
		 /// leaves the selection untouched, even when exclusive is true. A known name returns true
		 /// whether or not it was already selected, and exclusive first drops every other
		 /// selection.
		 /// </summary>
		 public bool set_user_filter_selected(string filter_name,bool exclusive = false)
		 {
			 bool f_find = false;
			 for(int i=0;i<user_filters.Count;i++)
			 {
				 if(user_filters[i].get_filter_name() == filter_name)
				 {
					 f_find  = true;break;
				 }
			 }
			 if(f_find)
			 {
				 if(exclusive)
				 {
					 user_filters_selected.Clear();
				 }
				 if(!user_filters_selected.Contains(filter_name))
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
			 if(user_filters_selected.Contains(filter_name))
				 user_filters_selected.Remove(filter_name);
       }
		 /// <summary>
		 /// Removes only the first filter with this name. A system filter is refused and the out
		 /// flag is set; an unknown name returns false with the flag clear. A removed filter is
		 /// also deselected, so the selection never keeps a name missing from user_filters.
		 /// </summary>
		 public bool remove_user_filter_by_name(string f_name,out bool _is_system_filter)
		 {
			 _is_system_filter = false;
			 for(int i=0;i<user_filters.Count;i++)
			 {
				 if(user_filters[i].get_filter_name() == f_name)
				 {
					 if(user_filters[i].get_is_system())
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
		 /// Builds the full SELECT over s_1459_files for one document type. The base type picks
		 /// doc_state and the document type adds doc_type plus its key columns. The selected
		 /// filters, text search, add_filters and a date window are then ANDed on, followed by an
		 /// ORDER BY that fill_records_from_db relies on. The parenthesis opened after WHERE is
		 /// closed by the doc-type clause.
		 /// </summary>
		 protected string fill_sql_query(EDoc1459InternalType doc_int_type, string add_filters = "")//основной запрос формирующий список записей в фильтре
			 {
			 bool f_text_s = false;
			 string query_statc = "";
			 if(base_type == EFilterBaseType.MSG_FILTER_1459_INBOX)
			 {
				 // Each base type selects exactly one doc_state value.
				 query_statc = " WHERE  (  doc_state = " + 1u.ToString();
			 }	
			 if(base_type == EFilterBaseType.MSG_FILTER_1459_ABS_OUT)
			 {
				 query_statc = " WHERE  (  doc_state = "+ 2u.ToString();
			 }
			 if(base_type == EFilterBaseType.MSG_FILTER_1459_TR_OUT)
			 {
				 query_statc = " WHERE  (  doc_state = "+ 4u.ToString();
			 }
			 if(base_type == EFilterBaseType.MSG_FILTER_1459_ARCHIVE)
			 {
				 query_statc = " WHERE  (  doc_state = "+ 8u.ToString();
			 }
			 
			 
			 E1459DocViewStyle vs = get_view_style();
			 query_statc += " AND doc_type= " + ((int)doc_int_type).ToString();
            // Rows of this type must have both _g1 and _n1, the columns the ORDER BY uses below;
            // the SF type checks the _sf_ pair instead.
            if (doc_int_type == EDoc1459InternalType.DOC_TYPE_1459_IN_DOC)
					query_statc += " AND _g1 IS NOT NULL AND _n1 IS NOT NULL )";
            if (doc_int_type == EDoc1459InternalType.DOC_TYPE_1459_IN_DOC_SF)
					query_statc += " AND _sf_g1 IS NOT NULL AND _sf_n1 IS NOT NULL )";
			 //=============================================
            //сформируем фильтры

            int _f_cat = 0;
            // Predicates are grouped by filter category, and the SortedList keeps the keys in
            // ascending order. Within category 0 predicates are joined with AND; within any other
            // category they are joined with OR. The groups are then joined with AND. For example,
            // P3 in category 0 plus P1 and P2 in category 1 gives ((P3)) AND ((P1) OR (P2)),
            // wrapped in one more pair of parentheses because there are two groups.
            SortedList<int, string> user_filters_fill = new SortedList<int, string>();
			bool da_t = false;
			bool aat = false;
			 for(int i=0;i<user_filters.Count;i++)//можно пробежаться по выбранным фильтрам
			 {
				 string filter_name = user_filters[i].get_filter_name();
				 if(user_filters_selected.Contains(filter_name))
				 {
					 _f_cat = user_filters[i].get_filter_cat();
					 // da_t later removes the dt_create date window.
					 if( user_filters[i].get_filter_cat () == 10 )//именно документ 
					 {
						 da_t = true;
					 }
					 // aat later removes the proc_date date window.
					 if( user_filters[i].get_filter_cat () == 11)//архив от ФТС
					 {
						 aat = true;
					 }

					 string _new_f_str="";
                    if (user_filters_fill.ContainsKey(_f_cat))
					 {
						 _new_f_str = user_filters_fill[_f_cat];
                        if (_f_cat == 0)
							_new_f_str += " AND ";
						 else
							_new_f_str += " OR ";
					 }
					 _new_f_str+="(";
					 _new_f_str += user_filters[i].get_sql_predicat();
					 _new_f_str+=")";
                    user_filters_fill[_f_cat] = _new_f_str;
				 }
			 }
			 string query_filter = "";
			 IList<int> keys = user_filters_fill.Keys;
			 for(int i=0;i<keys.Count;i++)
			 {
				 if(query_filter != "")
					 query_filter += " AND ";
				 query_filter+=" (";
				 query_filter += user_filters_fill[keys[i]];
				 query_filter+=") ";
			 }
			 if(query_filter != "")//составные фильтры
			 {
				 query_statc +=" AND ";
				 if(keys.Count>1)
					 query_statc+="(";
				 query_statc += query_filter;
				 if(keys.Count>1)
					 query_statc+=") ";
			 }
			 //===текст или дата!===
			 if(text_filter_val != "")
			 {
				 // The returned pattern is inserted into the query text as is. An empty pattern
				 // leaves text search off and so keeps the date window.
				 string search_pat_filt = sql_utils.str_to_text_search_pattern(text_filter_val);
				 if(search_pat_filt != "")
				 {
					 // ILIKE matches case-insensitively, and a match in any one of the five
					 // columns selects the row.
					 query_statc +=" AND (f_short_name ILIKE " + search_pat_filt;
                    query_statc += " OR related_ko_es_fname ILIKE " + search_pat_filt;
                    query_statc += " OR str_doc_req ILIKE " + search_pat_filt;
                    query_statc += " OR tr_fts_name ILIKE " + search_pat_filt;
                    query_statc += " OR tr_kesd_name ILIKE " + search_pat_filt;
                    query_statc += " ) ";
					 f_text_s = true;
				 }
			 }
			 //============
			 if(add_filters != "")
			 {
                // A caller-supplied condition, such as the doc_proc_status bit tests from
                // fill_records_from_db, is ANDed in its own parentheses.
                query_statc += " AND (";
				 query_statc += add_filters;
				 query_statc+=") ";
			 }
			 //==============
			 if(!f_text_s)
			 {
                // Without text search, the list is limited to rows dated on or after today's
                // midnight minus 500 whole days. The column depends on the view style. A selected
                // category-10 filter lifts the window for IN_ARCH, and a category-11 filter lifts
                // it for OUT_ARCH.
                DateTime st_fil = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day);
                    st_fil -= new TimeSpan(500, 0, 0, 0);
				 if ( vs == E1459DocViewStyle.DOC_VIEW_STYLE_1459_IN_ARCH  && !da_t )
                    query_statc += " AND ( date(dt_create) >= " + sql_utils.DateTime_ToSqlDateStr(st_fil, true) + ")";
				 if( vs == E1459DocViewStyle.DOC_VIEW_STYLE_1459_OUT_ARCH  && !aat )
                    query_statc += " AND ( date(proc_date) >= " + sql_utils.DateTime_ToSqlDateStr(st_fil, true) + ")";
			 }//===текст или дата!===
			 //===выполнение запроса===
			 string query = "SELECT file_id, dt_create, doc_date, proc_date, send_time_cb,"+
                              "  f_short_name,str_doc_req,io_type,doc_type,doc_state,doc_proc_status,"+
                              "precheck_err_short, precheck_err_long, evt_time_cb,related_ko_es_fname,"+
                              "  tr_fts_id, tr_fts_name,tr_fts_count, tr_kesd_id, tr_kesd_name, tr_kesd_count,"+
                              "emsg_root_id, _g0,_g1, _n0, _n1, _sf_g0, _sf_g1, _sf_n0, _sf_n1 ";
            query  += " FROM s_1459_files ";
            query += query_statc;
            // Rows come newest date first, then by the key pair. Rows with equal date, _g1 and _n1
            // are then ordered by tr_fts_id, so rows of one archive sit next to each other;
            // fill_records_from_db starts a new title whenever that key changes between
            // consecutive rows.
            if (  vs == E1459DocViewStyle.DOC_VIEW_STYLE_1459_IN_ARCH )
				 {
                 if (doc_int_type == EDoc1459InternalType.DOC_TYPE_1459_IN_DOC)
                     query += " ORDER BY date(dt_create) DESC, _g1 DESC, _n1 DESC, tr_fts_id DESC, file_id DESC ";
                 if (doc_int_type == EDoc1459InternalType.DOC_TYPE_1459_IN_DOC_SF)
                     query += " ORDER BY date(dt_create) DESC, _sf_g1 DESC, _sf_n1 DESC, tr_fts_id DESC, file_id DESC ";
            }
            if (vs == E1459DocViewStyle.DOC_VIEW_STYLE_1459_OUT_ARCH)
				 {
					 // This condition is appended after the WHERE part and before ORDER BY, so
					 // out-style lists never show rows without proc_date.
					 query += " AND (proc_date IS NOT NULL)";
                if (doc_int_type == EDoc1459InternalType.DOC_TYPE_1459_IN_DOC)
                    query += " ORDER BY date(proc_date) DESC, tr_kesd_id DESC NULLS FIRST, file_id DESC ";

                if (doc_int_type == EDoc1459InternalType.DOC_TYPE_1459_IN_DOC_SF)
                    query += " ORDER BY date(proc_date) DESC, tr_kesd_id DESC NULLS FIRST, file_id DESC ";
            }
            // Text search skips the date window, so the result is capped at 1000 rows instead.
            if (f_text_s)
					 query+=" LIMIT 1000";
            return query;
		}
		 /// <summary>
		 /// Loads the list for display, and an empty document selection loads both types. A
		 /// sequence value for the base type is read and compared with new_msg_id. When they are
		 /// equal, the method returns with elems and sbar_info null and new_msg_id unchanged.
		 /// Otherwise new_msg_id takes the new value and the queries run. sbar_info counts file
		 /// rows and title rows, and elems is null when no element was produced.
		 /// </summary>
		 public override void fill_records_from_db(out RMessageList elems, PsDb db_conn,ref long new_msg_id , out RCTagListInfo sbar_info)//для таблиц
		 {
			 sbar_info = null; 
			 elems = null;
			 //ch 5 01 19
			 bool is_doc = false;
			 bool is_doc_sf = false;
			 if (user_docs_selected.Count > 0 )
			 {
				 if (user_docs_selected.Contains((int)EDoc1459InternalType.DOC_TYPE_1459_IN_DOC))
				 {
					 is_doc = true;
				 }
				 if (user_docs_selected.Contains((int)EDoc1459InternalType.DOC_TYPE_1459_IN_DOC_SF))
				 {
					 is_doc_sf = true;
				 }
			 }
			 else
			 {
				 is_doc = true;
				 is_doc_sf = true;
			 }
			 //---------------
			 //получаем ключ 
			 long new_state_id = 0;
			 // Each base type reads its own sequence; the value is compared below with the
			 // caller's stored one.
			 if(base_type == EFilterBaseType.MSG_FILTER_1459_INBOX)
			 {
				 new_state_id  = db_conn.get_seq_val ( @"s_1459_inbox_state_seq",true);
			 }
			 if(base_type == EFilterBaseType.MSG_FILTER_1459_ABS_OUT)
			 {
				 new_state_id  = db_conn.get_seq_val ( "s_1459_abs_out_state_seq",true);
			 }
			 if(base_type == EFilterBaseType.MSG_FILTER_1459_TR_OUT)
			 {
				 new_state_id  = db_conn.get_seq_val ( "s_1459_tr_out_state_seq",true);
			 }
			 if(base_type == EFilterBaseType.MSG_FILTER_1459_ARCHIVE)
			 {
				 new_state_id  = db_conn.get_seq_val ( "s_1459_closed_state_seq",true);
			 }
			 //------определяем ключ сложения в зависимости от видa (ФТС или КО)
			 string chiefKey = "";
			 string keyCol = "";
			 E1459DocViewStyle vs = get_view_style();
			 // IN_ARCH groups rows by tr_fts_id and takes the expected group size from
			 // tr_fts_count; OUT_ARCH uses tr_kesd_id and tr_kesd_count. Both columns are cast to
			 // Int32 when read.
			 if (  vs == E1459DocViewStyle.DOC_VIEW_STYLE_1459_IN_ARCH )
			 {
				 chiefKey = "tr_fts_id";
				 keyCol = "tr_fts_count";
			 }	
			 if (  vs == E1459DocViewStyle.DOC_VIEW_STYLE_1459_OUT_ARCH )
			 {
				 chiefKey = "tr_kesd_id";
				 keyCol = "tr_kesd_count";
			 }
			 //--------------
			 RMessageListElemBase  ins_elem = null;
			if (new_state_id == new_msg_id ) return ; //если состояния совпадают то нет смысла проверять что-либо
			// new_msg_id is updated before the queries run, so the caller holds the new value even
			// if a query throws.
			new_msg_id = new_state_id;
			 NpgsqlDataReader dr=null;
			 List <RMessageListElemBase> fill_elems = new List<RMessageListElemBase>();
            int real_file_count = 0;
			 int real_state_count = 0;
			 //========================1459================
			 if(base_type != EFilterBaseType.MSG_FILTER_1459_TR_OUT)
			 {
				 string query = "";
				 int c_fts_id = -1, l_fts_id = -1;
				 int c_doc_count = 0;//что сейчас 
				 int l_doc_count = 0;//что выводим

				 R1459ListElem l_fts = null;
				 R1459ListElem ls = null;//см.выше1

				 if(is_doc)
				 {
					 // Each pass resets the grouping state, so no group spans two queries.
					 c_fts_id = -1; l_fts_id = -1;
					 c_doc_count = 0;//что сейчас 
					 l_doc_count = 0;//что выводим

					 l_fts = null;
					 ls = null;//см.выше	 
					 //--------------------------------------------------
					 query = fill_sql_query((EDoc1459InternalType)EDoc1459InternalType.DOC_TYPE_1459_IN_DOC,"");
					 db_conn.do_exec_query (query,out dr,true,true);
					 
					 // A row with a null key gets -1. Such a row appears as a file row with no
					 // title and does not count toward any group. A key that differs from the
					 // previous row's closes the previous group; if the new key is not -1, a title
					 // element is built from this row.
					 while(dr.Read())//элемент ФТС/КО 
					 {
                   if (dr[chiefKey] != System.DBNull.Value)
								c_fts_id = (Int32)dr[chiefKey];
                  else
                    c_fts_id = -1;
                  
						if (c_fts_id != l_fts_id)//признак того, что это новый тайтл - т.е. какой-то банк (или текст File не в архиве - но он все равно будет один)//сюда мы попадем если хоть один файл и не учитываеется что нечетное входит во внутрь другого
						{
							// If the closed group returned fewer rows than its count column
							// promised, the title's _rt_real_f_count records the actual number and
							// an empty element follows the group. For example, tr_fts_count 3 with
							// two rows returned sets _rt_real_f_count to 2 and inserts a blank.
							// Minimized lists skip this step and all file rows.
							if(l_doc_count > 0 && c_doc_count < l_doc_count && !get_is_minimized)
							{
								if(l_fts != null) 
									l_fts._rt_real_f_count = c_doc_count;
								ins_elem = new R1459ListElem();
								fill_elems.Add (ins_elem);
							}
							if (c_fts_id != -1)
							{
								fill_elems.Add ( ins_elem = (l_fts = new R1459ListElem(dr, true,vs)));  real_state_count++;
							}
							
							c_doc_count = 0;
						}
						l_fts_id = c_fts_id;
						// The count column is taken from each row, so the last row of a group
						// decides the expected size when that group closes.
						if (dr[keyCol] != System.DBNull.Value)
							l_doc_count = (Int32)dr[keyCol] ;
                  else
                    l_doc_count = 0;

						if (c_fts_id != -1)c_doc_count ++; 
						R1459ListElem ns = null;
						// Minimized lists keep only title rows, so real_file_count stays 0 there.
						if(!get_is_minimized)
						{
							fill_elems.Add ( ins_elem = (ns = new R1459ListElem(dr, false,vs))); real_file_count++;
						}
					 }		
					 
					 // The same incomplete-group check runs once more after the loop for the last
					 // group, which no key change closes.
					 if(l_doc_count > 0 && c_doc_count < l_doc_count && !get_is_minimized)
					 {
						 if(l_fts != null) 
							 l_fts._rt_real_f_count = c_doc_count;
						 ins_elem = new R1459ListElem();
						 fill_elems.Add (ins_elem);  
					 }
					 dr.Close();
					// ls keeps the last title of the document pass for use by the SF pass.
					ls = l_fts;
				 }//is doc----------------------
				 if(is_doc_sf)
                  {
					  c_fts_id = -1; l_fts_id = -1;
					  c_doc_count = 0;//что сейчас 
					  l_doc_count = 0;//что выводим

			    	 l_fts = null;

					  query = fill_sql_query((EDoc1459InternalType)EDoc1459InternalType.DOC_TYPE_1459_IN_DOC_SF,"");
					 db_conn.do_exec_query (query,out dr,true,true);
					 
					 while(dr.Read())//элемент ФТС/КО 
					 {
                   if (dr[chiefKey] != System.DBNull.Value)
					    	    c_fts_id = (Int32)dr[chiefKey];
                  else
                    c_fts_id = -1;

						// At the first key change of this pass, l_doc_count is still 0, so the
						// incomplete-group branch cannot fire and the else branch compares the new
						// key with ls. If the SF pass opens with the archive the document pass
						// ended with, a blank separates them unless the last element is already
						// blank. ls is then cleared, so this check happens at most once per pass.
						if (c_fts_id != l_fts_id)//признак того, что это новый тайтл - т.е. какой-то банк (или текст File не в архиве - но он все равно будет один)//сюда мы попадем если хоть один файл и не учитываеется что нечетное входит во внутрь другого
						{
							if(l_doc_count > 0 && c_doc_count < l_doc_count && !get_is_minimized)
							{
								if(l_fts != null) 
									l_fts._rt_real_f_count = c_doc_count;
								ins_elem = new R1459ListElem();
								fill_elems.Add(ins_elem);
							}
							else
							{
								if(ls != null)
								{
									// The key must be positive, so rows with a null key never
									// trigger the separator.
									if(ls.get_id () ==  c_fts_id && c_fts_id >0)
									{
										//добавим пустака
										bool add_space = true;
										if(ins_elem != null && ins_elem.get_is_space_element ())
											add_space = false;
										
										if(add_space)
										{
											ins_elem = new R1459ListElem();
											fill_elems.Add(ins_elem);
										 }
									}
									
								}
								ls = null;
							}
							if (c_fts_id != -1)
							{
								fill_elems.Add ( ins_elem = (l_fts = new R1459ListElem(dr, true,vs)));  real_state_count++;
							}
							
							c_doc_count = 0;
						}
						l_fts_id = c_fts_id;
						if (dr[keyCol] != System.DBNull.Value)
							l_doc_count = (Int32)dr[keyCol] ;
                  else
                    l_doc_count = 0;

						if (c_fts_id != -1)c_doc_count ++; 
						R1459ListElem ns = null;
						if(!get_is_minimized)
						{
							fill_elems.Add ( ins_elem = (ns = new R1459ListElem(dr, false,vs))); real_file_count++;
						}
					 }		
					 if(l_doc_count > 0 && c_doc_count < l_doc_count && !get_is_minimized)
					 {
						 if(l_fts != null) 
							 l_fts._rt_real_f_count = c_doc_count;
						 ins_elem = new R1459ListElem();
						 fill_elems.Add(ins_elem);
					 }
                    dr.Close();
                 }//is doc sf
             }//=1459=========================
           else//Транспортный 1459/архив========
             {
                 // TR_OUT runs four passes. It first takes document and SF rows whose
                 // doc_proc_status has bit 2048 set, then document and SF rows where that bit is
                 // clear, so rows with the bit set are listed first.
                 string query = "";
                 int c_fts_id = -1, l_fts_id = -1;
                 int c_doc_count = 0;//что сейчас 
                 int l_doc_count = 0;//что выводим

                 R1459ListElem l_fts = null;
                 R1459ListElem ls = null;//см.выше1

                 if (is_doc)
                 {
                     c_fts_id = -1; l_fts_id = -1;
                     c_doc_count = 0;//что сейчас 
                     l_doc_count = 0;//что выводим

                     l_fts = null;
                     //--------------------------------------------------
                     query = fill_sql_query((EDoc1459InternalType)EDoc1459InternalType.DOC_TYPE_1459_IN_DOC, 
                            " (doc_proc_status & " + 2048u.ToString() + ")>0 ");
                     // The bit test is passed as add_filters, so it is ANDed after any text
                     // search.
                     db_conn.do_exec_query(query, out dr, true, true);

                     while (dr.Read())//элемент ФТС/КО 
                     {
                         if (dr[chiefKey] != System.DBNull.Value)
                             c_fts_id = (Int32)dr[chiefKey];
                         else
                             c_fts_id = -1;

                         if (c_fts_id != l_fts_id)//признак того, что это новый тайтл - т.е. какой-то банк (или текст File не в архиве - но он все равно будет один)//сюда мы попадем если хоть один файл и не учитываеется что нечетное входит во внутрь другого
                         {
                             if (l_doc_count > 0 && c_doc_count < l_doc_count && !get_is_minimized)
                             {
                                 if (l_fts != null)
                                     l_fts._rt_real_f_count = c_doc_count;
                                 ins_elem = new R1459ListElem();
                                 fill_elems.Add(ins_elem);
                             }
                             if (c_fts_id != -1)
                             {
                                 fill_elems.Add(ins_elem = (l_fts = new R1459ListElem(dr, true, vs))); real_state_count++;
                             }

                             c_doc_count = 0;
                         }
                         l_fts_id = c_fts_id;
                         if (dr[keyCol] != System.DBNull.Value)
                             l_doc_count = (Int32)dr[keyCol];
                         else
                             l_doc_count = 0;

                         if (c_fts_id != -1) c_doc_count++;
                         R1459ListElem ns = null;
                         if (!get_is_minimized)
                         {
                             fill_elems.Add(ins_elem = (ns = new R1459ListElem(dr, false, vs))); real_file_count++;
                         }
                     }

                     if (l_doc_count > 0 && c_doc_count < l_doc_count && !get_is_minimized)
                     {
                         if (l_fts != null)
                             l_fts._rt_real_f_count = c_doc_count;
                         ins_elem = new R1459ListElem();
                         fill_elems.Add(ins_elem);
                     }
                     dr.Close();
                     // Passing ls on lets the next pass insert a separator when it starts with the
                     // same archive.
                     ls = l_fts;
                 }//is doc----------------------
                 if (is_doc_sf)
                 {
                     c_fts_id = -1; l_fts_id = -1;
                     c_doc_count = 0;//что сейчас 
                     l_doc_count = 0;//что выводим

                     l_fts = null;

                     query = fill_sql_query((EDoc1459InternalType)EDoc1459InternalType.DOC_TYPE_1459_IN_DOC_SF, 
                            " (doc_proc_status & " + 2048u.ToString() + ")>0 ");
                     db_conn.do_exec_query(query, out dr, true, true);

                     while (dr.Read())//элемент ФТС/КО 
                     {
                         if (dr[chiefKey] != DBNull.Value)
                             c_fts_id = (Int32)dr[chiefKey];
                         else
                             c_fts_id = -1;

                         if (c_fts_id != l_fts_id)//признак того, что это новый тайтл - т.е. какой-то банк (или текст File не в архиве - но он все равно будет один)//сюда мы попадем если хоть один файл и не учитываеется что нечетное входит во внутрь другого
                         {
                             if (l_doc_count > 0 && c_doc_count < l_doc_count && !get_is_minimized)
                             {
                                 if (l_fts != null)
                                     l_fts._rt_real_f_count = c_doc_count;
                                 ins_elem = new R1459ListElem();
                                 fill_elems.Add(ins_elem);
                             }
                             else
                             {
                                 // The separator check appears in the three later passes. The
                                 // first pass has none because ls starts null.
                                 if (ls != null)
                                 {
                                     if (ls.get_id() == c_fts_id && c_fts_id > 0)
                                     {
                                         //добавим пустака
                                         bool add_space = true;
                                         if (ins_elem != null && ins_elem.get_is_space_element())
                                             add_space = false;

                                         if (add_space)
                                         {
                                             ins_elem = new R1459ListElem();
                                             fill_elems.Add(ins_elem);
                                         }
                                     }

                                 }
                                 ls = null;
                             }
                             if (c_fts_id != -1)
                             {
                                 fill_elems.Add(ins_elem = (l_fts = new R1459ListElem(dr, true, vs))); real_state_count++;
                             }

                             c_doc_count = 0;
                         }
                         l_fts_id = c_fts_id;
                         if (dr[keyCol] != DBNull.Value)
                             l_doc_count = (Int32)dr[keyCol];
                         else
                             l_doc_count = 0;

                         if (c_fts_id != -1) c_doc_count++;
                         R1459ListElem ns = null;
                         if (!get_is_minimized)
                         {
                             fill_elems.Add(ins_elem = (ns = new R1459ListElem(dr, false, vs))); real_file_count++;
                         }
                     }
                     if (l_doc_count > 0 && c_doc_count < l_doc_count && !get_is_minimized)
                     {
                         if (l_fts != null)
                             l_fts._rt_real_f_count = c_doc_count;
                         ins_elem = new R1459ListElem();
                         fill_elems.Add(ins_elem);
                     }
                     dr.Close();
                     ls = l_fts;
                 }//is doc sf
                 // Repeats the document and SF passes for rows whose bit 2048 is clear, and
                 // carries ls forward across each pass.
                 if (is_doc)
                 {
                     c_fts_id = -1; l_fts_id = -1;
                     c_doc_count = 0;//что сейчас 
                     l_doc_count = 0;//что выводим

                     l_fts = null;
                     //--------------------------------------------------
                     query = fill_sql_query((EDoc1459InternalType)EDoc1459InternalType.DOC_TYPE_1459_IN_DOC,
                            " (doc_proc_status & " + 2048u.ToString() + ")=0 ");
                     db_conn.do_exec_query(query, out dr, true, true);

                     while (dr.Read())//элемент ФТС/КО 
                     {
                         if (dr[chiefKey] != System.DBNull.Value)
                             c_fts_id = (Int32)dr[chiefKey];
                         else
                             c_fts_id = -1;

                         if (c_fts_id != l_fts_id)//признак того, что это новый тайтл - т.е. какой-то банк (или текст File не в архиве - но он все равно будет один)//сюда мы попадем если хоть один файл и не учитываеется что нечетное входит во внутрь другого
                         {
                             if (l_doc_count > 0 && c_doc_count < l_doc_count && !get_is_minimized)
                             {
                                 if (l_fts != null)
                                     l_fts._rt_real_f_count = c_doc_count;
                                 ins_elem = new R1459ListElem();
                                 fill_elems.Add(ins_elem);
                             }
                             else
                             {
                                 if (ls != null)
                                 {
                                     if (ls.get_id() == c_fts_id && c_fts_id > 0)
                                     {
                                         //добавим пустака
                                         bool add_space = true;
                                         if (ins_elem != null && ins_elem.get_is_space_element())
                                             add_space = false;

                                         if (add_space)
                                         {
                                             ins_elem = new R1459ListElem();
                                             fill_elems.Add(ins_elem);
                                         }
                                     }

                                 }
                                 ls = null;
                             }
                             if (c_fts_id != -1)
                             {
                                 fill_elems.Add(ins_elem = (l_fts = new R1459ListElem(dr, true, vs))); real_state_count++;
                             }

                             c_doc_count = 0;
                         }
                         l_fts_id = c_fts_id;
                         if (dr[keyCol] != System.DBNull.Value)
                             l_doc_count = (Int32)dr[keyCol];
                         else
                             l_doc_count = 0;

                         if (c_fts_id != -1) c_doc_count++;
                         R1459ListElem ns = null;
                         if (!get_is_minimized)
                         {
                             fill_elems.Add(ins_elem = (ns = new R1459ListElem(dr, false, vs))); real_file_count++;
                         }
                     }
                     if (l_doc_count > 0 && c_doc_count < l_doc_count && !get_is_minimized)
                     {
                         if (l_fts != null)
                             l_fts._rt_real_f_count = c_doc_count;
                         ins_elem = new R1459ListElem();
                         fill_elems.Add(ins_elem);
                     }
                     dr.Close();
                     ls = l_fts;
                 }//is doc
                 if (is_doc_sf)
                 {
                     c_fts_id = -1; l_fts_id = -1;
                     c_doc_count = 0;//что сейчас 
                     l_doc_count = 0;//что выводим

                     l_fts = null;

                     query = fill_sql_query((EDoc1459InternalType)EDoc1459InternalType.DOC_TYPE_1459_IN_DOC_SF,
                            " (doc_proc_status & " + 2048u.ToString() + ")=0 ");
                     db_conn.do_exec_query(query, out dr, true, true);

                     while (dr.Read())//элемент ФТС/КО 
                     {
                         if (dr[chiefKey] != System.DBNull.Value)
                             c_fts_id = (Int32)dr[chiefKey];
                         else
                             c_fts_id = -1;

                         if (c_fts_id != l_fts_id)//признак того, что это новый тайтл - т.е. какой-то банк (или текст File не в архиве - но он все равно будет один)//сюда мы попадем если хоть один файл и не учитываеется что нечетное входит во внутрь другого
                         {
                             if (l_doc_count > 0 && c_doc_count < l_doc_count && !get_is_minimized)
                             {
                                 if (l_fts != null)
                                     l_fts._rt_real_f_count = c_doc_count;
                                 ins_elem = new R1459ListElem();
                                 fill_elems.Add(ins_elem);
                             }
                             else
                             {
                                 if (ls != null)
                                 {
                                     if (ls.get_id() == c_fts_id && c_fts_id > 0)
                                     {
                                         //добавим пустака
                                         bool add_space = true;
                                         if (ins_elem != null && ins_elem.get_is_space_element())
                                             add_space = false;

                                         if (add_space)
                                         {
                                             ins_elem = new R1459ListElem();
                                             fill_elems.Add(ins_elem);
                                         }
                                     }

                                 }
                                 ls = null;
                             }
                             if (c_fts_id != -1)
                             {
                                 fill_elems.Add(ins_elem = (l_fts = new R1459ListElem(dr, true, vs))); real_state_count++;
                             }

                             c_doc_count = 0;
                         }
                         l_fts_id = c_fts_id;
                         if (dr[keyCol] != System.DBNull.Value)
                             l_doc_count = (Int32)dr[keyCol];
                         else
                             l_doc_count = 0;

                         if (c_fts_id != -1) c_doc_count++;
                         R1459ListElem ns = null;
                         if (!get_is_minimized)
                         {
                             fill_elems.Add(ins_elem = (ns = new R1459ListElem(dr, false, vs))); real_file_count++;
                         }
                     }
                     if (l_doc_count > 0 && c_doc_count < l_doc_count && !get_is_minimized)
                     {
                         if (l_fts != null)
                             l_fts._rt_real_f_count = c_doc_count;
                         ins_elem = new R1459ListElem();
                         fill_elems.Add(ins_elem);
                     }
                     dr.Close();
                     ls = l_fts;
                 }//is doc sf
             }//====1459/архив========
			 //=============================================
			 sbar_info = new RCTagListInfo (real_file_count,0,real_state_count,false,true);
			 // A load that returns no rows still builds sbar_info with zero counts, which tells it
			 // apart from the early return.
			 if(fill_elems.Count > 0)
				 elems = new RMessageList(fill_elems);
			 else
				 elems = null;
		 }//для таблиц



		 /// <summary>
		 /// Returns an empty string for any base type other than the four known ones.
		 /// </summary>
		 public string get_filter_title()
		 {
			 string _retval = "";
			 if(base_type == EFilterBaseType.MSG_FILTER_1459_INBOX)
			 {
				 _retval += "Входящие";
			 }
			 if(base_type == EFilterBaseType.MSG_FILTER_1459_ABS_OUT)
			 {
				 _retval += "В работе - квитирование";
			 }
			 if(base_type == EFilterBaseType.MSG_FILTER_1459_TR_OUT)
			 {
				 _retval += "В работе - отправка";
			 }
			 if(base_type == EFilterBaseType.MSG_FILTER_1459_ARCHIVE)
			 {
				 _retval += "Завершенные";
			 }
			 return _retval;
		 }
		 /// <summary>
		 /// Combines the title, the quoted display names of selected filters, the short names of
		 /// selected document types and the text search; with none of them the title gets " (без
		 /// фильтра)". For example, INBOX with one selected filter whose display name is F and the
		 /// search "abcd" gives Входящие ("F"), поиск по тексту-"abcd". The result is cut to 150
		 /// characters plus "...", 153 in all.
		 /// </summary>
		 public override string get_caption()
		 {

			 string _retval = "";
			 string str_res = get_filter_title();
			 string str_docs_sel = "";
			 //собственно документы
			 for(int i=0;i<user_docs_selected.Count;i++)
			 {
				 string sst = "";
				 sst =EDoc1459Helper.EDoc1459InternalTypeToStrShort((EDoc1459InternalType )user_docs_selected[i]);
               if (i == 0)
                   str_docs_sel = sst;
				 else
				 {
					 str_docs_sel += ", ";
					 str_docs_sel += sst;
				 }
			 }
			 //---поиск по тексту
			 if(text_filter_val != "")
			 {
				 if(str_docs_sel != "")
				 {
					 str_docs_sel+=", ";
				 }
				 str_docs_sel+="поиск по тексту-\"";
				 string ins_val = text_filter_val; 
				 // A search longer than 20 characters keeps its first 17 and gains "...", so the
				 // shown value is at most 20 characters.
				 if(ins_val.Length  > 20)
				 {
					 ins_val = ins_val.Substring (0,17)+"...";
				 }
				 str_docs_sel+=ins_val;
				 str_docs_sel+="\"";
			 }
			 if(user_filters_selected.Count > 0)
			 {
				 _retval = str_res + " (";
				 for(int i=0;i<user_filters_selected.Count;i++)
				 {
					 if(i > 0 )
							 _retval += ", ";
					 _retval += "\"";
					 // Names are converted for display only; the stored selection keeps the raw
					 // names.
					 _retval+=RCMFilterBase.convert_user_filter_name_to_display_name(user_filters_selected[i]);
					 _retval += "\"";
				 }
				_retval+=")";
				 if(str_docs_sel != "")
				 {
					 _retval+=", ";
					 _retval+=str_docs_sel;
				 }
			 }
			 else
			 {
				 if(str_docs_sel == "")
					 _retval = str_res + " (без фильтра)";
				 else
				 {
					 _retval = str_res + ", ";
					 _retval+=str_docs_sel;
				 }
			 }
			 if(_retval != "")
			 {
				 if(_retval.Length > 150)
				 {
					_retval = _retval.Substring (0,150)+"...";
				 }
			 }
			 return _retval;
		 }

		 /// <summary>
		 /// Keys are column names, so the SortedList iterates them alphabetically; display order
		 /// comes from the running _idx passed to each RCColumn. SortedList.Add throws on a
		 /// repeated key, so each name may be added only once per base type. Each branch below
		 /// therefore adds every column that is not shared exactly once.
		 /// </summary>
		 public override SortedList get_columns_config()
		 {
			 SortedList _retval = new SortedList();				 
			 // The icon column is 38 wide: 32 plus 6.
			 int _wch = 32;
			 int _wdt = 6;
			 _wch += _wdt;            
			 int _idx = 0;//дата создания файла 
			 _retval.Add(STR_COL_F_PIC, new RCColumn(true,_wch,_idx++, base_type, STR_COL_F_PIC)  );
            _retval.Add(STR_COL_F_CR_DATE, new RCColumn(true, 110, _idx++,base_type,STR_COL_F_CR_DATE) );
			 // Outside INBOX, the processing date is the third column, taking index 2.
			 if(base_type != EFilterBaseType.MSG_FILTER_1459_INBOX)
			 {
                _retval.Add (STR_COL_F_PROC_DATE , new RCColumn(true,110,_idx,base_type,STR_COL_F_PROC_DATE) );
				 _idx ++; 
			 }
			 _retval.Add ( STR_COL_F_SHORT_NAME, new RCColumn(true,380,_idx++, base_type,STR_COL_F_SHORT_NAME ));
			 _retval.Add ( STR_COL_F_DOC_DATE , new RCColumn(true,110,_idx++, base_type,STR_COL_F_DOC_DATE));
			 _retval.Add ( STR_COL_F_REQ , new RCColumn(true,210,_idx++, base_type,STR_COL_F_REQ ));
			 if(base_type == EFilterBaseType.MSG_FILTER_1459_INBOX)
			 {
				 _retval.Add ( STR_COL_F_WARN_NOTE , new RCColumn(true,300,_idx++,base_type,STR_COL_F_WARN_NOTE));
				 _retval.Add (STR_COL_F_PROC_DATE , new RCColumn(false,100,_idx++,base_type,STR_COL_F_PROC_DATE) );
				 _retval.Add ( STR_COL_F_KO_RES , new RCColumn(false,100,_idx++,base_type,STR_COL_F_KO_RES));
				 _retval.Add ( STR_COL_F_CB_RES , new RCColumn(false,100,_idx++,base_type,STR_COL_F_CB_RES));
				 _retval.Add ( STR_COL_F_ESDT_NAME , new RCColumn(false,100,_idx++,base_type,STR_COL_F_ESDT_NAME));
				 _retval.Add ( STR_COL_F_KESDT_NAME , new RCColumn(false,100,_idx++,base_type,STR_COL_F_KESDT_NAME));
			 }
			else
			 {
				 // In the ARCHIVE out-style layout, the KO status column is 250 wide instead of
				 // 200.
				 if(base_type == EFilterBaseType.MSG_FILTER_1459_ARCHIVE && get_view_style()== E1459DocViewStyle.DOC_VIEW_STYLE_1459_OUT_ARCH)
				 {
					 _retval.Add ( STR_COL_F_KO_RES , new RCColumn(true,250,_idx++, base_type,STR_COL_F_KO_RES));
				 }
				 else
				 {
					 _retval.Add ( STR_COL_F_KO_RES , new RCColumn(true,200,_idx++, base_type,STR_COL_F_KO_RES));
				 }
			}
			 if(base_type  == EFilterBaseType.MSG_FILTER_1459_ABS_OUT)
			 {
				 _retval.Add ( STR_COL_F_WARN_NOTE , new RCColumn(false,110,_idx++,base_type,STR_COL_F_WARN_NOTE));
				 _retval.Add ( STR_COL_F_CB_RES , new RCColumn( false,100,_idx++,base_type,STR_COL_F_CB_RES));
				 _retval.Add ( STR_COL_F_ESDT_NAME , new RCColumn(false,100,_idx++,base_type,STR_COL_F_ESDT_NAME));			
				 _retval.Add ( STR_COL_F_KESDT_NAME , new RCColumn(false,100,_idx++,base_type,STR_COL_F_KESDT_NAME));
			 }
			 if(base_type  == EFilterBaseType.MSG_FILTER_1459_TR_OUT)
			 {
				 _retval.Add ( STR_COL_F_ESDT_NAME , new RCColumn(true,230,_idx++,base_type,STR_COL_F_ESDT_NAME));
				 _retval.Add ( STR_COL_F_WARN_NOTE , new RCColumn(false,110,_idx++,base_type,STR_COL_F_WARN_NOTE));
				 _retval.Add ( STR_COL_F_CB_RES , new RCColumn( false,100,_idx++,base_type,STR_COL_F_CB_RES));
				 _retval.Add ( STR_COL_F_KESDT_NAME , new RCColumn(false,100,_idx++,base_type,STR_COL_F_KESDT_NAME));
			 }
			 // The ARCHIVE layout follows get_view_style, so selecting a category-11 filter
			 // reorders and resizes these columns.
			 if(base_type  == EFilterBaseType.MSG_FILTER_1459_ARCHIVE)
			 {
				 if(get_view_style()== E1459DocViewStyle.DOC_VIEW_STYLE_1459_OUT_ARCH)
				 {
					 _retval.Add ( STR_COL_F_ESDT_NAME , new RCColumn(true,200,_idx++,base_type,STR_COL_F_ESDT_NAME));
					 _retval.Add ( STR_COL_F_WARN_NOTE , new RCColumn(false,110,_idx++,base_type,STR_COL_F_WARN_NOTE));
					 _retval.Add ( STR_COL_F_CB_RES , new RCColumn( false,100,_idx++,base_type,STR_COL_F_CB_RES));
					 _retval.Add ( STR_COL_F_KESDT_NAME , new RCColumn(false,100,_idx++,base_type,STR_COL_F_KESDT_NAME));
				 }
				 else
				 {
					 _retval.Add ( STR_COL_F_KESDT_NAME , new RCColumn(true,200,_idx++,base_type,STR_COL_F_KESDT_NAME));
					 _retval.Add ( STR_COL_F_CB_RES , new RCColumn(true,170,_idx++,base_type,STR_COL_F_CB_RES));
					 _retval.Add ( STR_COL_F_ESDT_NAME , new RCColumn(false,100,_idx++,base_type,STR_COL_F_ESDT_NAME));			
					 _retval.Add ( STR_COL_F_WARN_NOTE , new RCColumn(false,110,_idx++,base_type,STR_COL_F_WARN_NOTE));

				 }
			 }
			 
			 return _retval;
		 }
		 public override EFilterBaseType get_filter_base_type()
		 {
			 return base_type;
		 }

		 /// <summary>
		 /// Returns true only when the type was not already present. With exclusive, the selection
		 /// is cleared first, so an exclusive call returns true even for a type that was selected
		 /// before.
		 /// </summary>
		 public bool set_doc_id_selected(int form_id,bool exclusive = false) 
		 {
			 if(exclusive)
			 {
				 user_docs_selected.Clear ();
			 }
			 if(!user_docs_selected.Contains (form_id))
			 {
				 user_docs_selected.Add(form_id);
				 return true ;
			 }
			 return false;
		 }
		 public void clear_doc_id_selected(int f_id)
		 {
			 if(user_docs_selected.Contains (f_id))
				 user_docs_selected.Remove (f_id );
		 }
		 /// <summary>
		 /// Builds the ordered list of names offered for selection. Load-date filters come first
		 /// for INBOX, ABS_OUT and ARCHIVE, then processing-date filters for ARCHIVE and TR_OUT,
		 /// then all other filters, each group produced by an RC1459UserFilter helper from
		 /// user_filters. Each button index marks an insert-button slot after its date group, or is
		 /// -1 when that group is absent.
		 /// </summary>
		 public void enum_filter_names_n_ids(out string[] f_names,out List<string> _selected_f_names,out int button_insert_load_dt_index,out int button_insert_proc_dt_index)
		 {
			 //п. только имена !!!!!
			 button_insert_load_dt_index = -1;
			 button_insert_proc_dt_index = -1;
			 List<string> th_f_names= new List<string>();

             if (   base_type == EFilterBaseType.MSG_FILTER_1459_INBOX 
                 || base_type == EFilterBaseType.MSG_FILTER_1459_ABS_OUT 
                 || base_type == EFilterBaseType.MSG_FILTER_1459_ARCHIVE)
             {
                 RC1459UserFilter.add_load_date_filters_incl_user(user_filters, th_f_names);
                 button_insert_load_dt_index = th_f_names.Count;
             }
			 if(   base_type == EFilterBaseType.MSG_FILTER_1459_ARCHIVE 
				 || base_type == EFilterBaseType.MSG_FILTER_1459_TR_OUT )
			 {
				 RC1459UserFilter.add_proc_date_filters_incl_user(user_filters,th_f_names);
				 button_insert_proc_dt_index = th_f_names.Count;
				 // The load button takes a slot ahead of the processing group, so the processing
				 // index moves up by one. With 4 load-date names and 2 processing-date names, the
				 // indexes are 4 and 7.
				 if(button_insert_load_dt_index > -1)
				 {
					 button_insert_proc_dt_index++;
				 }
			 }
			 RC1459UserFilter.add_non_date_filters_incl_user(user_filters,th_f_names);
			 _selected_f_names = new List<string>();
			 f_names = th_f_names.ToArray();
			 // Selections missing from the produced list are left out of _selected_f_names.
			 for(int i=0;i<user_filters_selected.Count;i++)
			 {
				 if(th_f_names.Contains(user_filters_selected[i]) ) 
					 _selected_f_names.Add(user_filters_selected[i]);
			 }
		 }
		 /// <summary>
		 /// Maps a name to its position in the list with button slots counted. While walking the
		 /// names, the offset grows by one each time the position reaches a button index. With
		 /// indexes 4 and 7, names 0 to 3 keep their index, name 4 maps to 5, name 5 to 6 and name
		 /// 6 to 8. An unknown name gives -1.
		 /// </summary>
		 public int get_user_filter_idx(string f_name)
		 {
			 int _retval = -1;
			 int _dtl_idx = -1, _dtp_idx = -1; string[] names; List<string> sel_names;
			 enum_filter_names_n_ids(out names, out sel_names,out _dtl_idx,out _dtp_idx);//фильтры начала раздачи
			 int btn_make_inc = 0;
			 for(int i= 0;i < names.Length;i++)
			 {
				 if((i+ btn_make_inc ==_dtl_idx && _dtl_idx> -1) || (i + btn_make_inc ==_dtp_idx && _dtp_idx > -1))
				 {
					 btn_make_inc++;
				 }
				 if(names[i] == f_name)
				 {
					 return i+ btn_make_inc;
				 }
			 }
			 return _retval;//на всякий случай
		 }

		 /// <summary>
		 /// Rejects the new filter when its name equals an existing name or the display form of
		 /// one. Otherwise a new instance built from the argument is stored, not the argument
		 /// itself.
		 /// </summary>
		 public  bool add_new_user_filter(RC1459UserFilter _uf)
		 {
			 for(int i=0;i<user_filters.Count ;i++)
			 {
				 if(RCMFilterBase.convert_user_filter_name_to_display_name( user_filters[i].get_filter_name() ) == _uf.get_filter_name())
					 return false;//быть такого не может
				 if( user_filters[i].get_filter_name() == _uf.get_filter_name())//совсем быть не может
					 return false;
			 }
			 user_filters.Add(new RC1459UserFilter(_uf));
			 return true;
		 }
		 //docs 
		 public	void enum_selected_docs(out List<int> all_docs,List<int> selected_docs)
		 {
			 all_docs = new List<int>();
          all_docs.Add((int)EDoc1459InternalType.DOC_TYPE_1459_IN_DOC );
			 all_docs.Add((int)EDoc1459InternalType.DOC_TYPE_1459_IN_DOC_SF);
			 if(selected_docs != null)
			 {
				 selected_docs.Clear();
				 for(int i=0;i<user_docs_selected.Count ;i++)
				 {
					 selected_docs.Add(user_docs_selected[i]);
				 }
			 }
	}
		/// <summary>
		/// The list must not be null, and its contents are replaced.
		/// </summary>
		public void get_selected_docs(List<int> selected_docs)
		 {
			 selected_docs.Clear();
				 for(int i=0;i<user_docs_selected.Count ;i++)
				 {
					 selected_docs.Add(user_docs_selected[i]);
				 }
			 
		 }


		 public bool get_is_expanded()
		 {
			 return is_expanded;
		 }
		 /// <summary>
		 /// Only stores the value; pack_to_xml writes it out and the XML constructor reads it back.
		 /// </summary>
		 public void set_is_expanded(bool _ise)
		 {
			 is_expanded = _ise;
		 }
	}
}
