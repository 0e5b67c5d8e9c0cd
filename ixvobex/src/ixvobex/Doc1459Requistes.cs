/*
 * Defines the state codes and bit flags for 1459 documents, helpers that build and prune ";
 * "-separated short and long error messages, and a record of one cached file's requisites. The
 * record's constructor derives upper-case names from the path, picks a document type by testing
 * the file name against a chain of checks, and reads the file size. Records sort by year number,
 * then by sequence number, and fall back to comparing file names when neither record has a year
 * number.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ixvobex
{
	/// <summary>
	/// The non-zero states are the distinct bits 1, 2, 4 and 8, so they can be combined in one
	/// word; zero means no state has been set.
	/// </summary>
	public class CE1459DocState
	{
		public const uint DOC_PROC_STATE_NOT_SET = 0;
		public const uint DOC_PROC_STATE_INBOX = 1;
		public const uint DOC_PROC_STATE_ABS_OUT = 2;
		public const uint DOC_PROC_STATE_TR_OUT = 4;
		public const uint DOC_PROC_STATE_CLOSED = 8;
	}

	public class CE1459DocProcStatus
	{
		public const uint DOC1459_IS_FILE_LOCKED = 1;

		public const uint DOC1459_IS_PRECHECK_ERROR = 0x00000002;
		public const uint DOC1459_IS_PRECHECK_ERROR_ARCH = 0x00000004;
		public const uint DOC1459_IS_PRECHECK_ERROR_OUT_KVIT = 0x00000008;

		public const uint DOC1459_KO_DOC_STATUS_OK = 0x00000010;
		public const uint DOC1459_KO_DOC_STATUS_BAD = 0x00000020;
		public const uint DOC1459_KO_DOC_STATUS_TRAN_ALL = 0x00000040;
		public const uint DOC1459_KO_DOC_STATUS_TRAN_FTS_COMPLETED = 0x00000080;
		
		public const uint DOC1459_CB_PROC_STATUS_OK = 0x00000400;
		public const uint DOC1459_CB_PROC_STATUS_BAD = 0x00000800;

		public const uint PROC_STATUS_MASK = 0x0FFFFFFF;
		/// <summary>
		/// This mask selects TRAN_ALL (0x40), the two CB processing flags (0x400 and 0x800) and the
		/// archive precheck error bit (0x4).
		/// </summary>
		public const uint PROC_TRAN_STATUS_ONLY_MASK = 0x00000C44;

		/// <summary>
		/// 0xE covers the three precheck error bits 0x2, 0x4 and 0x8; adding the lock bit 0x1 gives
		/// 0xF, the same value as PROC_STATUS_MASK_RC_FLAGS.
		/// </summary>
		public const uint PROC_STATUS_MASK_CHECK_ERROR = 0x000000E;
		public const uint PROC_STATUS_MASK_CHECK_ERROR_AND_LOCKED = 0x000000F;
		/// <summary>
		/// 0x30 selects KO OK and KO BAD; the _ALL mask adds TRAN_ALL (0x40) but leaves out
		/// FTS_COMPLETED (0x80).
		/// </summary>
		public const uint PROC_STATUS_MASK_KO_PROC = 0x00000030;
		public const uint PROC_STATUS_MASK_KO_PROC_ALL = 0x00000070;
		public const uint PROC_STATUS_MASK_RC_FLAGS = 0x0000000F;
	}

	public class CE1459CheckTranStatusEx
	{
		public const uint DOC1459_TRAN_STATUS_HI_NUMB_MISSING = 0x00000001;
		public const uint DOC1459_TRAN_STATUS_LO_NUMB_MISSING = 0x00000002;
	}

	public class Doc1459Errors
	{
		public const string DOC1459_ERR_DT_DOUBLE_SHORT = "Дублирование по имени DT-файла в других архивах";
		public const string DOC1459_ERR_ARCH_DOUBLE_SHORT = "Архив с таким именем был принят ранее";
		public const string DOC1459_ERR_ARCH_NOT_PROC_DOCS = "Одно или более ЭС не распознано";
		public const string DOC1459_ERR_ARCH_NO_OPIS = "Отсутствует файл перечня";
		public const string DOC1459_ERR_ARCH_OPIS_NAME_MISMATCH = "Имя файла перечня не соотв.формату";
		public const string DOC1459_ERR_DT_MISSING_NEXT_ARCH_SHORT = "Промежуток нумерации ЭС после данного архива";
		public const string DOC1459_ERR_DT_MISSING_PREV_ARCH_SHORT = "Промежуток нумерации ЭС перед данным архивом";

		/// <summary>
		/// The output follows the fixed order of the checks, not the order in the input, and the
		/// trailing ", " is cut off at the end. For example, input holding the no-list and
		/// bad-list-name texts yields "Отсутствует файл перечня, Имя файла перечня не
		/// соотв.формату". If no archive text is found, the result is an empty string.
		/// </summary>
		public static string get_only_archive_errors_short_msgs(string short_err_msg)
		{
			string ret_mes = "";
			if (short_err_msg.Contains(DOC1459_ERR_ARCH_DOUBLE_SHORT))
			{
				ret_mes = ret_mes + "Архив с таким именем был принят ранее, ";
			}
			if (short_err_msg.Contains(DOC1459_ERR_ARCH_NOT_PROC_DOCS))
			{
				ret_mes = ret_mes + "Одно или более ЭС не распознано, ";
			}
			if (short_err_msg.Contains(DOC1459_ERR_ARCH_NO_OPIS))
			{
				ret_mes = ret_mes + "Отсутствует файл перечня, ";
			}
			if (short_err_msg.Contains(DOC1459_ERR_ARCH_OPIS_NAME_MISMATCH))
			{
				ret_mes = ret_mes + "Имя файла перечня не соотв.формату, ";
			}
			if (ret_mes != "")
			{
				ret_mes = ret_mes.Substring(0, ret_mes.Length - 2);
			}
			return ret_mes;
		}

		/// <summary>
		/// The separator depends only on whether the accumulated text is non-blank, not on the new
		/// part. For example, "" plus "A" gives "A", and "A" plus "B" gives "A; B".
		/// </summary>
		public static void compose_error_msg(ref string s_msg0, ref string l_msg0, 
			string s_msg1, string l_msg1)
		{
			if (s_msg0.Trim() != "") s_msg0 = s_msg0 + "; ";
			if (l_msg0.Trim() != "") l_msg0 = l_msg0 + "; ";

			s_msg0 = s_msg0 + s_msg1;
			l_msg0 = l_msg0 + l_msg1;
		}

		/// <summary>
		/// The first loop removes each occurrence together with its preceding "; ", so inner
		/// entries leave no doubled separator. The second loop removes any leftover occurrence,
		/// such as the first entry, and a leading "; " is then stripped. For example, removing "A"
		/// from "A; B; C" leaves "; B; C" and then "B; C", while removing "B" leaves "A; C".
		/// </summary>
		public static void erase_error_msg(ref string short_msg, ref string long_msg, 
			string sample)
		{
			while (short_msg.Contains("; " + sample))
			{
				short_msg = short_msg.Remove(short_msg.IndexOf("; " + sample), sample.Length + 2);
			}
			while (short_msg.Contains(sample))
			{
				short_msg = short_msg.Remove(short_msg.IndexOf(sample), sample.Length);
			}
				if (short_msg.StartsWith("; "))
					short_msg = short_msg.Remove(0, 2);

			while (long_msg.Contains("; " + sample))
			{
				long_msg = long_msg.Remove(long_msg.IndexOf("; " + sample), sample.Length + 2);
			}
			while (long_msg.Contains(sample))
			{
				long_msg = long_msg.Remove(long_msg.IndexOf(sample), sample.Length);
			}
			if (long_msg.StartsWith("; "))
				long_msg = long_msg.Remove(0, 2);
		}
	}

	public class Doc1459Requistes : IComparable
	{
		public EDoc1459InternalType doc_type;	//тип документа
		public long f_size;						//размер файла

		public string cache_full_f_name = "";	//имя ДТ в кэше; В БД псевдоним PS_NAME
		public string cache_full_ukep_f_name = "";	//имя файла УКЭП
		public string short_f_name = "";		//имя файла без пути

		public string name_uc_woe = "";			//имя файла без пути, без расширения, 
		// upper case

		public System.DateTime dt_create =DateTime.MinValue;		//время создания в кэше
		public System.DateTime doc_date = DateTime.MinValue;		//дата документа

		/// <summary>
		/// Both numbers stay -1 until a name pattern sets them; is_ord_nums_ok and CompareTo depend
		/// on this marker.
		/// </summary>
		public int ord_num = -1;				// номер в интервале
		public int ord_num_yy = -1;		//номер года в интервале; 
		// -1, если не нашли pattern.YY_N_N.ZIP

		public uint proc_status;		// статус перед подготовкой документа 
		public uint doc_state;//состояние документа
		public long doc_id;		// ID записи в CE1459 в БД
		public long emsg_root_id;		// ID части электронного сообщения в БД

		public string f_path_backup = "";		//куда переносится в успешном случае

		public long tr_fts_id;			// ID передачи, в которую включен документ
		public string tr_fts_name = "";	// имя передачи, в которую включен документ
		public int tr_fts_cnt;			// общее количество документов в этой передаче

		public string str_doc_req = "";			// результат предварительной проверки
		public string precheck_short = "";
		public string precheck_long = "";

		public string _source_doc_name_uc_woe = "";

		public Doc1459Requistes(string _full_fname, string _full_ukep_fname = "")
		{
			cache_full_f_name = _full_fname;
			cache_full_ukep_f_name = _full_ukep_fname;

			// The names are upper-cased, so the type checks and comparisons do not depend on the
			// case of the file on disk.
			short_f_name = System.IO.Path.GetFileName(_full_fname).ToUpper();
			name_uc_woe = System.IO.Path.GetFileNameWithoutExtension(_full_fname).ToUpper();

			// The checks run in order and the first match wins. If none matches, doc_type keeps
			// the enum's zero value. The last four branches need exact lengths: 32 characters for
			// RES prefixes and 34 for UVKES prefixes.
			if (Doc1459DbFactory.is_file_input_DT(short_f_name))
				doc_type = EDoc1459InternalType.DOC_TYPE_1459_IN_DOC;
			else if (Doc1459DbFactory.is_file_input_SF(short_f_name))
				doc_type = EDoc1459InternalType.DOC_TYPE_1459_IN_DOC_SF;
			else if (Doc1459DbFactory.is_file_input_kvit_FE_DT(short_f_name))
				doc_type = EDoc1459InternalType.DOC_TYPE_1459_KVIT_FE;
			else if (Doc1459DbFactory.is_file_input_kvit_FE_SF(short_f_name))
				doc_type = EDoc1459InternalType.DOC_TYPE_1459_KVIT_FE_SF;
			else if (short_f_name.Length==32 && short_f_name.StartsWith("RESDT"))
				doc_type = EDoc1459InternalType.DOC_TYPE_1459_IN_ARJ_LIST;
			else if (short_f_name.Length == 32 && short_f_name.StartsWith("RESSF"))
				doc_type = EDoc1459InternalType.DOC_TYPE_1459_IN_ARJ_LIST_SF;
			else if (short_f_name.Length == 34 && short_f_name.StartsWith("UVKESDT"))
				doc_type = EDoc1459InternalType.DOC_TYPE_1459_UV_CB_TRAN;
			else if (short_f_name.Length == 34 && short_f_name.StartsWith("UVKESSF"))
				doc_type = EDoc1459InternalType.DOC_TYPE_1459_UV_CB_TRAN_SF;

			f_size = ixvobex.file_utils.get_file_size(_full_fname, true, false);
		}

		/// <summary>
		/// A null argument sorts before this record. A record with year -1 sorts before any record
		/// with a year, because -1 compares as smaller. For example, (yy 20, n 5) against (yy 21, n
		/// 1) gives -1, and equal years fall back to ord_num. Any object that is not a
		/// Doc1459Requistes throws ArgumentException.
		/// </summary>
		public int CompareTo(object obj)
		{
			if (obj == null)
				return 1;

			Doc1459Requistes doc_req = obj as Doc1459Requistes;
			if (doc_req != null)
			{
				// Сначала по годам
				if (ord_num_yy == -1 && doc_req.ord_num_yy == -1)
				{
					return this.short_f_name.ToUpper().CompareTo(doc_req.short_f_name.ToUpper());
				}

				if (ord_num_yy == doc_req.ord_num_yy)
				{
					if (ord_num == doc_req.ord_num)
						return 0;
					else if (ord_num > doc_req.ord_num)
						return 1;
					else return -1;
				}

				if (ord_num_yy > doc_req.ord_num_yy)
					return 1;

				return -1;
			}
			else
				throw new ArgumentException("Object is not a Doc1459Requistes");
		}

		/// <summary>
		/// Returns true only when both the sequence number and the year number hold non-negative
		/// values.
		/// </summary>
		public bool is_ord_nums_ok()
		{
			if (ord_num > -1 && ord_num_yy > -1)
				return true;
			
			return false;
		}
	}
}
