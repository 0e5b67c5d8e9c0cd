using System;
using System.Collections.Generic;
using Npgsql;
using ixvobex;

namespace lkcb_workflow
{
	/// <summary>
	/// Мониторинг изменения статусов исходящих сообщений при работе ЛКЦБ в режиме Об.пропускника №5
	/// </summary>
	internal class RCP5TranStatusMonitor
	{
		/// <summary>
		/// Messages under active monitoring, keyed by tr_file_id. Used only from
		/// check_out_status_updated, without locking.
		/// </summary>
		private SortedList<long, RCP5OutMessageInfo> out_messages = new SortedList<long, RCP5OutMessageInfo>();
		
		protected RLocker new_msg_out_ids_locker = new RLocker("new_msg_out_ids");
		private List<long> new_msg_out_ids = new List<long>();
		
		/// <summary>
		/// Устанавливает признак того, что новое исходящее сообщение (первоначальное) содержащее ES-идентификатор
		/// до сих пор не было обработано. Параметр tr_file_id i_id таблицы s_p5_tr_files.
		/// </summary>
		/// <param name="tr_file_id"></param>
		public void signal_new_msg_out(long tr_file_id)
		{
			// Signals may come from other threads. The list is guarded and holds no duplicates.
			lock (new_msg_out_ids_locker)
			{
				if (!new_msg_out_ids.Contains(tr_file_id))
					new_msg_out_ids.Add(tr_file_id);
			}
		}
		
		private static string sql_str(string val)
		{
			// Doubles single quotes so a value can sit inside a SQL string literal. Null becomes
			// "".
			return val == null ? "" : val.Replace("'", "''");
		}
		
		protected long get_tr_file_id_by_st_guid_id(string guid, PsDb db_conn)
		{
			
			long tr_file_id = -1;
			
			NpgsqlDataReader myDataReader = null;
			// Only the listed transaction types count. If several rows match, the last one read
			// wins. -1 means none matched.
			db_conn.do_exec_query("SELECT tr_file_id, tran_type FROM s_p5_tr_files WHERE tr_file_guid='" + sql_str(guid) + "'", out myDataReader, true, true);
			while (myDataReader.Read())
			{
				int f_tm = (int)myDataReader["tran_type"];
				if (f_tm == 1001 || f_tm == 3002 || f_tm == 2002 || f_tm == 4002 || f_tm == 5002 ||
				    f_tm == 6002)
				{
					tr_file_id = (int)myDataReader["tr_file_id"];
				}
			}
			myDataReader.Close();
			
			return tr_file_id;
		}
		
		/// <summary>
		/// Проверяет числится ли в обрабатываемых исходящих сообщениях изменения статуса к-л. сообщения
		/// </summary>
		public void check_out_status_updated(PsDb db_conn, out List<RCP5OutMessageInfo> out_rep_msg_data)
		{
			// вывод данных об обработке сообщения
			out_rep_msg_data = new List<RCP5OutMessageInfo>();
			
			//  формируем временный список ID файлов сообщений которые нужно обработать
			List<long> tmp_new_ids_sending = new List<long>();
			
			// The pending ids are copied and cleared under the lock, so signals arriving during
			// processing wait for the next call.
			lock (new_msg_out_ids_locker)
			{
				for (int i = 0; i < new_msg_out_ids.Count; i++)
				{
					tmp_new_ids_sending.Add(new_msg_out_ids[i]);
				}
				new_msg_out_ids.Clear();
			}
			
			
			// Проверяем - может новые сообщения пришли в обработку
			for (int i = 0; i < tmp_new_ids_sending.Count; i++)
			{
				bool flag = true;
				if (out_messages.ContainsKey(tmp_new_ids_sending[i]))
				{
					// такое уже числится как обработанное ранее, но отметим - что сообщение еще не все,
					// возможно документы ЦБ по нему еще не пришли
					out_messages[tmp_new_ids_sending[i]].set_timeout(CEP5WorkflowSettings.get_out_messages_status_check_period());
				}
				else
				{
					// новый пришедший идентификатор
					RCP5OutMessageInfo tmp_mess = RCP5OutMessageInfo.create_from_db(db_conn, tmp_new_ids_sending[i]);
					if (tmp_mess != null)
					{
						// разрешаем получение документов ЦБ по такой транзакции в приоритетной очереди.
						tmp_mess.set_timeout(CEP5WorkflowSettings.get_out_messages_status_check_period());
						out_messages[tmp_new_ids_sending[i]] = tmp_mess;
					}
					else flag = false;
				}
					
				// Set for both new and already known messages, but only when a message object
				// exists.
				if (flag) // документ был найден
				{
					// взводим признак что документ может быть оправлен в доставщик
					out_messages[tmp_new_ids_sending[i]].set_ready_for_notify();
				}
			}
			
			
			// 1.обработка изменений статусов
			List<long> l_tr_ids;
			List<string> l_guid_tran_changed;
			List<int> l_indexes;
			
			get_rc_tran_out_changes(db_conn, out l_tr_ids, out l_guid_tran_changed, out l_indexes);
			for (int i = 0; i < l_guid_tran_changed.Count; i++)
			{
				long mess_id = get_tr_file_id_by_st_guid_id(l_guid_tran_changed[i], db_conn);
				// Even an unmatched change is confirmed, so that it is not picked up again on
				// every pass.
				if (mess_id == -1) // ISS_CONSISTENCE!!!! Такого быть не должно - ERR
				{
					set_change_status_confirmed(db_conn, l_guid_tran_changed[i], l_indexes[i]);
					continue;
				}
				
				// новый пришедший идентификатор
				bool flag = true;
				if (!out_messages.ContainsKey(mess_id))
				{
					RCP5OutMessageInfo tmp_mess = RCP5OutMessageInfo.create_from_db(db_conn, mess_id);
					if (tmp_mess != null)
						out_messages[mess_id] = tmp_mess;
					else flag = false;
				}
					
				if (flag)
				{
					// взводим признак того что документ может быть оправлен в доставщик,
					// т.е. все статусы до последнего будут перечислены и файлы статусов можно будет выгрузить
					out_messages[mess_id].set_ready_for_notify();
					
					// переносим информацию о новых файлах статусов ответа на транзакцию
					if (!out_messages[mess_id].reflect_update_receipt_info(db_conn))
					{
						// слишком много  проработало и не закончено
						out_messages.Remove(mess_id);
					}
				}
				
				// Confirmation happens after processing. If processing throws, the change is read
				// again next time.
				set_change_status_confirmed(db_conn, l_guid_tran_changed[i], l_indexes[i]);
			}
			
			for (int i = 0; i < l_tr_ids.Count; i++)
			{
				if (!out_messages.ContainsKey(l_tr_ids[i]))
				{
					// задания в оперативном списке обработки нет - попробуем его добавить
					RCP5OutMessageInfo tmp_mess = RCP5OutMessageInfo.create_from_db(db_conn, l_tr_ids[i]);
					if (tmp_mess != null)
						out_messages[l_tr_ids[i]] = tmp_mess;
					else
					{
						// задание в оперативном списке обработки не числится
                        out_messages.Remove(l_tr_ids[i]);
						continue;
					}
				}

                // переносим информацию о новых файлах статусов ответа на транзакцию
                if (!out_messages[l_tr_ids[i]].reflect_update_receipt_info(db_conn))
                {
                    // слишком много работало и не закончено
                    out_messages.Remove(l_tr_ids[i]);
                }
			}
			
			// отправка сообщений о квитках которые удалось доставить - вообще, это делать нужно последним по очередности
			// внутри прочих задач, так как мы их все не собираем как таковые.
			List<long> l_keys = new List<long>();
			// Keys are copied first because entries may be removed during the loop.
			for (int i=0; i<out_messages.Keys.Count; i++)
			{
				l_keys.Add(out_messages.Keys[i]);
			}
			
			for (int i = 0; i < l_keys.Count; i++)
			{
				RCP5OutMessageInfo mess_info = out_messages[l_keys[i]];
			
			    // проверяем можно ли начать отправку сообщений доставщику
			    bool flag_max_kvit_req_rise = false;
			    if (mess_info.is_ready_for_notify(out flag_max_kvit_req_rise))
			    {
			    	out_rep_msg_data.Add(mess_info);
			    }
			    
		        // проверка не истек ли результирующий таймаут, в этом случае нужно исключить это
		        // сообщение из мониторинга
		        if (flag_max_kvit_req_rise)
		            out_messages.Remove(l_keys[i]);
			}
			
			
			// 2. Обработка/мониторинг новых загруженных файлов статусов ответа на транзакцию
			// determine what are the transaction who has notificaition about new Receipt files
			List<string> l_guids;
			List<int> l_indices;
			get_receipt_files_out_changes(db_conn, out l_guids, out l_indices);
			for (int i = 0; i < l_guids.Count; i++)
			{
				long tmp_mess_id = get_tr_file_id_by_st_guid_id(l_guids[i], db_conn);
				if (tmp_mess_id > -1)
				{
					bool flag2 = true;
					// A fresh message object is built here each time, separate from the monitored
					// list.
					RCP5OutMessageInfo mess_info = RCP5OutMessageInfo.create_from_db(db_conn, tmp_mess_id);
					if (mess_info != null)
					{
						bool has_new_files_loaded;
						flag2 = mess_info.on_receipts_files_changed(db_conn, out has_new_files_loaded);
						if (has_new_files_loaded && flag2)
						{
							string xxx = mess_info.get_short_es_info;
							if (mess_info.get_send_dt() != DateTime.MinValue)
								xxx = xxx + ", отправленной в ЛКЦБ - " + mess_info.get_send_dt().ToString("dd.MM.yyyy HH:mm");
							
							new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_SYSTEM, "По отчетности " + xxx +
							           " были загружены новые файлы квитков", "").log();
						}
					}
					
					// Confirmed only if file handling succeeded or no message object was made.
					// Otherwise the change is retried.
					if (flag2)
						set_receipt_files_change_status_confirmed(db_conn, l_guids[i], l_indices[i]);
				}
			}
		}

		

		/// ПРИЗНАК ИЗМЕНЕНИЯ СТАТУСА ИСХ. ТРАНЗАКЦИИ
		///
		
		private void get_rc_tran_out_changes(PsDb db_conn, out List<long> tr_file_ids, out List<string> st_guids_changed, out List<int> indexes)
		{
			tr_file_ids = new List<long>();
			
			st_guids_changed = new List<string>();
			indexes = new List<int>();

			
			NpgsqlDataReader myDataReader = null;
			
			// Messages queued for sending that have no transport guid or status yet.
			db_conn.do_exec_query("SELECT tr_file_id FROM s_p5_tr_files WHERE (rc_tr_out_request_id IS NOT NULL) AND "+
			                     "  tr_last_status IS NULL AND tr_file_guid IS NULL ", out myDataReader, true, true);
			while (myDataReader.Read())
			{
				tr_file_ids.Add((int)myDataReader["tr_file_id"]);
			}
			myDataReader.Close();
			
			// исходящие
			db_conn.do_exec_query("SELECT guid,tran_status_ind FROM tr_msg_out WHERE tran_status_ind <> tran_status_ind_rc", out myDataReader, true, true);
			while (myDataReader.Read())
			{
				st_guids_changed.Add(myDataReader["guid"] as string);
				indexes.Add((short)myDataReader["tran_status_ind"]);
			}
			myDataReader.Close();
		}
		
		// квиток искроние считан и сделана соответствующая запись в журнал обработанных квитков
		// теперь будем уничтожать квиток с носителя назначения
		private void set_receipt_files_change_status_confirmed(PsDb db_conn, string st_rep_files_guids, int st_rep_files_guids_indexes)
		{
			db_conn.do_command_query("UPDATE tr_msg_out SET tran_status_files_ind_rc = " + st_rep_files_guids_indexes + " WHERE guid='" + sql_str(st_rep_files_guids) + "'", true, true);
		}
		
		private void get_receipt_files_out_changes(PsDb db_conn, out List<string> st_rep_files_guids, out List<int> st_rep_files_guids_indexes)
        {
        	st_rep_files_guids = new List<string>();
			st_rep_files_guids_indexes = new List<int>();
        	
            NpgsqlDataReader myDataReader = null;
            db_conn.do_exec_query("SELECT guid, tran_status_files_ind FROM tr_msg_out WHERE tran_status_files_ind  <> tran_status_files_ind_rc", out myDataReader, true, true);
            while (myDataReader.Read())
			{
				st_rep_files_guids.Add(myDataReader["guid"] as string);
				st_rep_files_guids_indexes.Add((short)myDataReader["tran_status_files_ind"]);
			}
            myDataReader.Close();

            // Здесь необходимо отфильтровать просто исходящие запросы, которые изменили свой атрибут файлов, но те что на отправку и которые у нас в списке
            for (int i = 0; i < st_rep_files_guids.Count; i++)
            {
                // Keeps only guids that belong to our transport files. i-- after RemoveAt keeps
                // the index on the next item.
                if (db_conn.do_scalar_query("SELECT COUNT(*) FROM s_p5_tr_files WHERE tr_file_guid = '" + sql_str(st_rep_files_guids[i]) + "'",true,true)==0)
                {
                    st_rep_files_guids.RemoveAt(i);
                    st_rep_files_guids_indexes.RemoveAt(i);
                    i--;
                }
            }
        }
		
        private void set_change_status_confirmed(PsDb db_conn, string st_guid_changed, int new_ind)
        {
            // The condition only lets the confirmed index grow, so an older index never rolls it
            // back.
            db_conn.do_command_query("UPDATE tr_msg_out SET tran_status_ind_rc=" + new_ind + " WHERE guid='" + sql_str(st_guid_changed) + "' AND tran_status_ind_rc < " + new_ind,true,true);
        }
		
		
	}
}
