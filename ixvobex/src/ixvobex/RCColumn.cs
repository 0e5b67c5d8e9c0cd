using System.Windows.Forms;

namespace ixvobex
{
	// класс описывающий отображаемую колонку для ContentListView
	// и лежащий в ее Tag свойстве
	public class RCColumn
	{
		public RCColumn(bool def_state, int def_width, int _col_pos, EFilterBaseType _b_type, string col_name)
		{
			is_on = def_state;
			col_width = def_width;
			col_pos = _col_pos;
			base_type = _b_type;
			c_name = col_name;
		}

		// копирующий конструктор
		public RCColumn(RCColumn _other)
		{
			is_on = _other.is_on;
			col_width = _other.col_width;
			col_pos = _other.col_pos;
			is_sortable = _other.is_sortable;
			sort_dir = _other.sort_dir;
			base_type = _other.base_type;
			c_name = _other.c_name;
		}

		public bool is_sortable;
		public EColSortDir sort_dir;

		public EFilterBaseType base_type;

		public string c_name;

		public bool is_on = true;
		public int col_width = 100;
		public int col_pos = -1;

		// хэш для определения необходимости перестройки всех ListView контролов - когда изменяется any
		public string to_hash_str()
		{
			// The "Тип" column has no header text, so its name is left out of the hash; only width
			// and position count for it.
			string c_n = ""; // для нулевой колонки прячем, это индикация
			if (c_name != "Тип") c_n = c_name;
			// The values are joined without separators, so widths 10 and 0 at position 5 can give
			// the same string as other combinations.
			return col_width.ToString() + col_pos.ToString() + c_n;
		}

		public string get_header_column_name()
		{
			string ret_val = c_name;
			if (c_name == "Тип") ret_val = "";
			return ret_val;
		}
	}
}
