using System;
using System.Collections.Generic;

namespace ixvobex
{
	/// <summary>
	/// Статус состояний жизненного цикла документа
	/// </summary>
	public class CE4512DocState
	{
		public const uint DOC_PROC_STATE_NOT_SET = 0;

		// Файлы проверены на предмет повреждения и игнорирования
		public const uint DOC_PROC_STATE_TO_SEND = 1;

		// Передача сформирована
		public const uint DOC_PROC_STATE_TR_CREATED = 8;

		// Передача отправлена
		public const uint DOC_PROC_STATE_TR_OUT = 16;

		// Документ закрыт
		public const uint DOC_PROC_STATE_CLOSED = 32;
	}

	/// <summary>
	/// Состояние обработки документа
	/// </summary>
	public class CE4512DocProcStatus
	{
		//Флаги
		// Документ был временным
		public const uint DOC4512_IS_TEMPORARY = 0x00000001;
		// Документ не прошел проверку
		public const uint DOC4512_IS_PRECHECK_ERROR = 0x00000002;
		public const uint DOC4512_IS_PRECHECK_WARN = 0x00000004;
		public const uint DOC4512_IS_FILE_LOCKED = 0x00000008;
		// Документ подтвержден FTS
		public const uint DOC4512_FTS_DOC_STATUS_OK = 0x00000010;
		// Документ отвергнут FTS
		public const uint DOC4512_FTS_DOC_STATUS_BAD = 0x00000020;
		// Документ прошел предварительную проверку на стороне ФНС
		public const uint DOC4512_FNS_DOC_STATUS_OK = 0x00000040;
		// Документ не прошел предварительную проверку на стороне ФНС
		public const uint DOC4512_FNS_DOC_STATUS_BAD = 0x00000080;
		// Документ получен ФНС
		public const uint DOC4512_FNS_DOC_STATUS_RECV = 0x00000100;

		// Архив подтвержден (FTS)
		public const uint DOC4512_CB_ARCH_PROC_STATUS_OK = 0x00001000;
		// Архив отвергнут (FTS или FNS)
		public const uint DOC4512_CB_ARCH_PROC_STATUS_BAD = 0x00002000;
		// Архив подтвержден в FTS, отвергнут в FNS
		public const uint DOC4512_FTS_ARCH_PROC_STATUS_BAD = 0x00004000;
		// Архив подтвержден в FNS, отвергнут в FTS
		public const uint DOC4512_FNS_ARCH_PROC_STATUS_BAD = 0x00008000;
		/// <summary>
		/// This value falls between the document flags and the archive flags and does not overlap
		/// any other flag.
		/// </summary>
		public const uint FNS_PROC_STATUS_OK = 0x00000400;

		//MASK
		public const uint PROC_STATUS_ANY_ERROR = 0x0000E0A0;
		/// <summary>
		/// The archive error mask combines the three archive-rejected bits 0x2000, 0x4000 and
		/// 0x8000. PROC_STATUS_ANY_ERROR adds the FTS-bad bit 0x20 and the FNS-bad bit 0x80.
		/// </summary>
		public const uint PROC_STATUS_ARCH_ERROR = 0x0000E000;
		/// <summary>
		/// This mask is TEMPORARY|PRECHECK_ERROR|FILE_LOCKED (0x1|0x2|0x8). PRECHECK_WARN 0x4 is
		/// not part of it.
		/// </summary>
		public const uint PROC_STATUS_DOC_NO_GEN = 0x0000000B;
		public const uint PROC_STATUS_MASK = 0x0FFFFFFF;
		/// <summary>
		/// This mask covers bits 12 to 23, which include every archive status flag.
		/// </summary>
		public const uint PROC_TRAN_STATUS_ONLY_MASK = 0x00FFF000;
	}

	/// <summary>
	/// Типы документов
	/// </summary>
	public class EDoc4512Type
	{
		public const int DOC_TYPE_NOT_SET = 0;
		// ЭСВТ
		public const int DOC_TYPE_4512_ESVT = 1;
		// ЭСКР
		public const int DOC_TYPE_4512_ESKR = 2;
		// ЭКВТ
		public const int DOC_TYPE_4512_EKVT = 3;
		// ЭККР
		public const int DOC_TYPE_4512_EKKR = 4;

		/// <summary>
		/// Returns the filter text for a type, or "" for DOC_TYPE_NOT_SET and any unknown value.
		/// </summary>
		public static string EDoc4512TypeToFilterStr(int _doc_type)
		{
			if (_doc_type == EDoc4512Type.DOC_TYPE_4512_ESVT)
				return "ЭСВТ";
			else if (_doc_type == EDoc4512Type.DOC_TYPE_4512_ESKR)
				return "ЭСКР";
			else if (_doc_type == EDoc4512Type.DOC_TYPE_4512_EKVT)
				return "ЭКВТ";
			else if (_doc_type == EDoc4512Type.DOC_TYPE_4512_EKKR)
				return "ЭККР";
			else
				return "";
		}
	}

	public class Doc4512Requistes
	{
		public DateTime dt_create = DateTime.Now;	//time create in cache

		public EDoc4512InternalType doc_internal_type;
		public int doc_type;							//type document (EDoc4512Type)

		public string full_file_name = "";		//полное имя file/PSNAME_DB
		public string short_file_name = "";		//cокращенное имя файла

		public DateTime dt_doc = DateTime.MinValue;	//дата документа
		public uint doc_state;				//состояние документа (CE4512DocState)
		/// <summary>
		/// A new instance starts with only the temporary flag set.
		/// </summary>
		public uint doc_proc_status = CE4512DocProcStatus.DOC4512_IS_TEMPORARY;	// состояние процесса обработки (CE4512DocProcStatus); 
																				// DOC4512_IS_TEMPORARY=0x00000001; 
																				// DOC4512_IS_PRECHECK_ERROR=0x00000002; 
																				// DOC4512_IS_PRECHECK_WARN=0x00000004; 
																				// DOC4512_FTS_DOC_STATUS_OK=0x00000010;
																				// DOC4512_FTS_DOC_STATUS_BAD=0x00000020;
																				// DOC4512_FNS_DOC_STATUS_OK=0x00000040;
																				// DOC4512_FNS_DOC_STATUS_BAD=0x00000080;
		public string str_proc_status = "";	//лаконичное описание результата операции	
		public string str_proc_status_long = "";//подробное описание результата операции
		public string str_doc_req_unk = "";		//состояние обработки в формате 1512-K_E_1;0;;2019.05.10_21:25:03;[GNS0330000];[8212a9fb-bb1a-4ca2-ae89-691da022f907]
		public string str_doc_req_2 = "";		//состояние обработки в формате ctr123456001
		public long _db_cache_id;
		public string tran_short_f_name = "";
		public int err_group_id;
		public int _fname_hash;
		public int _ps_name_hash;
		public string _actual_location = "";
		public int f_size;
		public long kvit_param_ref_doc_f_size;
		public string kvit_param_ref_doc_f_name = "";
		public DateTime kvit_param_ref_doc_dt_time = DateTime.MinValue;


		private bool is_sub_doc = false; // признак подчиненности документа в архиве

		// подчиненные файлы, используется при сборе для передачи
		public List<Doc4512Requistes> sub_files = new List<Doc4512Requistes>();

		/// <summary>
		/// The short name is upper-cased, and the file itself is never read here.
		/// </summary>
		public Doc4512Requistes(string _full_fname, bool _is_sub_doc = false)
		{
			full_file_name = _full_fname;
			short_file_name = System.IO.Path.GetFileName(full_file_name).ToUpper();

			is_sub_doc = _is_sub_doc;
		}


		/// <summary>
		/// Adds this document's id followed by the positive ids of its direct sub-files. When this
		/// document has no id (0), nothing is added, not even the sub-file ids. Nested sub-files
		/// are not walked. The list must be non-null, and duplicates are not filtered.
		/// </summary>
		public void get_all_ids(List<long> ids)
		{
			if (_db_cache_id == 0)
				return;

			ids.Add(_db_cache_id);

			for(int i = 0; i < sub_files.Count; i++)
			{
				if(sub_files[i]._db_cache_id > 0)
					ids.Add(sub_files[i]._db_cache_id);
			}
		}
	}
}
