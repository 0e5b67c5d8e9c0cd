/*
 * Reads text receipt files line by line in code page 866, extracts the document type, form code,
 * report date, report kind and processing result, and records each receipt in the database.
 * try_run walks the resolved input file list and, for each file, calls parse_kliko_kvit and picks
 * a form tag by the parsed form code. It then inserts rows into s_files and s_files_ext, links the
 * receipt to outgoing files found in s_files_keys with the same key type, date and form code, and
 * ORs the result status into their proc_status. After that it logs events, hands the receipt to
 * active notifiers and optionally deletes the input. Each run resets s_proc, then fills it from
 * input_params before the file list is read, and ends it with end_op.
 */
using System;
using System.IO;
using Npgsql;

using System.Collections.Generic;
using System.Linq;

using System.Text;

namespace ixvobex
{
	////////////////////////////////////////////////////////////////////////////////
	//-----------------------------------------------------------------------------
	// ход выполнения процедуры - разбор и загрузка входящих квитанций файлов
	//-----------------------------------------------------------------------------
	internal class RCRuleOperationFKlikoParseKvit : RCRuleOperationBase
	{
		/// <summary>
		/// Declares one file-list input parameter and sets both flags; try_run reads only
		/// input_params[0], so the array layout and that index must stay in step.
		/// </summary>
		public RCRuleOperationFKlikoParseKvit() : base()
		{
			this.op_name_idx = 3;
			op_info =
@"FKlikoParseKvit
 - разбор и загрузка входящих квитанций файлов
Входные параметры:
 параметр 1 - список файлов.
    Тип:Файловый, список.
";
			input_params = new RCOpArgDescriptor[1];
			input_params[0] = new RCOpArgDescriptor();
			input_params[0].arg_info = "входной список файлов. (маска)";
			input_params[0].arg_name = "Входной список файлов";
			input_params[0].arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
			input_params[0].is_file_type = true;
			input_params[0].is_list = true;

			// In try_run, flag_in_files_removed makes each processed input be deleted, and
			// flag_may_block_process makes an empty input list end the run as failed with
			// LAST_RULE_RES_NO_NEW_OP.
			flag_in_files_removed = true;
			flag_may_block_process = true;
		}
		////////////////////////////////////////////////////////////////////////////
		// статические методы
		//-----------------------------------------------------------------------------
		// разбор файла квитанции
		// сохраняет разберами параметр в выходных параметрах
		// возвращает успех/неуспех
		//-----------------------------------------------------------------------------
		public static bool parse_kliko_kvit(
			string			inp_file,
			out string		key_okud,
			out string		key_date,
			out EDocType	doc_type,
			out EDocKeyType key_type,
			out string		body_long,
			out string		body_short,
			out uint		result_proc,
			out string		err_txt)
		{
			// Every output gets a default first, so a missing file or a file without the expected
			// lines still leaves empty strings, DOC_TYPE_NOT_SET, the G daily key type and a zero
			// status.
			err_txt = "";
			key_okud = "";
			key_date = "";
			doc_type = EDocType.DOC_TYPE_NOT_SET;
			key_type = EDocKeyType.KEY_DOC_KLIKO_G_REP_DAILY;
			body_long = "";
			body_short = "";
			result_proc = (uint)0;

			string key_okud_temp = "";
			bool res = true;

			// A missing file returns before any read, so body_long stays empty.
			if(!File.Exists(inp_file))
			{
				err_txt = "";
				err_txt += " Не найден файл - " + inp_file;
				return false;
			}
			// The file is read twice: as lines for field parsing and as one string that becomes
			// body_long.
			string[] in_strs = File.ReadAllLines(inp_file, Encoding.GetEncoding(866));
			body_long = File.ReadAllText(inp_file, Encoding.GetEncoding(866));

			for(int i = 0; i < in_strs.Length; i++)
			{
				string proc_str = in_strs[i];

				string value_str = "";
				// value_str is the text after the first colon, trimmed; a line with no colon, or
				// with the colon as its first character, gives an empty value. Example: "Отчетная
				// дата: 20151201" gives "20151201".
				if(proc_str.IndexOf(':') > 0)
				{
					value_str = proc_str.Substring(proc_str.IndexOf(':') + 1);
					value_str = value_str.Trim();
				}

				// Each label is tested on every line, and a later matching line overwrites an
				// earlier value; only the exact values ИЭС1 and ИЭС2 change doc_type.
				if(proc_str.StartsWith("Тип ИЭС:") )
				{
					if(value_str == "ИЭС1")
						doc_type = EDocType.DOC_TYPE_KLICO_IES1;
					if(value_str == "ИЭС2")
						doc_type = EDocType.DOC_TYPE_KLICO_IES2;
				}
				if(proc_str.StartsWith("Код формы по ОКУД:") )
				{
					key_okud = value_str;
				}
				if(proc_str.StartsWith("Код пакета форм:") )
				{
					key_okud_temp = value_str;
				}
				// Only the first two characters decide the report kind: "G-ежедн" is cut to "G-"
				// and selects the G key, "k" selects K, and any other value leaves key_type at its
				// G default.
				if(proc_str.StartsWith("Тип отчета:") )
				{
					if(value_str.Length > 2)
						value_str = value_str.Remove(2);
					value_str = value_str.Trim();

					if(value_str == "g" ||
						value_str == "G" ||
						value_str == "g-" ||
						value_str == "G-")
						key_type = EDocKeyType.KEY_DOC_KLIKO_G_REP_DAILY;
					if(value_str == "k" ||
						value_str == "K" ||
						value_str == "k-" ||
						value_str == "K-")
						key_type = EDocKeyType.KEY_DOC_KLIKO_K_REP_DAILY;
				}
				if(proc_str.StartsWith("Отчетная дата:", StringComparison.OrdinalIgnoreCase) )
				{
					key_date = value_str;
				}
				// The result line ends the scan, so lines after it are never read; the Тип ИЭС
				// line must come before it or no status is set. "Результат контроля:" does not
				// start with "Результат:", hence the second test.
				if(proc_str.StartsWith("Результат:", StringComparison.OrdinalIgnoreCase) ||
					proc_str.StartsWith("Результат контроля:", StringComparison.OrdinalIgnoreCase) )
				{
					string value_str_l1_temp = "";

					// value_str_l1_temp_2 keeps only the untrimmed remainder of the result line
					// for status detection, while value_str_l1_temp grows into body_short.
					value_str_l1_temp = proc_str.Substring(proc_str.IndexOf(":") + 1);
					string value_str_l1_temp_2 = value_str_l1_temp;

					// Following non-blank lines are appended, each ending in CRLF, up to the first
					// line starting with o000000; the result line's own remainder gets no line
					// break before the next line.
					for(int j = i + 1; j < in_strs.Length; j++)
					{
						string proc_str_l2 = in_strs[j];
						if(proc_str_l2.StartsWith("o000000", StringComparison.Ordinal))
							break;

						if(proc_str_l2.Trim() != "" &&
							!proc_str_l2.StartsWith("o000000", StringComparison.Ordinal))
						{
							value_str_l1_temp += proc_str_l2 + "\r\n";
						}
					}

					// смотрим на тип квитанции, заполняем обработанный статус
					if(doc_type == EDocType.DOC_TYPE_KLICO_IES1)
					{
						// IES1 is OK only when the result line itself contains the acceptance
						// phrase, case-insensitively; anything else, including the phrase on a
						// continuation line, gives BAD.
						if( value_str_l1_temp_2.IndexOf("Подлинность и целостность ОЭС подтверждена. ОЭС принят в обработку",
							StringComparison.OrdinalIgnoreCase) > -1)
						{
							result_proc = (int)CEDocProcStatus.DOC_PROC_STATUS_IES1_OK;
						}
						else
							result_proc = (int)CEDocProcStatus.DOC_PROC_STATUS_IES1_BAD;
					}
					if(doc_type == EDocType.DOC_TYPE_KLICO_IES2)
					{
						string result_in_num = "";
						bool is_end_num = false;
						// Reads a leading number: spaces before the digits are skipped, digits are
						// collected, and the number counts only if a space follows it; any other
						// character stops the scan. Traces: " 0 ошибок" gives "0" and OK, " 1 "
						// gives WARN, " 0" at the end of the line never meets a closing space and
						// stays BAD, " 2 " is BAD.
						for(int k_t1 = 0; k_t1 < value_str_l1_temp_2.Length; k_t1++)
						{
							char char_temp = value_str_l1_temp_2[k_t1];
							if(char_temp != (char)' ' &&
								!char.IsDigit(char_temp))
								break;
							if(char_temp == (char)' ')
							{
								if(result_in_num.Length > 0)
								{
									is_end_num = true;
									break;
								}
								else
									continue;
							}
							result_in_num += char_temp.ToString();
						}
						result_proc = (int)CEDocProcStatus.DOC_PROC_STATUS_IES2_BAD;
						if(is_end_num && result_in_num.Length > 0)
						{
							if(result_in_num == "0") 
								result_proc = (int)CEDocProcStatus.DOC_PROC_STATUS_IES2_OK;
							if(result_in_num == "1") 
								result_proc = (int)CEDocProcStatus.DOC_PROC_STATUS_IES2_WARN;
						}
					}

					body_short = value_str_l1_temp;
					break;
				}
			}

			// A zero status counts as failure; it stays zero when no result line matched or
			// doc_type was neither IES type when that line was reached.
			if(result_proc == 0)
				res = false;

			if(!res)
			{
				err_txt = "";
				err_txt += "ошибка чтения формата файла - " + inp_file;
			}

			// вырежем конец квитанции об одоровертии доки
			int end_str_vyrez_char_ind = body_long.IndexOf("o000000", StringComparison.Ordinal);
			if(end_str_vyrez_char_ind > -1)
				body_long = body_long.Remove(end_str_vyrez_char_ind);

			end_str_vyrez_char_ind = body_short.IndexOf("o000000", StringComparison.Ordinal);
			if(end_str_vyrez_char_ind > -1)
				body_short = body_short.Remove(end_str_vyrez_char_ind);

			// When there is no form code line, the package code is used as key_okud.
			if(key_okud == "" && key_okud_temp != "")
				key_okud = key_okud_temp;

			// The flag depends only on the status, so a file without a report date or form code
			// still returns true and fails later in try_run.
			return res;
		}
		////////////////////////////////////////////////////////////////////////////
		// переопределения базового класса
		//------------------------------------------------------------
		public override bool is_RO_flag_may_block_process()
		{
			return false;
		}
		//------------------------------------------------------------
		public override bool is_RO_flag_in_files_removed()
		{
			return false;
		}
		//------------------------------------------------------------
		public override RCRuleOperationBase create_copy()
		{
			// A fresh instance gets its descriptors from the constructor, then
			// copy_base_class_params_from brings over the shared settings of this instance.
			RCRuleOperationFKlikoParseKvit res = new RCRuleOperationFKlikoParseKvit();
			res.copy_base_class_params_from(this);
			return res;
		}
		//------------------------------------------------------------
		public override void init_controls(CFormRuleOpEdit op_form)
		{
			// The form caption depends on the operation's position in the rule, and the only input
			// control is bound to descriptor 0 as argument 1.
			op_form.Text = get_sdt_form_capture(op_form.op_n_pos);

			op_form.init_base_geometry(0);
			op_form.fill_extra_params_panel();

			op_form.fill_input_agr_ctrl(input_params[0], 1, false, false);
		}
		//------------------------------------------------------------
		public override bool try_run(RCWorkContext context,
			RCStrProcessor s_proc,
			RCFileRecoverer f_recvr,
			bool is_background_mode)
		{
			bool res = false;

			// задаем контекст выполнения процедуры                                                        
			s_proc.reset_for_new_op();
			s_proc.fill_input_runtime_values(input_params,
				get_op_name(),
				flag_in_files_removed,
				flag_may_block_process, f_recvr);

			// проверка входных значений на корректность
			string[] ins = null;

			// ins receives the runtime file list; null or empty sends control to the no-input
			// branch below.
			input_params[0].get_rt_values(out ins);

			PsDb db_con = context.get_db_con();
			if(ins != null && ins.Length > 0)
			{
				try
				{
					res = true;
					// The success count and event flush happen once per run, before any file is
					// parsed, so they are recorded even if every file then fails.
					context.inc_succ_op_count();
					context.flush_virtual_events();

					// здесь вычитка входных файлов
					for(int i = 0; i < ins.Length; i++)
					{
						// The id comes from the sequence before parsing, so a file that fails to
						// parse still uses up an id.
						long file_id = db_con.get_seq_and_incr("s_files_file_id_seq", true);
						string file_short_name = file_utils.get_short_f_name(ins[i]);
						string file_path = file_utils.get_path(ins[i]);

						DateTime file_dt = DateTime.UtcNow;

						// All of these initial values are overwritten by the out parameters of
						// parse_kliko_kvit.
						string key_okud = "0342890";
						string key_date = "20151201";
						EDocType doc_type = EDocType.DOC_TYPE_KLICO_IES2;
						EDocKeyType key_type = EDocKeyType.KEY_DOC_KLIKO_G_REP_DAILY;
						string body_long = @"qwer iqwp erqwu ero 
qweruiwero
weriweru
werui";
						string body_short = "wqeru qwiero wqeir";
						uint result_proc = (uint)CEDocProcStatus.DOC_PROC_STATUS_IES2_BAD;
						string err_text = "";

						res = parse_kliko_kvit(ins[i],
							out key_okud,
							out key_date,
							out doc_type,
							out key_type,
							out body_long,
							out body_short,
							out result_proc,
							out err_text);

						// With file backup enabled, a bad file is only logged and skipped, and res
						// is put back to true; otherwise the error is stored in the context and
						// the rest of the list is left unprocessed.
						if(!res)
						{
							new REventRuleFileError(f_recvr, context, err_text, ins[i]).log();

							// err_text нам выдавать не надо
							if(context.get_rule_use_file_backup())
							{
								res = true;
								continue;
							}
							else
							{
								context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, err_text);
								break;
							}
						}

						// определяем форму по ОКУД 
						// список заданных тэгов - если не пуст - внутри них,
						// если таковой пуст - то среди всех в системе
						// всегда проверяем ОКУД
						RCTagCollection all_f_tags_col = context.get_f_data().get_form_tags();
						// The form tag is chosen by OKUD either among the rule's own tags or, when
						// the rule has none, among all tags in the system.
						List<int> curr_rule_tags_ids;
						context.get_curr_rule_tags_ids(out curr_rule_tags_ids);
						int choosen_tag_id = -1;
						bool ok_err_flag = false;
						string m_msg = "";
						string m_msg_pref = "";

						RCFormTag tag_temp = null;
						// The first rule tag, in rule order, whose OKUD equals key_okud wins;
						// tag_temp then holds it and is later passed to the notifiers.
						if(curr_rule_tags_ids.Count() > 0)
						{
							for(int j = 0; j < curr_rule_tags_ids.Count; j++)
							{
								tag_temp = all_f_tags_col.get_tag_by_id(curr_rule_tags_ids[j]);
								if(tag_temp.get_okud() == key_okud)
								{
									choosen_tag_id = curr_rule_tags_ids[j];
									break;
								}
							}

							if(choosen_tag_id < 0)
							{
								ok_err_flag = true;
								m_msg = "Среди тэгов-форм, заданных в процедуре нет формы с ОКУД=" + key_okud + " из квитанции\r\n";
								m_msg += "Входной файл: " + ins[i];
								m_msg_pref = "не совпадение по коду по ОКУД, заданных в процедуре и квитанции";
							}
						}
						else
						{
							// смотрим все заданые в системе тэги-формы
							tag_temp = all_f_tags_col.get_tag_by_okud(key_okud);
							// No tag with this OKUD anywhere is handled like a rule-tag mismatch,
							// with a hint to add the form.
							if(tag_temp != null)
							{
								choosen_tag_id = tag_temp.get_id();
							}
							else
							{
								// нет такой формы вообще
								ok_err_flag = true;
								m_msg = "Среди тэгов-форм системы нет формы с ОКУД=" + key_okud + " из квитанции\r\n";
								m_msg += "Входной файл: " + ins[i] + "\r\n";
								m_msg += "Следует добавить данную форму (окно \"настройки\")";

								m_msg_pref = "код формы по ОКУД из квитанции не найден в системе";
							}
						}

						// The same backup rule as for parse errors applies: skip the file, or stop
						// the run with res false.
						if(ok_err_flag)
						{
							REventRuleFileError e = new REventRuleFileError(f_recvr, context, m_msg, ins[i]);
							e.set_postfix(m_msg_pref);
							e.log();

							// касательно квитанций - неттолько полностью правильное надо обрабатывать
							if(context.get_rule_use_file_backup())
							{
								res = true;
								continue;
							}
							else
							{
								res = false;
								context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, m_msg);
								break;
							}
						}

						// вставляем в БД если все нормально
						int key_type_year = Int16.Parse(key_date.Substring(0, 4));
						int key_type_month = Int16.Parse(key_date.Substring(4, 2));
						int key_type_day = Int16.Parse(key_date.Substring(6, 2));

						DateTime key_type_date = new DateTime(key_type_year, key_type_month, key_type_day, 12, 0, 0, 0, DateTimeKind.Local);

						string str_doc_req = "";
						// Example label: IES2, G kind and OKUD 0342890 give "ИЭС2 на  G-0342890",
						// with two spaces because both parts add one.
						if(doc_type == EDocType.DOC_TYPE_KLICO_IES1)
							str_doc_req = "ИЭС1 на ";
						if(doc_type == EDocType.DOC_TYPE_KLICO_IES2)
							str_doc_req = "ИЭС2 на ";

						if(key_type == EDocKeyType.KEY_DOC_KLIKO_G_REP_DAILY)
							str_doc_req += " G-";
						if(key_type == EDocKeyType.KEY_DOC_KLIKO_K_REP_DAILY)
							str_doc_req += " K-";
						str_doc_req += key_okud;

						// s_files
						string sql_cmd = "INSERT INTO s_files(file_id, dt_create, f_short_name, f_path, doc_date, str_doc_req," +
							"doc_internal_type, tag_id, str_proc_res, proc_status, s_rule_id," +
							"s_rule_str_name, io_type) " +
							"VALUES (" + file_id.ToString() +
							"," + sql_utils.DateTime_ToSqlDateTimeStr(file_dt, true) +
							",:param01" +
							",:param02" +
							"," + sql_utils.DateTime_ToSqlDateTimeStr(key_type_date, true) +
							",:param04" +
							",  " + ((int)doc_type).ToString() +
							"," + choosen_tag_id.ToString() +
							",NULL" +
							"," + ((uint)result_proc).ToString() +
							"," + context.get_curr_rule_id().ToString() +
							",:param03" +
							"," + ((int)EDocIOType.DOC_IN).ToString() + ")";

						// The value array holds short name, path, rule name and label, matching
						// :param01 to :param04 in that order, which is why :param04 sits before
						// :param03 in the column list.
						db_con.do_command_query_par(sql_cmd, new string[] { file_short_name, file_path,
							context.get_curr_rule_name(), str_doc_req }, true);

						// s_files_ext - запись в квитанции
						sql_cmd = "INSERT INTO s_files_ext(file_id, body_long, body_short) VALUES (" +
							file_id.ToString() +
							", :param01, :param02)";
						// s_files_ext shares the new file_id and stores both receipt bodies.
						db_con.do_command_query_par(sql_cmd, new string[] { body_long, body_short }, true);

						// ищем документ, по типу документа, по отчетной дате и по okudу
						// выставляем статус докуменут на нем и делаем инж. внутр. связь
						NpgsqlDataReader db_reader = null;
						// Outgoing documents are matched by key type in key_tp, report date in
						// str_par1 and OKUD in str_par2; there may be none, one or several.
						db_con.do_exec_query("SELECT file_id "
							+ "  FROM s_files_keys "
							+ "WHERE  key_tp = " + ((int)key_type).ToString() +
							" AND  str_par1 = '" + key_date.Replace("'", "''") + "'" +
							" AND   str_par2 = '" + key_okud.Replace("'", "''") + "'",
							out db_reader, true);
						List<int> ext_dok_files_s_f_id = new List<int>();
						// All ids are read and the reader closed before the loop, because each
						// iteration runs further commands on the same connection.
						while(db_reader.Read())
						{
							ext_dok_files_s_f_id.Add((int)db_reader["file_id"]);
						}
						db_reader.Close();

						for(int idk_t1 = 0; idk_t1 < ext_dok_files_s_f_id.Count; idk_t1++)
						{
							int s_f_id_t1 = ext_dok_files_s_f_id[idk_t1];

							// старые ссылки убиваются
							// должно быть выполнено независимо -если новый входной обновить статусы и ссыку на входной
							// файл
							// может в процессе будут дозагрузки квитанции - значит во входные файлы будет меняться
							db_con.do_command_query("DELETE FROM s_files_inout " +
								"WHERE file_id_in = " + file_id.ToString() +
								" AND file_id_out = " + s_f_id_t1.ToString(), true);

							// Deleting before inserting keeps a single s_files_inout row per
							// outgoing/incoming pair.
							db_con.do_command_query("INSERT INTO s_files_inout(file_id_out, file_id_in) VALUES (" +
								s_f_id_t1.ToString() + "," + file_id.ToString() + ")", true);

							// выставляем исходящему статус в случае есть хоть одна квитанция
							db_con.do_exec_query("SELECT proc_status FROM s_files WHERE file_id =" +
								s_f_id_t1.ToString(), out db_reader, true);
							// The status is ORed into the stored value, so flags from several
							// receipts on one outgoing file build up and none is cleared.
							if(db_reader.Read())
							{
								uint curr_stat = (uint)(int)db_reader["proc_status"];
								curr_stat |= result_proc;
								// The reader is closed before the UPDATE so that no reader is open
								// on the connection when the command runs.
								db_reader.Close();
								db_con.do_command_query("UPDATE s_files SET proc_status = " + curr_stat.ToString()
									+ " WHERE file_id = " + s_f_id_t1.ToString(), true);
							}
							else
								db_reader.Close();
						}

						// создаем событие с тэгом формы и номером документа
						REventOp ev = new REventOp(context, this, REventOp.EOpEvenType.Op1on1);
						// The step number is the file's index in the input list.
						ev.set_step_num(i);
						ev.set_tag_form_id(choosen_tag_id);
						ev.log();

						// создаем событие с телом квитанции
						string notice_txt = "Получена квитанция " + str_doc_req
							+ " с отчетной датой " + key_type_date.Date.ToShortDateString()
							+ ", результат: "
							+ CEDocProcStatus.get_str_long_val(result_proc);

						string notice_txt_long = notice_txt + "\r\n";
						notice_txt_long += "Полный текст квитанции:\r\n";
						notice_txt_long += body_long;

						// The short notice holds the label, date and decoded result, and the long
						// notice adds the full body_long.
						REventContext ev2 = new REventContext(context, notice_txt, notice_txt_long);
						ev2.set_tag_form_id(choosen_tag_id);
						ev2.log();


						// The SMTP notifier configuration is loaded again from the database for
						// every file.
						RCSmtpNoterConfig curr_conf = new RCLocalDbConfig(db_con).get_current_smtp_noter_config();

						// как отправка формы происходит асинхронно, то у нас проблема в том, что
						// письмо еще не должно было отправлено
						// а надо информацию всунуть в письмо - делаем дополнительный листенер
						// в попытке выйти на общий алгоритм разбора квитанций (типа проверка: неготовность файлов+
						// дополнительные разборы)
						// анализ неготовности разбора квитанции вынесен вовне(?) во всяком случае временно
						RCfData f_data = context.get_f_data();
						// A document type other than IES1 or IES2 leaves NOTIFY_TYPE_NO_VALUE, and
						// neither send branch runs for it.
						RCNotifyType n_type = RCNotifyType.NOTIFY_TYPE_NO_VALUE;
						if(doc_type == EDocType.DOC_TYPE_KLICO_IES1)
							n_type = RCNotifyType.NOTIFY_TYPE_ERR_IES1;
						if(doc_type == EDocType.DOC_TYPE_KLICO_IES2)
							n_type = RCNotifyType.NOTIFY_TYPE_ERR_IES2;

						List<RCNotify> notifyes = null;
						// Notifiers are looked up for this type and the chosen tag, and each is
						// cast to the class that matches n_type before sending.
						f_data.get_active_notificators(out notifyes, n_type, tag_temp);
						for(int t = 0; t < notifyes.Count; t++)
						{
							// если ИЭС1 - то все еще норм
							if(n_type == RCNotifyType.NOTIFY_TYPE_ERR_IES1)
								(notifyes[t] as RCNotifyErrIES1).try_send_notify(context, tag_temp,
									curr_conf, str_doc_req, key_type_date, result_proc, body_long, body_short);
							// если ИЭС2, то квитанция "результат подготовки к выгрузке не успешен"
							// а так тоже самое
							if(n_type == RCNotifyType.NOTIFY_TYPE_ERR_IES2)
								(notifyes[t] as RCNotifyErrIES2).try_send_notify(context, tag_temp,
									curr_conf, str_doc_req, key_type_date, result_proc, body_long, body_short);
						}

						// сигнал о том, что процессом на входных файлах может завершиться
						// не важно, почему
						db_con.get_seq_and_incr("files_state_seq", true);

						// если надо - удаляем входной файл
						if(flag_in_files_removed)
						{
							// In backup mode the recoverer performs the delete; otherwise the file
							// is removed directly. Either way a deletion event tagged with the
							// form is logged.
							if(context.get_rule_use_file_backup())
								f_recvr.make_safe_delete(ins[i]);
							else
								File.Delete(ins[i]);

							REventFileDel ev_del = new REventFileDel(ins[i], context);
							ev_del.set_tag_form_id(choosen_tag_id);
							ev_del.log();
						}

						// Only files that went through every step reach this statistic.
						s_proc.add_result_stat(ins[i]);
					}
				}
				catch(System.SystemException inp_ex)
				{
					// Any SystemException thrown while processing ends the loop; files not yet
					// reached are left as they are, and the message goes both to the recoverer and
					// to the context.
					RexBaseException rex_ltmp = new RexBaseException(inp_ex);

					res = false;
					f_recvr.set_input_rule_files_reason_text(inp_ex.Message);
					context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, inp_ex.Message);
				}
			}
			else// вообще - ошибка
			{
				// With no input files, a process-blocking operation fails with NO_NEW_OP so that
				// later steps do not run; otherwise the run counts as successful.
				if(flag_may_block_process)// не будем мешать обработкам выше - если процесс может останавливать
				{
					res = false;
					context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_NO_NEW_OP);
				}
				else
					res = true;
			}
			// в любом случае - эта процедура выполнена - завершаем ее
			s_proc.end_op();
			// res is true only if the last file processed succeeded or was skipped under backup
			// mode.
			return res;
		}
	}
}
