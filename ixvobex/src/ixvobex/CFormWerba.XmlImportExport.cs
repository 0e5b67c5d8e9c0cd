/*
 * Imports and exports the program's whole configuration as one XML file, and also handles a few
 * smaller form events. Import and export each first check the stored activation key, then move
 * data between the database (through db_conn and RCLocalDbConfig) and an XmlDocument. Export
 * writes version attributes, each settings block, the objects from fdata and the two tag link
 * tables. Import reads those same blocks back by element name, clears the configuration tables and
 * reinserts everything inside one transaction, then resets id sequences. The remaining handlers
 * edit per-form user constants, toggle the notification-address field and initialise a selected
 * signing configuration.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using System.Xml;
using Npgsql;

namespace ixvobex
{
	partial class CFormWerba : Form
	{
		/// <summary>
		/// Import handler: the order is activation check, file choice, version check, user
		/// confirmation, parse of every section into memory, then all database changes inside one
		/// transaction. Parsing ends before any table is touched, so a bad node fails before any
		/// delete runs.
		/// </summary>
		void btn_xml_imp_Click(object sender, EventArgs e)
		{
			// Without a connection there is nowhere to write, so the user is told to configure the
			// database first.
			if (this.db_conn == null) {
				base_utils.ShowErrorMessage(
					"Невозможно выполнить импорт настроек. Сначала настройте содинение с БД. Затем выполните импорт.", "");
				return;
			}

			// str_res carries the summary built at the end of a successful import; it is shown
			// only after the commit.
			string str_res = "";
			bool b_res = false;

			RCLocalDbConfig lconf = new RCLocalDbConfig( db_conn );

			// здесь надо обязательно проверить актуальность ключа активации. !!!!!!!!!!!!!!!
			bool checked_valid = false;
			// Activation rule, shared with the export and form-constants handlers: both EncodedKey
			// and LicensedTo must be non-empty, the key must decode, the CRC computed from
			// LicensedTo must match the table taken from the key, and the current time must be
			// before the decoded expiry. Any failed step leaves checked_valid false.
			RCAuthConfig ainfo = lconf.get_current_auth_config();
			if (ainfo.EncodedKey != "" && ainfo.LicensedTo != "") {
				byte[] ainfo_crc = null;
				byte[] ek_crc_table = null; ;
				DateTime ek_validTillDate = DateTime.MinValue;
				Boolean b_res1 = CRAuthModel.decode_key(ainfo.EncodedKey, out ek_crc_table, out ek_validTillDate);
				if (b_res1) {
					CRAuthModel.my_crc32(ainfo.LicensedTo, out ainfo_crc);
					bool b_res2 = CRAuthModel.compare_crc(ainfo_crc, ek_crc_table);
					if (b_res2 && DateTime.Now < ek_validTillDate) {
						checked_valid = true;
					}
				}
			}
			if (!checked_valid) {
				base_utils.ShowInfoMessage("Требуется активация!", "");
				return;
			}

			// Only .xml files are offered; a cancelled dialog returns without any change.
			OpenFileDialog open_f_dlg = new OpenFileDialog();
			open_f_dlg.Filter = "xml файлы|*.xml";
			open_f_dlg.Title = "Укажите файл для импорта правила";
			XmlDocument doc = new XmlDocument();

			// Load failures such as a missing file or malformed XML are logged and shown here,
			// before anything else happens.
			try {
				if(open_f_dlg.ShowDialog() == DialogResult.OK) {

					doc.Load( open_f_dlg.FileName );
				}
				else {
					// Диалог был отменен;
					return;
				}
			}
			catch(Exception ex) {
				new REvent( ELogLevel.UA_LOG_ERROR, ELogType.UA_LOGT_SYSTEM, ex.Message, "" ).log();
				MessageBox.Show( ex.Message, TrGlobal.GetShortAppName(), MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1 );
				return; // Диалог был отменен;
			}

			// проверяем версию нашего приложения и версию приложения, создавшего файл для импорта
			XmlElement oRoot = doc.DocumentElement;
			// The export handler writes these four attributes as 1, 18, 10 and 47, so files made
			// by this build pass the check without a prompt.
			int n_mj = Int32.Parse(oRoot.Attributes["RMajorV"].Value);
			int n_mn = Int32.Parse(oRoot.Attributes["RMinorV"].Value);
			int n_rs = Int32.Parse(oRoot.Attributes["RRelisV"].Value);
			int n_db = Int32.Parse(oRoot.Attributes["RDbV"].Value);

			// A warning appears when the file is newer than this build. For 1.19.x the first test
			// matches, for 2.0.x the second, and for RDbV 48 the third; 1.18.x with RDbV 47 passes
			// silently. The release number n_rs is shown in the message but not compared.
			if ( (n_mj == 1 && n_mn > 18) || n_mj > 1 || n_db > 47 ) {
				if (!base_utils.ShowUserQuestion(
					String.Format(
					"Внимание, дамп настроек был создан в более поздней версии RCollector ({0}.{1}.{2})\r\n" +
					"Возможна не совместимость по определенным параметрам\r\n" +
					"Обновите версию программы до акуальной\r\n\r\nВсё равно продолжить?", n_mj, n_mn, n_rs ), false ) ) {
					return;
				}
			}
			// Second confirmation, because the steps below delete rules, notifications, tags and
			// signing configurations and reset document-to-form links.
			if ( !base_utils.ShowUserQuestion(
						"Внимание, импортирование настроек перезапишет/удалит все конфигурационные обьекты программы,\r\n"
							+ "такие как правила, формы, уведомления, конфигурации СКЗИ.\r\n"
							+ "После этого их не возможно будет восстановить.\r\n"
							+ "Также будет сброшена привязка всех отправленных/принятых документов к формам отчетности\r\n"
							+ "Вы согласны начать процесс импорта настроек?", false ) ) {
				return;
			}
			// сбросим состояния обьектов в ключе кэширования
			lconf.set_inrules_active_off( false );
			lconf.set_outrules_active_off( false );
			System.Threading.Thread.Sleep( 2000 ); // немного подождем, чтобы все сработали ".. sched" )

			// выполним считывание всех элементов - конфигурационных обьектов
			bool b_transaction_ok = false;
			NpgsqlTransaction trans = null;

			try {
				// The transaction is opened before the first read into lists, and the finally
				// block below ends it in every case.
				trans = db_conn.begin_transaction( false );
				List <RCRule> list_ir = new List <RCRule>();
				List <RCRule> list_or = new List <RCRule>();
				List <RCNotify> list_not = new List <RCNotify>();
				List <cb_workflow.RCWeNotify> list_wenot = new List <cb_workflow.RCWeNotify>();
				List <RCFormTag> list_tags = new List <RCFormTag>();
				List <RCWerbaConf> list_wconfs = new List <RCWerbaConf>();
				List <RCWerbaContact> list_wcontacts = new List <RCWerbaContact>();
				List <RCSignaConf> list_sconfs = new List <RCSignaConf>();
				List <RCSignaContact> list_scontacts = new List <RCSignaContact>();
				RCCryptoConf ccfg = null;
				List<RCCryptoContact> list_ccontacts = new List<RCCryptoContact>();
				List <RCm2m> list_m2m_not_tags = new List <RCm2m>();
				List <RCm2m> list_m2m_in_rules_tags = new List <RCm2m>();

				XmlNode node;
				XmlNodeList ls_parent_nodes;

				// GetElementsByTagName searches the whole document at any depth, so each settings
				// block is taken from the first element with that name. A missing block leaves its
				// variable null, and the matching cached setting is then left as it is.
				ls_parent_nodes = doc.GetElementsByTagName( "NoterConfig" );
				RCSmtpNoterConfig irex_sntr = null;
				if(ls_parent_nodes.Count > 0) {
					node = ls_parent_nodes[0];
					// NoterConfig holds base64 text, matching the export, which writes it with
					// SQLStrTob64. Every other block is passed to its constructor as the element's
					// full OuterXml.
					irex_sntr = new RCSmtpNoterConfig( sql_utils.SQLb64ToStr( node.InnerXml ) );
				}
				ls_parent_nodes = doc.GetElementsByTagName( "RCFnsConfig" );
				RCFnsConfig irex_fns = null;
				if(ls_parent_nodes.Count > 0) {
					node = ls_parent_nodes[0];
					irex_fns = new RCFnsConfig( node.OuterXml );
				}
				ls_parent_nodes = doc.GetElementsByTagName( "RCSmev311Config" );
				RCSmev311Config irex_smev311 = null;
				if(ls_parent_nodes.Count > 0) {
					node = ls_parent_nodes[0];
					irex_smev311 = new RCSmev311Config( node.OuterXml );
				}
				ls_parent_nodes = doc.GetElementsByTagName( "RCAzvConfig" );
				cb_azv.RCAzvConfig irex_azv = null;
				if(ls_parent_nodes.Count > 0) {
					node = ls_parent_nodes[0];
					irex_azv = new cb_azv.RCAzvConfig( node.OuterXml );
				}
				ls_parent_nodes = doc.GetElementsByTagName( "RCFns4512Config" );
				RCFns4512Config irex_fns4512 = null;
				if(ls_parent_nodes.Count > 0) {
					node = ls_parent_nodes[0];
					irex_fns4512 = new RCFns4512Config( node.OuterXml );
				}
				ls_parent_nodes = doc.GetElementsByTagName( "RCSfr2207Config" );
				RCSfr2207Config irex_sfr2207 = null;
				if(ls_parent_nodes.Count > 0) {
					node = ls_parent_nodes[0];
					irex_sfr2207 = new RCSfr2207Config( node.OuterXml );
				}
				ls_parent_nodes = doc.GetElementsByTagName( "RCFts1459Config" );
				RCFts1459Config irex_fts1459 = null;
				if(ls_parent_nodes.Count > 0) {
					node = ls_parent_nodes[0];
					irex_fts1459 = new RCFts1459Config( node.OuterXml );
				}
				ls_parent_nodes = doc.GetElementsByTagName( "RCKycConfig" );
				lkcb_workflow.RCKycConfig irex_kyc = null;
				if(ls_parent_nodes.Count > 0) {
					node = ls_parent_nodes[0];
					irex_kyc = new lkcb_workflow.RCKycConfig( node.OuterXml );
				}
				ls_parent_nodes = doc.GetElementsByTagName( "RC4936Config" );
				RC4936Config irex_4936 = null;
				if(ls_parent_nodes.Count > 0) {
					node = ls_parent_nodes[0];
					irex_4936 = new RC4936Config( node.OuterXml );
				}
				ls_parent_nodes = doc.GetElementsByTagName( "RCSvkRFoivConfig" );
				epvv_workflow.RCSvkRFoivConfig iixvobex_foiv = null;
				if(ls_parent_nodes.Count > 0) {
					node = ls_parent_nodes[0];
					iixvobex_foiv = new epvv_workflow.RCSvkRFoivConfig( node.OuterXml );
				}
				ls_parent_nodes = doc.GetElementsByTagName( "RCVbk181Config" );
				cb_workflow.RCVbk181Config irex_vbk181 = null;
				if(ls_parent_nodes.Count > 0) {
					node = ls_parent_nodes[0];
					irex_vbk181 = new cb_workflow.RCVbk181Config( node.OuterXml );
				}

				ls_parent_nodes = doc.GetElementsByTagName( "RCP5AccMapConfig" );
				lkcb_workflow.RCP5AccMapConfig irex_p5_acc_map = null;
				if(ls_parent_nodes.Count > 0) {
					node = ls_parent_nodes[0];
					irex_p5_acc_map = new lkcb_workflow.RCP5AccMapConfig( node.OuterXml );
				}
				// Each list section uses the same pattern: take the first container element and
				// keep only direct children whose name equals the class's xml_class_name. Other
				// child nodes, such as whitespace or comments, are skipped.
				ls_parent_nodes = doc.GetElementsByTagName( "InRules" ); // вот это логика ниже написана правильно...
				if(ls_parent_nodes.Count > 0) {
					node = ls_parent_nodes[0];
					for(int j1 = 0; j1 < node.ChildNodes.Count; ++j1) {
						if(node.ChildNodes[j1].Name == RCRule.xml_class_name) {
							list_ir.Add( new RCRule( node.ChildNodes[j1] ) );
						}
					}
				}
				ls_parent_nodes = doc.GetElementsByTagName( "OutRules" );
				if(ls_parent_nodes.Count > 0) {
					node = ls_parent_nodes[0];
					for(int j1 = 0; j1 < node.ChildNodes.Count; ++j1) {
						if(node.ChildNodes[j1].Name == RCRule.xml_class_name) {
							list_or.Add( new RCRule( node.ChildNodes[j1] ) );
						}
					}
				}
				ls_parent_nodes = doc.GetElementsByTagName( "Notifications" );
				if(ls_parent_nodes.Count > 0) {
					node = ls_parent_nodes[0];
					for(int j1 = 0; j1 < node.ChildNodes.Count; ++j1) {
						if(node.ChildNodes[j1].Name == RCNotify.xml_class_name) {
							// A notification is first created as the right subtype from its
							// numeric not_type attribute, then filled from the node. A missing
							// not_type attribute makes the whole import fail inside the try.
							RCNotify nt_new = RCNotify.create( (RCNotifyType)Int32.Parse( node.ChildNodes[j1].Attributes["not_type"].Value ), null, null, "" );
							nt_new.read_from_node( node.ChildNodes[j1] );
							list_not.Add( nt_new );
						}
					}
				}
				ls_parent_nodes = doc.GetElementsByTagName( "WeNotifications" );
				if(ls_parent_nodes.Count > 0) {
					node = ls_parent_nodes[0];
					for(int j1 = 0; j1 < node.ChildNodes.Count; ++j1) {
						if(node.ChildNodes[j1].Name == cb_workflow.RCWeNotify.xml_class_name) {
							// Same two-step pattern for the second notification kind, using its
							// own type enum.
							cb_workflow.RCWeNotify nt_new = cb_workflow.RCWeNotify.create( (cb_workflow.EnWeType)Int32.Parse( node.ChildNodes[j1].Attributes["not_type"].Value ), null );
							nt_new.read_from_node( node.ChildNodes[j1] );
							list_wenot.Add( nt_new );
						}
					}
				}
				ls_parent_nodes = doc.GetElementsByTagName( "FormTags" );
				if(ls_parent_nodes.Count > 0) {
					node = ls_parent_nodes[0];
					for(int j1 = 0; j1 < node.ChildNodes.Count; ++j1) {
						if(node.ChildNodes[j1].Name == RCFormTag.xml_class_name) {
							list_tags.Add( new RCFormTag( node.ChildNodes[j1] ) );
						}
					}
				}
				ls_parent_nodes = doc.GetElementsByTagName( "SignaContacts" );
				if(ls_parent_nodes.Count > 0) {
					node = ls_parent_nodes[0];
					for(int j1 = 0; j1 < node.ChildNodes.Count; ++j1) {
						if(node.ChildNodes[j1].Name == RCSignaContact.xml_class_name) {
							list_scontacts.Add( new RCSignaContact( node.ChildNodes[j1] ) );
						}
					}
				}
				ls_parent_nodes = doc.GetElementsByTagName( "WerbaContacts" );
				if(ls_parent_nodes.Count > 0) {
					node = ls_parent_nodes[0];
					for(int j1 = 0; j1 < node.ChildNodes.Count; ++j1) {
						if(node.ChildNodes[j1].Name == RCWerbaContact.xml_class_name) {
							list_wcontacts.Add( new RCWerbaContact( node.ChildNodes[j1] ) );
						}
					}
				}
				ls_parent_nodes = doc.GetElementsByTagName( "CryptoContacts" );
				if(ls_parent_nodes.Count > 0) {
					node = ls_parent_nodes[0];
					for(int j1 = 0; j1 < node.ChildNodes.Count; ++j1) {
						if(node.ChildNodes[j1].Name == RCCryptoContact.xml_class_name) {
							list_ccontacts.Add( new RCCryptoContact( node.ChildNodes[j1] ) );
						}
					}
				}

				ls_parent_nodes = doc.GetElementsByTagName( "WerbaConfs" );
				if(ls_parent_nodes.Count > 0) {
					node = ls_parent_nodes[0];
					for(int j1 = 0; j1 < node.ChildNodes.Count; ++j1) {
						if(node.ChildNodes[j1].Name == RCWerbaConf.xml_class_name) {
							list_wconfs.Add( new RCWerbaConf( node.ChildNodes[j1] ) );
						}
					}
				}
				ls_parent_nodes = doc.GetElementsByTagName( "SignaConfs" );
				if(ls_parent_nodes.Count > 0) {
					node = ls_parent_nodes[0];
					for(int j1 = 0; j1 < node.ChildNodes.Count; ++j1) {
						if(node.ChildNodes[j1].Name == RCSignaConf.xml_class_name) {
							list_sconfs.Add( new RCSignaConf( node.ChildNodes[j1] ) );
						}
					}
				}
				ls_parent_nodes = doc.GetElementsByTagName( "CryptoConfs" );
				if (ls_parent_nodes.Count > 0) {
					node = ls_parent_nodes[0];
					for (int j1 = 0; j1 < node.ChildNodes.Count; ++j1) {
						// Only one crypto configuration is kept: if the section has several
						// children, each one overwrites ccfg and the last one wins.
						if (node.ChildNodes[j1].Name == RCCryptoConf.xml_class_name) {
							ccfg = new RCCryptoConf(node.ChildNodes[j1]);
						}
					}
				}
				ls_parent_nodes = doc.GetElementsByTagName( "M2M_RulesTags" );
				if(ls_parent_nodes.Count > 0) {
					node = ls_parent_nodes[0];
					for(int j1 = 0; j1 < node.ChildNodes.Count; ++j1) {
						// Link rows are matched by the literal name RCm2m rather than by a class
						// constant.
						if(node.ChildNodes[j1].Name == "RCm2m") {
							list_m2m_in_rules_tags.Add( new RCm2m( node.ChildNodes[j1] ) );
						}
					}
				}
				ls_parent_nodes = doc.GetElementsByTagName( "M2M_NotificationTags" );
				if(ls_parent_nodes.Count > 0) {
					node = ls_parent_nodes[0];
					for(int j1 = 0; j1 < node.ChildNodes.Count; ++j1) {
						if(node.ChildNodes[j1].Name == "RCm2m") {
							list_m2m_not_tags.Add( new RCm2m( node.ChildNodes[j1] ) );
						}
					}
				}

				// ВАЖНО! для целостности и если в custom_schema потребуется добавить данные в s_rules, то данная очистка таблиц надо по идее не в транз.
				db_conn.do_command_query( "UPDATE s_events SET tag_id = NULL" );
				db_conn.do_command_query( "UPDATE s_files SET tag_id = -1" );
				db_conn.do_command_query( "DELETE FROM s_notifications_tags" );
				db_conn.do_command_query( "DELETE FROM s_rules_sched_stat" );
				db_conn.do_command_query( "DELETE FROM s_rules_tags" );
				db_conn.do_command_query( "DELETE FROM s_notifications" );
				db_conn.do_command_query( "DELETE FROM s_we_notifications" );
				db_conn.do_command_query( "DELETE FROM s_rules" );
				db_conn.do_command_query( "DELETE FROM s_tags" );
				db_conn.do_command_query( "DELETE FROM s_wcontacts" );
				db_conn.do_command_query( "DELETE FROM s_wconfs" );
				db_conn.do_command_query( "DELETE FROM s_rules_indexes" );
				// Inserts go in dependency order: configurations first, then contacts, rules,
				// notifications and tags, and last the link rows that refer to rule, notification
				// and tag ids.
				for (int j1 = 0; j1 < list_wconfs.Count; ++j1) {
					list_wconfs[j1].save_to_db_import( db_conn );
				}
				for (int j1 = 0; j1 < list_sconfs.Count; ++j1) {
					list_sconfs[j1].save_to_db_import( db_conn );
				}
				if (ccfg != null) {
					ccfg.save_to_db_import(db_conn);
				}
				for (int j1 = 0; j1 < list_wcontacts.Count; ++j1) {
					list_wcontacts[j1].save_to_db_import( db_conn );
				}
				for (int j1 = 0; j1 < list_scontacts.Count; ++j1) {
					list_scontacts[j1].save_to_db_import( db_conn );
				}
				for (int j1 = 0; j1 < list_ccontacts.Count; ++j1) {
					list_ccontacts[j1].save_to_db_import(db_conn);
				}
				for (int j1 = 0; j1 < list_ir.Count; ++j1) {
					list_ir[j1].save_to_db_import( db_conn );
				}
				for (int j1 = 0; j1 < list_or.Count; ++j1) {
					list_or[j1].save_to_db_import( db_conn );
				}
				for (int j1 = 0; j1 < list_not.Count; ++j1) {
					list_not[j1].save_to_db_import( db_conn );
				}

				for (int j1 = 0; j1 < list_wenot.Count; ++j1) {
					list_wenot[j1].save_to_db_import( db_conn );
				}
				for (int j1 = 0; j1 < list_tags.Count; ++j1) {
					list_tags[j1].save_to_db_import( db_conn );
				}
				for (int j1 = 0; j1 < list_m2m_in_rules_tags.Count; ++j1) {
					// Link rows go through save_to_db, while every other object type uses
					// save_to_db_import.
					list_m2m_in_rules_tags[j1].save_to_db( db_conn );
				}
				for (int j1 = 0; j1 < list_m2m_not_tags.Count; ++j1) {
					list_m2m_not_tags[j1].save_to_db( db_conn );
				}
				// update last sequence id  !!!!!!!!!
				long n_max_val = db_conn.do_scalar_query( "SELECT max( wconf_id )::bigint as v1 FROM s_wconfs" );
				db_conn.set_seq_val( "s_wconfs_wconf_id_seq", n_max_val + 1 );
				n_max_val = db_conn.do_scalar_query( "SELECT max( wcontact_id )::bigint as v1 FROM s_wcontacts" );
				db_conn.set_seq_val( "s_wcontacts_wcontact_id_seq", n_max_val + 1 );
				n_max_val = db_conn.do_scalar_query( "SELECT max( rule_id )::bigint as v1 FROM s_rules" );
				db_conn.set_seq_val( "s_rules_rule_id_seq", n_max_val + 1 );

				// max( max(table1.column1), max(table2.column1) ) не работает - нужен src на ex
				n_max_val = db_conn.do_scalar_query( "select max( v1 )::bigint from ( "
					+ "SELECT s_notifications.not_id as v1 FROM s_notifications "
					+ "UNION "
					+ "select s_tags.tag_id as v1 " +
						" from s_tags ) as wqerwer" );
				long n_max_val1 = db_conn.do_scalar_query( "SELECT max( not_id )::bigint as v1 FROM s_we_notifications" );
				if (n_max_val1 > n_max_val) {
					n_max_val = n_max_val1;
				}
				db_conn.set_seq_val( "s_tags_tag_id_seq", n_max_val + 1 );

				// поставим 1 в seq для счетчиков состояний объектов
				db_conn.get_seq_and_incr( "s_wcontacts_state_seq" );
				db_conn.get_seq_and_incr( "s_in_rules_state_seq" );
				db_conn.get_seq_and_incr( "s_out_rules_state_seq" );
				db_conn.get_seq_and_incr( "s_forms_state_seq" );
				db_conn.get_seq_and_incr( "s_notifications_state_seq" );

				// Save new NoterConfig to cache
				if(irex_sntr != null) {
					lconf.set_new_smtp_noter_config( irex_sntr );
				}
				// Save new fns 311440 conf to cache  - сам пакет может быть и не передан, если вручную убрана галка в форме настроек ПБ
				if(irex_fns != null) {
					// fns_pb_settings is always reassigned: it is built from the imported block
					// when the file has one, otherwise it is a default FnsDocPb1.
					lconf.set_new_fns311440_config( irex_fns );
					fns_pb_settings = new FnsDocPb1( irex_fns.pb_settings );
				}
				else {
					fns_pb_settings = new FnsDocPb1();
				}
				if (irex_smev311 != null) {
					lconf.set_new_smev_311_config(irex_smev311);
				}
				if (irex_azv != null) {
					lconf.set_new_azv_config(irex_azv);
				}
				if (irex_sfr2207 != null) {
					lconf.set_new_sfr2207_config( irex_sfr2207 );
				}
				if (irex_fns4512 != null) {
					lconf.set_new_fns4512_config( irex_fns4512 );
				}
				if(irex_fts1459 != null) {
					lconf.set_new_fts1459_config( irex_fts1459 );
				}
				if(irex_kyc != null) {
					lconf.set_new_kyc_config( irex_kyc );
				}
				if (irex_4936 != null) {
					lconf.set_new_4936_config( irex_4936 );
				}
				if ( iixvobex_foiv != null ) {
					lconf.set_new_svk_foiv_config( iixvobex_foiv );
				}
				if(irex_p5_acc_map != null) {
					// The p5 account map is the only block stored with an extra argument, here
					// false.
					lconf.set_new_p5_acc_map_config( irex_p5_acc_map, false );
				}
				if(irex_vbk181 != null) {
					lconf.set_new_vbk181_config( irex_vbk181 );
				}
				// Records the time the imported configuration was applied in s_options, under the
				// opt_rdata_config_last_applied id.
				db_conn.do_command_query( "UPDATE s_options SET opt_val=" + sql_utils.DateTime_ToSqlDateTimeStr( DateTime.Now, true )
					+ " WHERE opt_id=" + ((int)EOptInfo.opt_rdata_config_last_applied).ToString() );

				// The flag is set once every database step has succeeded, so the finally block
				// commits; any exception before this line leaves it false and causes a rollback.
				b_transaction_ok = true;

				// The summary adds werba and signa contacts together, signa and werba
				// configurations together, and inbound and outbound rules together.
				long n_cont_count = list_wcontacts.Count() + list_scontacts.Count();
				long n_conf_count = list_sconfs.Count() + list_wconfs.Count();
				long n_rules_count = list_ir.Count() + list_or.Count();
				str_res = "Настройки импортированы: правил-" + n_rules_count.ToString() + ", контактов СКЗИ-" + n_cont_count.ToString() + ", конфигураций СКЗИ-" + n_conf_count.ToString();
				new REvent( ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_SYSTEM, str_res, "" ).log();
			}
			catch (RexBaseException ex) {
				// Errors of the program's own exception type are only shown with their long
				// message; other exceptions are also logged.
				MessageBox.Show( ex.get_long_message(), TrGlobal.GetShortAppName(), MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1 );
			}
			catch (Exception ex) {
				new REvent( ELogLevel.UA_LOG_ERROR, ELogType.UA_LOGT_SYSTEM, ex.Message, "" ).log();
				MessageBox.Show( ex.Message, TrGlobal.GetShortAppName(), MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1 );
			}
			finally {
				// trans stays null if begin_transaction itself threw, so there is then nothing to
				// commit or roll back.
				if (trans != null) {
					// зафиксируем/откатим результат
					if(b_transaction_ok) {
						trans.Commit();
					}
					else {
						trans.Rollback();
					}
				}

			}
			if (b_transaction_ok) {
				base_utils.ShowInfoMessage(str_res,"");

				// закрываться с сообщением не будем - это на выполнении которого все мы считаем отчет о сдаче
				silent_close = true;
				Close();
			}
		}


		/// <summary>
		/// Export handler: after the same connection and activation checks it builds a fresh XML
		/// document, adds version attributes, settings blocks, fdata's objects and the two link
		/// tables, and saves it to the chosen file. Nothing is written if the dialog is cancelled.
		/// </summary>
		void btn_xml_exp_Click(object sender, EventArgs e)
		{
			if (this.db_conn == null) {
				base_utils.ShowErrorMessage(
					"Нет соединения с базой данных!", "");
				return;
			}

			bool checked_valid = false;

			RCLocalDbConfig lconf = new RCLocalDbConfig( db_conn );
			RCAuthConfig ainfo = lconf.get_current_auth_config();
			if (ainfo.EncodedKey != "" && ainfo.LicensedTo != "") {
				byte[] ainfo_crc = null;
				byte[] ek_crc_table = null; ;
				DateTime ek_validTillDate = DateTime.MinValue;
				Boolean b_res1 = CRAuthModel.decode_key(ainfo.EncodedKey, out ek_crc_table, out ek_validTillDate);
				if (b_res1) {
					CRAuthModel.my_crc32(ainfo.LicensedTo, out ainfo_crc);
					bool b_res2 = CRAuthModel.compare_crc(ainfo_crc, ek_crc_table);
					if (b_res2 && DateTime.Now < ek_validTillDate) {
						checked_valid = true;
					}
				}
			}
			if (!checked_valid) {
				base_utils.ShowInfoMessage("Требуется активация!", "");
				return;
			}

			SaveFileDialog save_f_dlg = new SaveFileDialog();
			save_f_dlg.Title = "Задайте имя файла для экспорта настроек";
			// The suggested name is rc_export__ followed by year, month, day, the hour on a
			// 12-hour clock and the minute.
			save_f_dlg.FileName = "rc_export_" + DateTime.Now.ToString( "_yyyyMMdd_hhmm" ) + ".xml";
			save_f_dlg.DefaultExt = "xml";
			save_f_dlg.Filter = "XML files (*.xml)|*.xml";

			if(save_f_dlg.ShowDialog() == DialogResult.OK) {
				XmlDocument doc = new XmlDocument();
				// The declared windows-1251 encoding is used by doc.Save when it writes the file.
				doc.LoadXml( "<?xml version=\"1.0\" encoding=\"windows-1251\"?><OutPostMessage/>" );
				XmlElement oRoot = doc.DocumentElement;
				DateTime dt_msg = DateTime.Now;

				string s_fdt = base_utils.DateTimeToStrDis( dt_msg );
				oRoot.SetAttribute( "CreationDate", s_fdt );
				// These values are the ones the import version check compares against: 1.18 and
				// database version 47.
				oRoot.SetAttribute( "RMajorV", 1.ToString() );
				oRoot.SetAttribute( "RMinorV", 18.ToString() );
				oRoot.SetAttribute( "RRelisV", 10.ToString() );
				oRoot.SetAttribute( "RDbV", 47.ToString() );

				if(File.Exists( save_f_dlg.FileName )) {
					File.Delete( save_f_dlg.FileName );
				}


				XmlElement nd;
				nd = doc.CreateElement( "NoterConfig" );
				// This block is stored as base64 text; import reverses it with SQLb64ToStr. The
				// other settings blocks are added as whole elements that the import passes to each
				// type's constructor.
				nd.InnerXml = sql_utils.SQLStrTob64( lconf.get_current_smtp_noter_config().get_xml(), true );
				oRoot.AppendChild( nd );
				oRoot.AppendChild((XmlElement)lconf.get_current_fns311440_config().get_xml_elem( doc ));
				oRoot.AppendChild((XmlElement)lconf.get_current_smev_311_config(false).get_xml_elem(doc) );
				oRoot.AppendChild( (XmlElement)lconf.get_current_fns4512_config().get_xml_elem( doc ) );
				oRoot.AppendChild( (XmlElement)lconf.get_current_sfr2207_config().get_xml_elem( doc ) );
				oRoot.AppendChild( (XmlElement)lconf.get_current_fts1459_config().get_xml_elem( doc ) );
				oRoot.AppendChild( (XmlElement)lconf.get_current_kyc_config().get_xml_elem( doc ) );
				oRoot.AppendChild( (XmlElement)lconf.get_current_4936_config().get_xml_elem( doc ) );
				oRoot.AppendChild( (XmlElement)lconf.get_current_svk_foiv_config().get_xml_elem( doc ) );
				oRoot.AppendChild( (XmlElement)lconf.get_current_p5_acc_map_config().get_xml_elem( doc ) );
				oRoot.AppendChild((XmlElement)lconf.get_current_azv_config().get_xml_elem(doc));
				oRoot.AppendChild((XmlElement)lconf.get_current_vbk181_config().get_xml_elem(doc));

// объекты экспортируем

				fdata.export_out( doc );

				// теги к уведоман.
				nd = doc.CreateElement( "M2M_NotificationTags" );
				NpgsqlDataReader reader = null;
				// Each s_notifications_tags row becomes one RCm2m element under
				// M2M_NotificationTags, which the import reads into list_m2m_not_tags.
				db_conn.do_exec_query( "SELECT * FROM s_notifications_tags", out reader, true );
				while(reader.Read()) {
					RCm2m m2m = new RCm2m( "s_notifications_tags", "not_id", "tag_id" );
					m2m.load_from_db( reader );
					nd.AppendChild( m2m.export_out( doc ) );
				}
				reader.Close();
				oRoot.AppendChild( nd );
				// теги к правилам
				nd = doc.CreateElement( "M2M_RulesTags" );
				reader = null;
				// Same for s_rules_tags under M2M_RulesTags, using the rule_id and tag_id columns.
				db_conn.do_exec_query( "SELECT * FROM s_rules_tags", out reader, true );
				while(reader.Read()) {
					RCm2m m2m = new RCm2m( "s_rules_tags", "rule_id", "tag_id" );
					m2m.load_from_db( reader );
					nd.AppendChild( m2m.export_out( doc ) );
				}
				reader.Close();
				oRoot.AppendChild( nd );

				// If saving fails, the exception is not caught in this handler.
				doc.Save( save_f_dlg.FileName );
			}
		}

		/// <summary>
		/// Opens the user-constants editor for the form selected in lbFormNames. It needs a
		/// selection, a connection and a valid activation key, checked by the same rule as in
		/// import and export.
		/// </summary>
		void btnFormConstants_Click(object sender, EventArgs e)
		{
			if (lbFormNames.SelectedIndex >= 0) {
				// здесь надо обязательно проверить актуальность ключа активации. !!!!!!!!!!!!!!!
				bool checked_valid = false;
				if (db_conn == null) {
					base_utils.ShowErrorMessage("Нет соединения с БД", "");
					return;
				}
				RCLocalDbConfig lconf = new RCLocalDbConfig(db_conn);
				RCAuthConfig ainfo = lconf.get_current_auth_config();
				if (ainfo.EncodedKey != "" && ainfo.LicensedTo != "") {
					byte[] ainfo_crc = null;
					byte[] ek_crc_table = null; ;
					DateTime ek_validTillDate = DateTime.MinValue;
					Boolean b_res1 = CRAuthModel.decode_key(ainfo.EncodedKey, out ek_crc_table, out ek_validTillDate);
					if (b_res1) {
						CRAuthModel.my_crc32(ainfo.LicensedTo, out ainfo_crc);
						bool b_res2 = CRAuthModel.compare_crc(ainfo_crc, ek_crc_table);
						if (b_res2 && DateTime.Now < ek_validTillDate) {
							checked_valid = true;
						}
					}
				}
				if (!checked_valid) {
					base_utils.ShowInfoMessage("Требуется активация!", "");
					return;
				}

				// The tag is found by the display name of the selected list item, so the list text
				// must match the tag name exactly.
				RCTagCollection tags = fdata.get_form_tags( true );
				string f_name = lbFormNames.Items[lbFormNames.SelectedIndex].ToString();
				RCFormTag tag = new RCFormTag( tags.get_tag_by_name(f_name) );

				if (tag == null)
					return;

				CFormUserConstants f_user_consts = new CFormUserConstants();
				f_user_consts.user_caption = "Пользовательские константы для '" + f_name + "'";
				f_user_consts.add_info = tag.get_add_info();
				// Changes are kept only on OK: the value is set on the in-memory tag and also
				// saved through fdata by the tag's id.
				if (f_user_consts.ShowDialog() == DialogResult.OK) {
					tag.set_add_info( f_user_consts.add_info );
					fdata.save_tag_add_info( tag.get_id(), f_user_consts.add_info );
				}
			}
		}

		/// <summary>
		/// Unchecking both disables the address field and clears it, so no leftover address remains
		/// once the own-address option is off.
		/// </summary>
		void cbUseOwnNotAddr_CheckStateChanged(object sender, EventArgs e)
		{
			if (this.cbUseOwnNotAddr.Checked) {
				this.edtNoteAddrTo.Enabled = true;
			}
			else {
				this.edtNoteAddrTo.Enabled = false;
				this.edtNoteAddrTo.Text = "";
			}
		}

		/// <summary>
		/// Initialises the signing context for the configuration whose id is in
		/// curr_wconf_selected; -1 means nothing is selected.
		/// </summary>
		void MenuItemInit_Click(object sender, EventArgs e)
		{
			if (curr_wconf_selected == -1) {
				return;
			}

			RCSignaConf sconf = fdata.get_sconf_by_id(curr_wconf_selected);
			RCWerbaConf wconf = fdata.get_wconf_by_id(curr_wconf_selected);
			// Only a signing configuration can be initialised. The menu item and its separator are
			// shown for one and hidden otherwise, so the menu follows the last selection it was
			// used with.
			if (sconf != null) {
				try {
					RCSignaContext sgn_ctx = new RCSignaContext();
					string str_out;
					// Only SystemException and its subclasses are caught and shown; str_out is not
					// used.
					sgn_ctx.init_sign(sconf, out str_out);
					base_utils.ShowInfoMessage("СКЗИ \"" + sconf.get_name() + "\" успешно инициализирована!", "");
				}
				catch (SystemException ex) {
					base_utils.ShowErrorMessage(ex.Message, "");
				}
				this.MenuItemInit.Visible = true;
				this.toolStripSeparator1.Visible = true;
			}
			else {
				this.MenuItemInit.Visible = false;
				this.toolStripSeparator1.Visible = false;
			}
		}

		void richTextBox1_TextChanged(object sender, EventArgs e)
		{

		}
	}
}
