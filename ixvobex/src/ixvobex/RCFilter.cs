/*
 * Holds one event-log view filter: a list of named user filters, the selected filter names and
 * form ids, a row limit, a confirmation flag and a state index. The five named filters added by
 * the parameterless and XML constructors come first in the list. pack_to_xml and the XML
 * constructor carry the filters, the selection and the row limit across a save and load.
 * fill_records_from_db turns the selection into a WHERE clause over s_events, and
 * fill_records_from_cache reads an in-memory event chain instead. check_col_header and
 * create_list_view_item shape a seven-column ListView for those rows. Call set_tags_object before
 * get_caption if form names rather than numeric ids should show.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using Npgsql;
using System.Xml;
using System.IO;

namespace ixvobex
{
	/// <summary>
	/// Представляет каталог, который управляется фильтром.
	/// </summary>
	internal class RCFilter
	{
		protected			DateTime		dt_0			   = DateTime.MinValue;
		protected			DateTime		dt_1			   = DateTime.MinValue;

		/// <summary>
		/// Set only by set_confirmed and cleared by reset_confirmed. The copy constructor and
		/// copy_from carry it over, but it is not written to XML, so a filter loaded from XML
		/// starts unconfirmed.
		/// </summary>
		private				bool			confirmed_flag     = false;
		/// <summary>
		/// Set only through get_gui_req_filter. When true, fill_records_from_db uses a fixed limit
		/// of 30000 rows instead of limit_rows. It is not serialized.
		/// </summary>
		private				bool			is_gui_req_filter  = false;

		/// <summary>
		/// A private copy made in set_tags_object, and null until then. While it is null,
		/// get_caption shows form ids as numbers.
		/// </summary>
		private				RCTagCollection own_tag_coll	   = null;
		/// <summary>
		/// Every constructor except the copy constructor starts this list with the same five named
		/// filters. The XML constructor appends the loaded entries after them.
		/// </summary>
		private				List<RCEvtUserFilter> user_filters = new List<RCEvtUserFilter>(); // Пользовательские фильтры событий

		/// <summary>
		/// Holds filter names, not indexes into user_filters. pack_to_xml and
		/// enum_filter_names_n_ids drop any name with no matching filter.
		/// </summary>
		private				List<string> user_filters_selected = new List<string>(); // Выбранные пользовательские фильтры событий
		/// <summary>
		/// Holds tag ids. set_tags_object removes ids that the tag collection does not know.
		/// </summary>
		private				List<int>    user_forms_selected   = new List<int>();    // Выбранные формы событий
		
		/// <summary>
		/// Used as the SQL LIMIT in fill_records_from_db. It is replaced by the &lt;limit_rows&gt;
		/// value when loading from XML, and Int32.Parse throws if that text is not an integer.
		/// </summary>
		private				int			 limit_rows            =  60000;

		/// <summary>
		/// The copy constructor keeps this value unchanged, while copy_from adds one to it. A
		/// filter refreshed through copy_from therefore reports a different get_state_index than
		/// its source.
		/// </summary>
		protected			int			 _obj_index            = 0;

		/// <summary>
		/// Получить конфигурацию по умолчанию (фильтры - установлены)
		/// </summary>
		/// <returns></returns>
		public static RCFilter get_default_evt_filter()
		{
			// No filters or forms are selected, so the query it produces is bounded only by
			// limit_rows (60000 by default).
			RCFilter rf = new RCFilter();

			return rf;
		}

		/// <summary>
		/// Получить объект для формирования gui (правил, шаблонов, адаптеров)
		/// </summary>
		/// <returns></returns>
		public static RCFilter get_gui_req_filter()
		{
			RCFilter rf = new RCFilter();

			// The only place the GUI flag is set, which switches the row limit to 30000.
			rf.is_gui_req_filter = true;

			return rf;
		}

		/// <summary>
		/// Конструктор по умолчанию (фильтры устанавливаться не будут)
		/// </summary>
		protected RCFilter()
		{
			user_filters.Add(new RCEvtUserFilter("за месяц"));
			user_filters.Add(new RCEvtUserFilter("за неделю"));
			user_filters.Add(new RCEvtUserFilter("за сегодня"));
			user_filters.Add(new RCEvtUserFilter("только ошибки"));
			user_filters.Add(new RCEvtUserFilter("только осн.события"));

			dt_0              = DateTime.MinValue;
			dt_1              = DateTime.MinValue;
			confirmed_flag	  = false;
		}

		/// <summary>
		/// Конструктор на основе XML-представления
		/// </summary>
		public RCFilter(string _xml_str)
		{
			user_filters.Add(new RCEvtUserFilter("за месяц"));
			user_filters.Add(new RCEvtUserFilter("за неделю"));
			user_filters.Add(new RCEvtUserFilter("за сегодня"));
			user_filters.Add(new RCEvtUserFilter("только ошибки"));
			user_filters.Add(new RCEvtUserFilter("только осн.события"));

			// XmlDocument.Load throws on malformed text. Because whitespace is not preserved by
			// default, the line breaks written by pack_to_xml do not become child nodes.
			XmlDocument doc = new XmlDocument();

			using (StringReader sr = new StringReader(_xml_str))
			{
				doc.Load(sr);
			}

			var z = doc.GetElementsByTagName("RCFilter");
			// Without an <RCFilter> element the object keeps just the five built-in filters and
			// the default row limit.
			if (z[0] == null)
			{
				return;
			}

			XmlElement xe = null;
			// Each direct child is cast to XmlElement, so every child of <RCFilter> must be an
			// element. Unknown element names are ignored.
			for (int i = 0; i < z[0].ChildNodes.Count; i++)
			{
				xe = (XmlElement)z[0].ChildNodes[i];

				if (xe.Name.Trim() == "RCEvtUserFilter")
				{
					user_filters.Add(new RCEvtUserFilter(xe.OuterXml));
				}

				// The whole <selected_filters> element is passed on as its own small document and
				// parsed there.
				if (xe.Name.Trim() == "selected_filters")
				{
					load_selected_filters_from_xml(xe.OuterXml);
				}

				if (xe.Name.Trim() == "limit_rows") 
				{
					limit_rows = Int32.Parse(xe.InnerXml.Trim());
				}
			}

			// The date fields, the confirmation flag and the state index are not part of the XML,
			// so they are always reset after loading.
			dt_0              = DateTime.MinValue;
			dt_1              = DateTime.MinValue;
			confirmed_flag	  = false;
			_obj_index		  = 0;
		}

		/// <summary>
		/// Получить заголовок фильтра для отображения
		/// </summary>
		public string get_caption()
		{
			// Example without a tag collection: selected filters "за неделю" and "только ошибки"
			// with forms 3 and 7 give `События ("за неделю", "только ошибки"), формы: 3, 7`. With
			// nothing selected the result is "События (без фильтра)".
			string ret_val = "";

			string form_str = "";
			for (int j = 0; j < user_forms_selected.Count; j++)
			{
				string form_dis_n = "";

				// When a tag collection is set but has no tag for an id, that form contributes an
				// empty name. The comma separator is still added before it.
				if  (own_tag_coll != null)
				{
					var t = own_tag_coll.get_tag_by_id(user_forms_selected[j]);
					if (t != null)
					{
						form_dis_n = t.get_name();
					}
				}
				else
				{
					form_dis_n = user_forms_selected[j].ToString();
				}

				if (j == 0)
				{
					form_str = form_dis_n;
				}
				else
				{
					form_str += ", ";
					form_str += form_dis_n;
				}
			}

			// Filter names are listed in selection order, each in double quotes. The form part is
			// appended only when it is not empty.
			if (user_filters_selected.Count > 0)
			{
				ret_val = "События (";
				for (int j = 0; j < user_filters_selected.Count; j++)
				{
					if (j > 0)
					{
						ret_val += ", ";
					}

					ret_val += "\"";
					ret_val += user_filters_selected[j];
					ret_val += "\"";
				}

				ret_val += ")";

				if (form_str != "")
				{
					ret_val += ", формы: ";
					ret_val += form_str;
				}
			}
			else
			{
				// With only forms selected, such as form 5 without tags, the result is "События,
				// формы: 5".
				if (form_str == "")
				{
					ret_val = "События (без фильтра)";
				}
				else
				{
					ret_val = "События, формы: " + form_str;
				}
			}

			return ret_val;
		}

		/// <summary>
		/// Загрузить выбранные фильтры из XML-представления
		/// </summary>
		/// <param name="_xml_str"></param>
		protected void load_selected_filters_from_xml(string _xml_str)
		{
			// Called from the XML constructor with the OuterXml of <selected_filters>. Any child
			// that is not an element breaks the XmlElement cast.
			XmlDocument doc = new XmlDocument();

			using ( StringReader sr = new StringReader(_xml_str))
			{
				doc.Load(sr);
			}

			var z = doc.GetElementsByTagName("selected_filters");
			if (z[0] == null)
			{
				return;
			}

			XmlElement xe = null;

			// Очистка
			user_filters_selected.Clear();

			// Only the filter names are cleared. Form ids are appended to whatever
			// user_forms_selected already holds, which is empty when called from the XML
			// constructor.
			for (int i = 0; i < z[0].ChildNodes.Count; i++)
			{
				xe = (XmlElement)z[0].ChildNodes[i];
				
				if (xe.Name.Trim() == "filter_name")
				{
					string f_name = xe.InnerText.Trim();
					user_filters_selected.Add(f_name);
				}

				// A form_id whose text is not an integer is skipped without any error.
				if (xe.Name.Trim() == "form_id")
				{
					int f_id = 0;
					if (Int32.TryParse(xe.InnerText.Trim(), out f_id))
					{
						user_forms_selected.Add(f_id);
					}	
				}

			}
		}

		/// <summary>
		/// Конструктор копирования
		/// </summary>
		/// <param name="other"></param>
		public RCFilter(RCFilter other)
		{
			// The new list fields start empty from their initializers, so this constructor holds
			// exactly the source's filters, including the built-in ones, with no extra defaults
			// added.
			dt_0			   = other.dt_0;
			dt_1			   = other.dt_1;
			confirmed_flag	   = other.confirmed_flag;
			is_gui_req_filter  = other.is_gui_req_filter;
			_obj_index = other._obj_index;

			// Each filter is rebuilt with the RCEvtUserFilter copy constructor rather than shared
			// by reference.
			user_filters.Clear();
			for (int i = 0; i < other.user_filters.Count; i++)
			{
				user_filters.Add(new RCEvtUserFilter(other.user_filters[i]));
			}

			user_filters_selected.Clear();
			for (int i = 0; i < other.user_filters_selected.Count; i++)
			{
				user_filters_selected.Add(other.user_filters_selected[i]);
			}

			user_forms_selected.Clear();
			for (int i = 0; i < other.user_forms_selected.Count; i++)
			{
				user_forms_selected.Add(other.user_forms_selected[i]);
			}

			// The tag collection is rebuilt from the source's one, or left null when the source
			// has none.
			if (other.own_tag_coll != null)
			{
				own_tag_coll = new RCTagCollection(other.own_tag_coll);
			}
			else
			{
				own_tag_coll = null;
			}

			limit_rows = other.limit_rows;
		}

		/// <summary>
		/// Получить макс. количество колонок
		/// </summary>
		/// <returns></returns>
		public static int get_max_col_number()
		{
			return 10;
		}

		/// <summary>
		/// Получить максимальное количество строк журнала событий
		/// </summary>
		/// <returns></returns>
		public int get_evt_row_limit()
		{
			return limit_rows;
		}

		/// <summary>
		/// Задать новое максимальное количество строк журнала событий
		/// </summary>
		/// <param name="_new_val"></param>
		public void set_evt_row_limit(int _new_val)
		{
			limit_rows = _new_val;
		}

		/// <summary>
		/// Проверить и скорректировать, если нужно, формат колонок грида
		/// </summary>
		public bool check_col_header(ListView.ColumnHeaderCollection header)
		{
			// Columns are rebuilt only when there are fewer than seven. Seven or more existing
			// columns are left as they are, and the method returns true either way.
			bool res = true;

			// The column order (blank, date, rule, category, level, user, info) matches the order
			// in which create_list_view_item adds sub-items. The widths add up to 1188 pixels.
			if (header.Count < 7)
			{
				int cols_cnt = 7;

				ColumnHeader[] columnHeader = new ColumnHeader[cols_cnt];
				int i;

				for (i = 0; i < cols_cnt; i++)
				{
					columnHeader[i] = new ColumnHeader();
				}

				columnHeader[0].Text = "";
				columnHeader[0].TextAlign = HorizontalAlignment.Left;
				columnHeader[0].Width = 20;
				columnHeader[0].Name = "col0";

				columnHeader[1].Text = "Дата-вр.";
				columnHeader[1].TextAlign = HorizontalAlignment.Left;
				columnHeader[1].Width = 143;
				columnHeader[1].Name = "col1";

				columnHeader[2].Text = "Правило";
				columnHeader[2].TextAlign = HorizontalAlignment.Left;
				columnHeader[2].Width = 150;
				columnHeader[2].Name = "col2";

				columnHeader[3].Text = "Категория";
				columnHeader[3].TextAlign = HorizontalAlignment.Left;
				columnHeader[3].Width = 91;
				columnHeader[3].Name = "col3";

				columnHeader[4].Text = "Уровень";
				columnHeader[4].TextAlign = HorizontalAlignment.Left;
				columnHeader[4].Width = 94;
				columnHeader[4].Name = "col4";

				columnHeader[5].Text = "Пользователь";
				columnHeader[5].TextAlign = HorizontalAlignment.Left;
				columnHeader[5].Width = 77;
				columnHeader[5].Name = "col5";

				columnHeader[6].Text = "Информация";
				columnHeader[6].TextAlign = HorizontalAlignment.Left;
				columnHeader[6].Width = 613;
				columnHeader[6].Name = "col6";

				// The header is cleared first, so a partial set of columns is replaced rather than
				// extended.
				header.Clear();
				header.AddRange(columnHeader);
			}

			return res;
		}

		/// <summary>
		/// Преобразовать текущую конфигурацию в xml-представление
		/// </summary>
		/// <returns></returns>
		public string pack_to_xml()
		{
			// Output shape: <RCFilter>, then the non-system filters, then an optional
			// <selected_filters> block, then <limit_rows>N</limit_rows>, then </RCFilter>. The XML
			// constructor reads this same shape back.
			string res = "<RCFilter>";

			// Names of system filters go into this set too. A selected system filter is therefore
			// kept in the selection even though the filter itself is not written.
			SortedSet<string> all_names = new SortedSet<string>();

			for (int i = 0; i < user_filters.Count; i++)
			{
				all_names.Add(user_filters[i].get_filter_name());

				if (!user_filters[i].get_is_system())  // Системные фильтры не сериализуются
				{
					res += user_filters[i].pack_to_xml();
				}
			}

			// Выбранные фильтры
			if ((user_filters_selected.Count > 0) || (user_forms_selected.Count > 0))
			{
				// The block is written when at least one filter or one form is selected.
				res += "\r\n<selected_filters>";

				for (int i = 0; i < user_filters_selected.Count; i++)
				{
					string nm = user_filters_selected[i];
					
					// Сериализуем только те фильтры, которые реально существуют
					if (all_names.Contains(nm))
					{
						res += "\r\n<filter_name>";
						// Filter names are escaped so that a name containing '<' or '&' can be
						// loaded back.
						res += System.Security.SecurityElement.Escape(nm);
						res += "</filter_name>";
					}
				}

				// Выбранные формы
				for (int j = 0; j < user_forms_selected.Count; j++)
				{
					// Form ids are written without checking them against any tag collection.
					res += "\r\n<form_id>";
					res += user_forms_selected[j];
					res += "</form_id>";
				}

				res += "\r\n</selected_filters>";
			}

			// The row limit is always written, so a round trip keeps a value changed through
			// set_evt_row_limit.
			res += "\r\n<limit_rows>" + limit_rows.ToString() + "</limit_rows>\r\n";

			res += "\r\n</RCFilter>\r\n";

			return res;
		}

		/// <summary>
		/// Удалить пользовательский фильтр по его имени.Если _is_system_filter -> системный фильтр
		/// </summary>
		/// <param name="f_name"></param>
		/// <param name="_is_system_filter"></param>
		/// <returns></returns>
		public bool remove_user_filter_by_name(string f_name, out bool _is_system_filter)
		{
			// Only the first filter with a matching name is examined. A system filter is refused
			// with the out flag set to true, and a missing name returns false with the flag left
			// false.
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

					// The removed name is also dropped from the selection. Form selections are not
					// touched.
					user_filters.RemoveAt(i);
					user_filters_selected.Remove(f_name);

					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Добавить новый пользовательский именной фильтр
		/// </summary>
		public bool add_new_user_filter(RCEvtUserFilter _uf)
		{
			// A name already present, built-in ones included, makes the method return false and
			// leaves the list unchanged.
			for (int i = 0; i < user_filters.Count; i++)
			{
				if (user_filters[i].get_filter_name() == _uf.get_filter_name())
				{
					return false;
				}
			}

			// A new instance built from _uf is stored, not _uf itself.
			user_filters.Add(new RCEvtUserFilter(_uf));
			
			return true;
		}

		/// <summary>
		/// Установить новый выбор формы
		/// </summary>
		public bool set_form_id_selected(int form_id, bool exclusive = false)
		{
			// Example: with forms {3, 7}, set_form_id_selected(3, true) clears the list, adds 3
			// and returns true. set_form_id_selected(3) without exclusive returns false and
			// changes nothing. The id is not checked against the tags.
			if (exclusive)
			{
				user_forms_selected.Clear();
			}

			if (!user_forms_selected.Contains(form_id))
			{
				user_forms_selected.Add(form_id);
				return true;
			}

			return false;
		}

		/// <summary>
		/// Установить новый выбор пользовательского фильтра
		/// </summary>
		public bool set_user_filter_selected(string filter_name, bool exclusive = false)
		{
			// Unlike the form version, an unknown name returns false without clearing the
			// selection, even when exclusive is set.
			bool f_flag = false;

			for (int i = 0; i < user_filters.Count; i++)
			{
				if (user_filters[i].get_filter_name() == filter_name)
				{
					f_flag = true;
					break;
				}
			}

			// A known name returns true even if it was already selected.
			if (f_flag)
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
		/// Отменить выбор пользовательского фильтра
		/// </summary>
		/// <param name="filter_name"></param>
		public void clear_user_filter_selected(string filter_name)
		{
			if (user_filters_selected.Contains(filter_name))
			{
				user_filters_selected.Remove(filter_name);
			}
		}

		/// <summary>
		/// Отменить выбор формы
		/// </summary>
		/// <param name="form_id"></param>
		public void clear_form_id_selected(int form_id)
		{
			if (user_forms_selected.Contains(form_id))
			{
				user_forms_selected.Remove(form_id);
			}
		}

		/// <summary>
		/// Получить массив выбранных форм
		/// </summary>
		/// <param name="selected_in_forms">Результат - list формы</param>
		public void enum_selected_forms(out List<int> selected_in_forms)
		{
			// The caller gets a new list, so changing it does not affect this filter's selection.
			selected_in_forms = new List<int>();

			for (int i = 0; i < user_forms_selected.Count; i++)
			{
				selected_in_forms.Add(user_forms_selected[i]);
			}
		}

		/// <summary>
		/// Задать объект тегов, на который ссылаться данный фильтр. 
		/// Также выполняет очистку ссылок на формы, которые не существуют.
		/// </summary>
		public void set_tags_object(RCTagCollection tag_coll)
		{
			// The collection is copied before pruning. Walking backwards keeps RemoveAt from
			// shifting entries that have not been checked yet.
			own_tag_coll = new RCTagCollection(tag_coll);

			for (int i = user_forms_selected.Count - 1; i >= 0; i--)
			{
				int ff_id = user_forms_selected[i];

				if (own_tag_coll.get_tag_by_id(ff_id) == null)
				{
					user_forms_selected.RemoveAt(i);
				}
			}
		}

		/// <summary>
		/// Получить список (всех пользовательских фильтров) и
		/// выбранных (польз.) фильтров
		/// </summary>
		/// <param name="f_names"></param>
		/// <param name="_selected_f_names"></param>
		public void enum_filter_names_n_ids(out string[] f_names, out List<string> _selected_f_names)
		{
			// f_names follows the order of user_filters and includes the built-in filters.
			f_names = new string[user_filters.Count];
			_selected_f_names = new List<string>();

			SortedSet<string> all_names = new SortedSet<string>();

			for (int i = 0; i < f_names.Length; i++)
			{
				f_names[i] = user_filters[i].get_filter_name();
				all_names.Add(f_names[i]);
			}

			// Selected names keep their selection order, and stale names are left out of the
			// output without being removed from the field.
			for (int i = 0; i < user_filters_selected.Count; i++)
			{
				string fn = user_filters_selected[i];
				if (all_names.Contains(fn))
				{ 
					_selected_f_names.Add(fn);
				}
			}
		}

		/// <summary>
		/// Очистить выбор фильтра
		/// </summary>
		public void clear_selected_filters()
		{
			user_filters_selected.Clear();
		}

		/// <summary>
		/// Скопировать конфигурацию с другого объект
		/// </summary>
		/// <param name="other"></param>
		public void copy_from(RCFilter other)
		{
			// This replaces every field with the other filter's values, the same way the copy
			// constructor does. The built-in filters come only from other's list.
			dt_0               = other.dt_0;
			dt_1               = other.dt_1;
			confirmed_flag	   = other.confirmed_flag;
			is_gui_req_filter  = other.is_gui_req_filter;
			_obj_index         = other._obj_index;

			// Example: if other reports state index 4, this object reports 5 afterwards.
			_obj_index++;

			user_filters.Clear();
			for (int i = 0; i < other.user_filters.Count; i++)
			{
				user_filters.Add(new RCEvtUserFilter(other.user_filters[i]));
			}

			user_filters_selected.Clear();
			for (int i = 0; i < other.user_filters_selected.Count; i++)
			{
				user_filters_selected.Add(other.user_filters_selected[i]);
			}

			user_forms_selected.Clear();
			for (int i = 0; i < other.user_forms_selected.Count; i++)
			{
				user_forms_selected.Add(other.user_forms_selected[i]);
			}

			if (other.own_tag_coll != null)
			{
				own_tag_coll = new RCTagCollection(other.own_tag_coll);
			}
			else
			{
				own_tag_coll = null;
			}

			limit_rows = other.limit_rows;
		}

		/// <summary>
		/// Пользователь(програмно) подтвердил, что данный фильтр использовать
		/// можно и нужно
		/// </summary>
		/// <returns></returns>
		public bool is_confirmed()
		{
			return confirmed_flag;
		}

		/// <summary>
		/// (программно) Подтвердить использование фильтра
		/// </summary>
		public void set_confirmed()
		{
			confirmed_flag = true;
		}



		/// <summary>
		/// Сбросить состояние подтверждения
		/// </summary>
		public void reset_confirmed()
		{
			confirmed_flag = false;
		}

		/// <summary>
		/// Получить идентификатор состояния объекта (для возможности определения повтора фильтра)
		/// </summary>
		/// <returns></returns>
		public int get_state_index()
		{
			return _obj_index;
		}

		/// <summary>
		/// Действительно ли данный объект отражает текущее состояние заргузки событий
		/// </summary>
		/// <returns></returns>
		public bool is_current()
		{
			// Always returns true, whatever the object's state.
			return true;
		}
		
		/// <summary>
		/// Получить события из пользовательского кэша. Позволяет
		/// пре-фильтровать записи для оптимизации 
		/// </summary>
		/// <param name="n_events">Отфильтрованные для отображения события</param>
		/// <param name="evt_buffer">Список событий из кэша</param>
		/// <param name="last_max_id_grayed">Идентификатор последнего максим.события</param>
		public void fill_records_from_cache(out REventMini[] n_events, REvent evt_buffer, ref long last_max_id_grayed) 
		{
			// evt_buffer is the head of a chain linked through __ex_ptr_next. A null head sets
			// last_max_id_grayed to -1 and returns no array.
			if (evt_buffer == null)
			{
				last_max_id_grayed = -1;
				n_events = null;
				return;
			}

			REvent cur_evt = evt_buffer;
			n_events = null;

			// Поиск по идентификатору последнего макс. затемнненного фильтра
			REvent def_evt = null;
			bool def_id_found_flag = false;

			// cnt counts every node, and ide counts only the nodes after the first node whose id
			// equals last_max_id_grayed. Example: ids 10→11→12→13 with last_max_id_grayed 11 give
			// cnt 4, ide 2 and a start at node 12.
			int ide = 0;
			int cnt = 0;
			while (cur_evt != null)
			{
				cnt++;
				if (def_id_found_flag)
				{
					ide++;
				}

				if (cur_evt.get_id() == last_max_id_grayed)
				{
					def_evt = cur_evt.__ex_ptr_next;
					def_id_found_flag = true;
				}

				cur_evt    = cur_evt.__ex_ptr_next;
			}

			// When no node matches (for example with -1), the whole chain is copied. When the
			// match is the tail node, the array is empty and last_max_id_grayed is left unchanged.
			if (def_id_found_flag)
			{
				n_events = new REventMini[ide];
				cur_evt  = def_evt;
			}
			else
			{
				n_events = new REventMini[cnt];
				cur_evt  = evt_buffer; 
			}

			int j = 0;

			// last_max_id_grayed ends as the id of the last node copied, which is the chain's
			// tail. In the 10–13 example it ends as 13.
			while (cur_evt != null)
			{
				n_events[j] = new REventMini(cur_evt, true);
				last_max_id_grayed = n_events[j].get_id();

				cur_evt = cur_evt.__ex_ptr_next;
				j++;
			}
		}

		/// <summary>
		/// Заполнить записи
		/// </summary>
		/// <param name="n_events">Извлеченные записи</param>
		/// <param name="db_conn">дескриптор для связи с базой данных</param>
		/// <param name="last_max_id">Идентификатор последнего извлеченного события</param>
		public void fill_records_from_db(out REventMini[] n_events, PsDb db_conn, ref long last_max_id)
		{
			// n_events stays null when the query returns no rows, and last_max_id is then left
			// unchanged.
			n_events = null;
			string predicat_str = "";

			// Ограничения задаются с помощью фильтров
			if (user_filters_selected.Count > 0)
			{
				// Predicates are joined with AND in the order of user_filters, not in selection
				// order. Filters whose predicate is empty are skipped.
				for (int i = 0; i < user_filters.Count; i++)
				{
					string sn = user_filters[i].get_filter_name();
					if (user_filters_selected.Contains(sn))
					{
						string f_predicat = user_filters[i].get_sql_predicat();

						if (f_predicat != "")
						{
							if (predicat_str != "")
							{
								predicat_str += " AND ";
							}

							predicat_str += f_predicat;
						}
					}
				}

				if (predicat_str != "")
				{
					predicat_str = "(" + predicat_str;
					predicat_str += ")";
				}

			}

			// Form ids are joined with OR. Example: predicates p1 and p2 with forms 3 and 7 give
			// "(p1 AND p2) AND ( tag_id=3 OR  tag_id=7 ) ".
			string form_predicat_str = "";

			for (int j = 0; j < user_forms_selected.Count; j++)
			{
				if (form_predicat_str != "")
				{
					form_predicat_str += " OR ";
				}

				form_predicat_str += " tag_id=" + user_forms_selected[j].ToString();
			}

			if (form_predicat_str.Trim() != "")
			{
				if (predicat_str.Trim() != "")
				{
					predicat_str += " AND (";
					predicat_str += form_predicat_str;
					predicat_str += " ) ";
				}
				else
				{
					predicat_str = " ( " + form_predicat_str;
					predicat_str += " ) ";
				}
			}

			NpgsqlDataReader pgsql_drdr = null;

			string q_s = "";
			// A last_max_id above -1 limits the query to events newer than the last one fetched,
			// which lets repeated calls load rows incrementally.
			if (last_max_id > -1)
			{
				q_s = " WHERE evt_id > " + last_max_id.ToString() + " ";
				if (predicat_str != "")
				{
					q_s += " AND ";
					q_s += predicat_str;
				}
			}
			else 
			{
				if (predicat_str != "")
				{
					q_s = " WHERE ";
					q_s += predicat_str;
				}
			}

			string lim_str  = limit_rows.ToString();
			if (is_gui_req_filter) // При фильтрах для формирования gui - уменьшать
			{
				lim_str = "30000";
			}

			// Rows come back newest first, so the limit keeps the highest evt_id values.
			string full_q_s = "SELECT evt_id, evt_time, id_cat, id_lvl, id_usr, usr_name, id_rule, rule_name, info_short, info_long, flags, req_guid  FROM s_events " + q_s + " order by evt_id desc limit " + lim_str;
		
			db_conn.do_exec_query(full_q_s,out pgsql_drdr,true,true);

			REventMini head = null;
			REventMini nxtn = null;

			int          record_count = 0;

			// Each row is pushed onto the front of the chain. The last row read, which has the
			// lowest id, ends up at the head, so walking from head gives ascending evt_id order.
			while (pgsql_drdr.Read())
			{
				head                     = new REventMini(pgsql_drdr);
				head.__ex_ptr_next_mini = nxtn;
				nxtn                    = head;

				record_count++;
			}

			pgsql_drdr.Close();

			// Example: with last_max_id 100 and rows 105, 103 and 101 returned, n_events becomes
			// [101, 103, 105] and last_max_id becomes 105.
			long di = -1L;
			if (record_count > 0)
			{
				n_events = new REventMini[record_count];
			}

			for (int i = 0; i < record_count; i++)
			{
				if (head.get_id() > di)
				{
					di = head.get_id();
				}

				n_events[i] = head;
				head        = head.__ex_ptr_next_mini;
			}

			if (record_count > 0)
			{
				last_max_id = di;
			}
		}

		/// <summary>
		/// Конструирует объект для списка
		/// </summary>
		/// <param name="em">Событие</param>
		/// <returns></returns>
		public ListViewItem create_list_view_item(REventMini em)
		{
			// The six sub-items follow the column order set by check_col_header. An empty rule or
			// user name is shown as "---".
			ListViewItem item = new ListViewItem("");

			item.SubItems.Clear();

			item.SubItems.Add(em.get_date_time().ToString());
			
			string rn = em.get_disp_rule_name();
			if ((rn != ""))
			{
				item.SubItems.Add(rn);
			}
			else
			{
				item.SubItems.Add("---");
			}

			item.SubItems.Add(REventBase.ELogTypeToStr(em.get_type(),em.get_date_time()));
			string l_ss = REventBase.ELogLevelToStr(em.get_level());
			item.SubItems.Add(l_ss);

			string usr_n = em.get_disp_usr_name();
			if (usr_n != "")
			{
				item.SubItems.Add(usr_n);
			}
			else
			{
				item.SubItems.Add("---");
			}

			item.SubItems.Add(em.get_short_message());

			Color clr;
			em.get_back_evt_colour(out clr);

			item.BackColor = clr;

			if ((em.check_ex_evt_flags(1)))
			{
				item.ImageIndex = 1;
			}

			// Flag 2 is checked after flag 1, so when both are set, image 0 wins.
			if ((em.check_ex_evt_flags(2)))
			{
				item.ImageIndex = 0;
			}

			// Flag 4 makes the row bold by giving the item a new Font based on its current font.
			if ((em.check_ex_evt_flags(4)))
			{
				Font new_f = new Font(item.Font, FontStyle.Bold);
				item.Font = new_f;
			}

			return item;
		}
	}
}
