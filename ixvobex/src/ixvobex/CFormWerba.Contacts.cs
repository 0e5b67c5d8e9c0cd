/*
 * Renders and edits the form's lists of PIF tags, form tags and three kinds of configuration
 * (RCWerbaConf, RCSignaConf, RCCryptoConf) with their contacts, and handles the toolbar clicks
 * that create or change them. Data is read from fdata, and every save path follows one order:
 * begin_db_work with db_conn and a db state value, the save call, end_db_work, and try_end_db_work
 * in a finally block. After a clean save the handlers call reload_all_werba, which rebuilds both
 * list views around curr_wconf_selected, the shared id of the selected configuration.
 * internal_reload lets the selection event ignore changes made while a reload recolours the
 * selected row. The file also holds helpers that connect to or create a database, and a visibility
 * toggle for notification delay fields.
 */
namespace ixvobex {
	using System;
	using System.Drawing;
	using System.Collections.Generic;
	using System.Windows.Forms;
	using System.Text.Json;
	using System.Security.Cryptography.X509Certificates;

	internal partial class CFormWerba : System.Windows.Forms.Form {
		#region render
		#region renders reload_all_pifs
		/// <summary>
		/// Refills LbPifs in collection order, so list index i matches get_tag_by_num(i). When
		/// code_sel equals a tag's string id that row is selected and shown in the editors; if
		/// several tags match, the last one stays selected. With the default empty code_sel, or no
		/// match, update_pif_right_part(null) clears and disables the editors.
		/// </summary>
		protected void reload_all_pifs(string code_sel="") {
			RCPifCollection pifs = fdata.get_pifs_collection();
			LbPifs.Items.Clear();
			bool is_updated = false;
			for (int i = 0; i < pifs.get_count(); ++i) {
				RCPifTag pf = pifs.get_tag_by_num(i);
				LbPifs.Items.Add(pf.get_str_id());
				// The empty-string check keeps a tag whose id is empty from being selected by the
				// default argument.
				if ((code_sel != "") && (code_sel == pf.get_str_id())) {
					LbPifs.SelectedIndex = i;
					update_pif_right_part(pf);
					is_updated = true;
				}
			}
			if (!is_updated) {
				update_pif_right_part(null);
			}
		}
		#endregion renders reload_all_pifs
		#region renders update311440_xsd_checks
		/// <summary>
		/// A group is drawn black when at least one of its checkboxes is ticked and gray otherwise;
		/// the 440 group looks at three boxes and the 311 group at two.
		/// </summary>
		protected void update311440_xsd_checks() {
			if (cbCheck440_300_out.Checked || cbCheck440_400_out.Checked || cbCheck440_401_out.Checked) {
				gb440XsdOutCheck.ForeColor = Color.Black;
			}
			else {
				gb440XsdOutCheck.ForeColor = Color.Gray;
			}
			if (cbCheck311_512_out.Checked || cbCheck311_513_out.Checked) {
				gb311XsdOutCheck.ForeColor = Color.Black;
			}
			else {
				gb311XsdOutCheck.ForeColor = Color.Gray;
			}
		}
		#endregion renders update311440_xsd_checks
		#region renders update_pif_right_part
		/// <summary>
		/// A null tag clears and disables the three editors; any other tag enables them and fills
		/// code, alias and destination folder from its getters.
		/// </summary>
		protected void update_pif_right_part(RCPifTag ft) {
			if (ft == null) {
				edtPifAlias.Text = "";
				edtPifCode.Text = "";
				edtPifFolder.Text = "";
				edtPifAlias.Enabled = false;
				edtPifCode.Enabled = false;
				edtPifFolder.Enabled = false;
				return;
			}
			edtPifAlias.Enabled = true;
			edtPifCode.Enabled = true;
			edtPifFolder.Enabled = true;
			edtPifCode.Text = ft.get_str_id();
			edtPifAlias.Text = ft.get_alias();
			edtPifFolder.Text = ft.get_dest_folder();
		}
		#endregion renders update_pif_right_part
		#region renders reload_tags_section
		/// <summary>
		/// Clears the tag details, the periodic group, the period combo and tmp_cal_infos before
		/// refilling, so nothing from an earlier selection stays on screen. id_sel is compared with
		/// each tag's get_id; the default -1 selects no row because the check needs id_sel &gt;= 0.
		/// update_lb_per runs only after the list is filled.
		/// </summary>
		protected void reload_tags_section(int id_sel=-1) {
			RCTagCollection fts = null;
			fts = fdata.get_form_tags(true);
			lbFormNames.Items.Clear();
			textBoxTagFormProp.Clear();
			edtFormName.Text = "";
			edtOkud.Text = "";
			gbFormPereodical.Visible = false;
			cmbPeriodicType.Items.Clear();
			tmp_cal_infos.Clear();
			int c = fts.get_count();
			for (int i = 0; i < c; ++i) {
				RCFormTag ft = fts.get_tag_by_num(i);
				lbFormNames.Items.Add(ft.get_name());
				if ((id_sel >= 0) && (id_sel == ft.get_id())) {
					lbFormNames.SelectedIndex = i;
				}
			}
			update_lb_per();
		}
		#endregion renders reload_tags_section
		#region renders update_serv_db_prop
		/// <summary>
		/// The text starts as the not-found placeholder and keeps it when the file is absent. The
		/// path is the common application data folder plus RCollector\rcoll_serv_conf.xml.
		/// </summary>
		protected void update_serv_db_prop() {
			string db_props_str = "<<Файл настроек службы не найден>>";
			try {
				string db_conf = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
				db_conf=db_conf + "\\RCollector\\rcoll_serv_conf.xml";
				if(System.IO.File.Exists(db_conf) == true) {
					string err_str = "";
					RCLocalServConfig lcs = new RCLocalServConfig(db_conf, out err_str);
					// A load error reported through err_str becomes a SystemException, so it
					// reaches the first catch and ends with the read-error placeholder instead of
					// partial settings.
					if(err_str != "") {
						throw new SystemException(err_str);
					}
					db_props_str = lcs.get_db_config().get_info_crln_str();
				}
			} catch(SystemException ex) {
				// Both catch blocks build a RexBaseException from the failure and then show the
				// same read-error placeholder.
				RexBaseException rex = new RexBaseException(ex);
				db_props_str = "<<Ошибка чтения файла настроек>>";
			} catch(Exception ex) {
				RexBaseException rex = new RexBaseException(ex.Message, true, false);
				db_props_str = "<<Ошибка чтения файла настроек>>";
			}
			memoDbServProps.Text = db_props_str;
		}
		#endregion renders update_serv_db_prop
		#region renders check_col_header
		/// <summary>
		/// Replaces every column of the given header. The certificate layout has five columns
		/// (owner, organization, issuer, valid-to, thumbprint); the other has four (name,
		/// subscriber number, signing key, encryption key). Always returns true.
		/// </summary>
		public bool check_col_header(ListView.ColumnHeaderCollection header, bool is_crypto_pro) {
			int columns_num = 4;
			if( is_crypto_pro ) {
				columns_num = 5;
			}
			string[] col_titles = new string[columns_num];
			if( is_crypto_pro ) {
				col_titles[0] = "Владелец";
				col_titles[1] = "Организация";
				col_titles[2] = "Издатель";
				col_titles[3] = "Действ.по";
				col_titles[4] = "Отпечаток";
			}else {
				col_titles[0] = "Имя";
				col_titles[1] = "Номер абонента";
				col_titles[2] = "Ключ подписи";
				col_titles[3] = "Ключ шифрования";
			}
			ColumnHeader[] ch = new ColumnHeader[columns_num];
			int i;
			for ( i = 0; i < columns_num; ++i ) {
				ch[i] = new ColumnHeader();
				ch[i].Text = col_titles[ i ];
				ch[i].TextAlign = HorizontalAlignment.Left;
				// Widths traced: column 0 takes 140 in the final else, then 220; column 1 is 160;
				// column 2 stays 140; column 3 is 90 for certificates or 120 otherwise; column 4
				// takes 140, then 150. This gives 220,160,140,90,150 for certificates and
				// 220,160,140,120 for the other layout.
				if (i == 1) {
					ch[i].Width = 160;
				}
				else if (i == 3) {
					if (is_crypto_pro) {
						ch[i].Width = 90;
					}
					else {
						ch[i].Width = 120;
					}
				}
				else {
					ch[i].Width = 140;
				}
				if (i == 4) {
					ch[i].Width = 150;
				}
				if (i == 0) {
					ch[i].Width = 220;
				}
				// Columns are named col0, col1 and so on by position.
				ch[i].Name = "col" + i.ToString();
			}

			header.Clear();
			header.AddRange(ch);
			return true;
		}
		#endregion renders check_col_header
		#region renders check_wconf_col_header
		/// <summary>
		/// Installs four columns of width 120 named col0 to col3. Titles are set for the first
		/// three: name, series and type of cryptographic tool. Always returns true.
		/// </summary>
		public bool check_wconf_col_header(ListView.ColumnHeaderCollection header) {
			int columns_num = 4;
			string[] col_titles = new string[ columns_num ];
			col_titles[ 0 ] = "Название";
			col_titles[ 1 ] = "Серия";
			col_titles[ 2 ] = "Тип СКЗИ";
			ColumnHeader[] ch = new ColumnHeader[ columns_num ];
			int i;
			for ( i = 0; i < columns_num; ++i ) {
				ch[ i ] = new ColumnHeader();
				ch[ i ].Text = col_titles[ i ];
				ch[ i ].TextAlign = HorizontalAlignment.Left;
				ch[ i ].Width = 120;
				ch[ i ].Name = "col" + i.ToString();
			}
			header.Clear();
			header.AddRange( ch );
			return true;
		}
		#endregion renders check_wconf_col_header
		#region renders reload_all_werba
		/// <summary>
		/// Rebuilds both list views around curr_wconf_selected; a preferred id other than -1
		/// replaces it first. WerbaList rows follow a fixed order, werba then signa then crypto,
		/// and selected_conf_index is computed in the same order. Only contacts of the matched
		/// configuration are fetched.
		/// </summary>
		private void reload_all_werba(long preferred_wconf_id=-1) {
			if(preferred_wconf_id != -1) {
				curr_wconf_selected = preferred_wconf_id;
			}
			RCWerbaConf[] wconfs = null;
			RCSignaConf[] sconfs = null;
			RCCryptoConf[] cconfs = null;

			RCWerbaContact[] wcontacts = null;
			RCSignaContact[] scontacts = null;
			RCCryptoContact[] ccontacts = null;

			int wid_index = -1;
			int sid_index = -1;
			int cid_index = -1;

			fdata.get_wconfs_list(out wconfs);
			fdata.get_sconfs_list(out sconfs);
			fdata.get_crypto_confs_list(out cconfs);
			int selected_conf_index = -1;

			// When ids repeat, the last match sets selected_conf_index, but each matching
			// configuration still fills its own contacts array.
			for(int i = 0; i < wconfs.Length; ++i) {
				if(wconfs[i].get_id() == curr_wconf_selected) {
					wid_index = i;
					selected_conf_index = i;
					wconfs[i].get_contacts_list(out wcontacts);
				}
			}
			for(int i = 0; i < sconfs.Length; ++i) {
				if(sconfs[i].get_id() == curr_wconf_selected) {
					// Example: with 2 werba and 3 signa configurations, an id found at signa index
					// 1 gives row 2 + 1 = 3.
					selected_conf_index = wconfs.Length + i;
					sid_index = i;
					sconfs[i].get_contacts_list(out scontacts);
				}
			}
			for(int i = 0; i < cconfs.Length; ++i) {
				if(cconfs[i].get_id() == curr_wconf_selected) {
					selected_conf_index = wconfs.Length + sconfs.Length + i;
					cid_index = i;
					cconfs[i].get_contacts_list(out ccontacts);
				}
			}
			// No configuration matched, for example when the id is -1. Row 0 is chosen, which is
			// wconfs[0] if present, else sconfs[0], else cconfs[0], matching the row order used
			// below. With no configurations at all the id stays -1.
			if(wid_index == -1 && sid_index == -1 && cid_index == -1) {
				curr_wconf_selected = -1;
				if((wconfs.Length + sconfs.Length + cconfs.Length) > 0) {

					selected_conf_index = 0;
					if(wconfs.Length != 0) {
						curr_wconf_selected = wconfs[0].get_id();
						wconfs[0].get_contacts_list(out wcontacts);
					}
					else if(sconfs.Length != 0) {
						curr_wconf_selected = sconfs[0].get_id();
						sconfs[0].get_contacts_list(out scontacts);
					}
					else {
						curr_wconf_selected = cconfs[0].get_id();
						cconfs[0].get_contacts_list(out ccontacts);
					}
				}
				else {
					selected_conf_index = -1;
				}
			}
			WContactsList.Items.Clear();
			bool has_any = false;
			// Contacts of only one kind are shown, checked in the order werba, signa, crypto.
			// Crypto contacts get the five-column header whose last column is the thumbprint read
			// back by tbrnWContactEdit_Click.
			if(wcontacts != null) {
				check_col_header(WContactsList.Columns, false);
				has_any = true;
				for(int i = 0; i < wcontacts.Length; ++i) {
					ListViewItem item = wcontacts[i].create_list_item();
					WContactsList.Items.Add(item);
				}
			}
			else if(scontacts != null) {
				check_col_header(WContactsList.Columns, false);
				has_any = true;
				for(int i = 0; i < scontacts.Length; ++i) {
					ListViewItem item = scontacts[i].create_list_item();
					WContactsList.Items.Add(item);
				}
			}
			else if(ccontacts != null) {
				check_col_header(WContactsList.Columns, true);
				has_any = true;
				for(int i = 0; i < ccontacts.Length; ++i) {
					ListViewItem item = ccontacts[i].create_list_item();
					WContactsList.Items.Add(item);
				}
			}
			// With no contacts array obtained, the four-column header is still installed.
			if(!has_any) {
				check_col_header(WContactsList.Columns, false);
			}
			WerbaList.Items.Clear();
			// The configuration header is rebuilt only while wconf_col_index differs from 1, so
			// repeated reloads keep the existing columns.
			if(wconf_col_index != 1) {
				check_wconf_col_header(WerbaList.Columns);
				wconf_col_index = 1;
			}
			// With no configurations the list stays empty, and the highlight below is skipped, so
			// an empty Items collection is never indexed.
			if(selected_conf_index == -1) {
				return;
			}
			for(int i = 0; i < wconfs.Length; ++i) {
				ListViewItem item = wconfs[i].create_list_item();
				WerbaList.Items.Add(item);
			}
			for(int i = 0; i < sconfs.Length; ++i) {
				ListViewItem item = sconfs[i].create_list_item();
				WerbaList.Items.Add(item);
			}
			for(int i = 0; i < cconfs.Length; ++i) {
				ListViewItem item = cconfs[i].create_list_item();
				WerbaList.Items.Add(item);
			}
			// internal_reload is raised while the selected row is recoloured, so
			// WerbaList_ItemSelectionChanged ignores events raised in this step. The selected
			// configuration is marked by a black background and white text.
			internal_reload = true;
			WerbaList.Items[selected_conf_index].BackColor = Color.Black;
			WerbaList.Items[selected_conf_index].ForeColor = Color.White;
			internal_reload = false;
			WerbaList.EnsureVisible(selected_conf_index);
			WerbaList.Focus();
		}
		#endregion renders reload_all_werba
		#endregion render
		#region events

		private void WerbaList_SelectedIndexChanged(object sender, System.EventArgs e) {

		}

		/// <summary>
		/// Resolves the row text to a configuration id by trying werba, signa and then crypto name
		/// lookups, so a name found in an earlier kind wins. An unknown name leaves
		/// curr_wconf_selected unchanged. The id is updated on both select and deselect events, but
		/// the lists are rebuilt only when the row became selected.
		/// </summary>
		private void WerbaList_ItemSelectionChanged(object sender, ListViewItemSelectionChangedEventArgs e) {
			if(internal_reload) {
				return;
			}
			string id = e.Item.Text;
			RCWerbaConf ww = fdata.get_wconf_by_name(id);
			if(ww != null) {
				curr_wconf_selected = ww.get_id();
			}
			else {
				RCSignaConf sig = fdata.get_sconf_by_name(id);
				if(sig != null) {
					curr_wconf_selected = sig.get_id();
				}
				else {
					RCCryptoConf cr = fdata.get_crypto_conf_by_name(id);
					if(cr != null) {
						curr_wconf_selected = cr.get_id();
					}
				}
			}
			if(e.IsSelected == true) {
				reload_all_werba();
			}
		}

		/// <summary>
		/// Adds a contact to the selected configuration. Nothing happens without db_conn or with no
		/// selection (-1). The branch depends on which lookup finds curr_wconf_selected: crypto
		/// first, then signa, otherwise werba. Each branch takes the contact id from the
		/// s_wcontacts_wcontact_id_seq sequence.
		/// </summary>
		private void tbtnWContactAdd_Click(object sender, System.EventArgs e) {
			RexBaseException vex = null;
			if(db_conn == null) {
				return;
			}
			if(curr_wconf_selected == -1) {
				return;
			}
			int cid = -1;
			ulong db_st = 0;
			if(fdata.get_crypto_conf_by_id(curr_wconf_selected) != null) {
				// A store counts as usable only if it opened and holds at least one certificate.
				X509Store addressBook = RCCryptoContext.safely_open_store(StoreName.AddressBook);
				X509Store myStore = RCCryptoContext.safely_open_store(StoreName.My);
				bool was_book = false;
				bool was_my = false;
				if(addressBook != null) {
					was_book = addressBook.Certificates.Count > 0;
				}
				if(myStore != null) {
					was_my = myStore.Certificates.Count > 0;
				}
				// When both stores hold certificates the user chooses in CFormSetStore, and
				// cancelling stops the add. When neither has any, an error is shown.
				if(was_book == true && was_my == true) {
					CFormSetStore fss = new CFormSetStore();
					if(fss.ShowDialog() == DialogResult.OK) {
						was_book = fss.use_other;
						was_my = fss.use_my;
					}
					else {
						return;
					}
				}
				else if(was_my == false && was_book == false) {
					base_utils.ShowErrorMessage("Не удалось открыть хранилище 'Личное' или 'Другие пользователи'- возможно они ещё не созданы.");
					return;
				}
				X509Certificate2Collection selectedCerts;
				// One store is browsed: the address book when was_book is true, otherwise the
				// personal store.
				if(was_book == true) {
					selectedCerts = X509Certificate2UI.SelectFromCollection(addressBook.Certificates
						, "Выберите сертификат для добавления...", "Выбор сертификата", X509SelectionFlag.MultiSelection);
				}
				else {
					selectedCerts = X509Certificate2UI.SelectFromCollection(myStore.Certificates
						, "Выберите сертификат для добавления...", "Выбор сертификата", X509SelectionFlag.MultiSelection);
				}
				// The picker allows several certificates to be chosen, but a contact is created
				// only when exactly one was; zero or several end the handler without saving.
				if(selectedCerts.Count == 1) {
					cid = (int)db_conn.get_seq_and_incr("s_wcontacts_wcontact_id_seq");
					RCCryptoContact ccon = new RCCryptoContact(cid, selectedCerts[0], curr_wconf_selected);
					CFormSContactEdit sc = new CFormSContactEdit();
					sc.cr_contact = ccon;
					if(sc.ShowDialog() != DialogResult.OK) {
						return;
					}
					try {
						// db_st stays 0 in this branch, while the signa and werba branches read
						// get_last_db_state.
						fdata.begin_db_work(db_conn, db_st);
						fdata.save_crypto_contact(ccon);
						fdata.end_db_work();
					}
					catch(RexBaseException trex) {
						vex = trex;
					}
					finally {
						fdata.try_end_db_work();
					}

					// The list reloads only after a clean save; a RexBaseException is shown with
					// its long message.
					if(vex == null) {
						reload_all_werba();
					}
					else {
						base_utils.ShowErrorMessage("Ошибка сохранения в базу данных: " + vex.get_long_message());
					}
				}
				return;
			}
			RCSignaConf sconf = fdata.get_sconf_by_id(curr_wconf_selected);
			if(sconf != null) {
				// The user first picks a contact in CFormSelContact. A chosen contact is reused
				// with the new id and this configuration as parent; no choice creates an empty
				// contact.
				CFormSelContact fsc = new CFormSelContact();
				fsc.sconf = sconf;
				if(fsc.ShowDialog() != DialogResult.OK) {
					return;
				}
				CFormSContactEdit f_edit = new CFormSContactEdit();
				cid = (int)db_conn.get_seq_and_incr("s_wcontacts_wcontact_id_seq");
				if(fsc.c_selected != null) {
					f_edit.w_contact = fsc.c_selected;
					f_edit.w_contact.set_id_and_parent_id(cid, curr_wconf_selected);
				}
				else {
					f_edit.w_contact = new RCSignaContact(cid, "",curr_wconf_selected);
				}
				f_edit.is_new = true;
				// The configuration is looked up again and the db state read just before the edit
				// dialog; that state is passed to begin_db_work.
				sconf = fdata.get_sconf_by_id(curr_wconf_selected);
				db_st = fdata.get_last_db_state();
				if(sconf == null) {
					return;
				}
				f_edit.w_parent = sconf;
				DialogResult drr = f_edit.ShowDialog();
				// Only Cancel stops the save; any other result goes on to write.
				if(drr == DialogResult.Cancel) {
					return;
				}
				try {
					fdata.begin_db_work(db_conn, db_st);
					fdata.save_scontact(f_edit.w_contact);
					fdata.end_db_work();
				}
				catch(RexBaseException trex) {
					vex = trex;
				}
				finally {
					fdata.try_end_db_work();
				}

				if(vex == null) {
					reload_all_werba();
				}
				else {
					base_utils.ShowErrorMessage("Ошибка сохранения в базу данных: " + vex.get_long_message());
				}
				return;
			}
			// Werba branch: the dialog's was_ok flag, not its DialogResult, decides whether to
			// save. A failed save shows no message; the list is just not reloaded.
			CFormWContactEdit dlg_edit = new CFormWContactEdit();
			RCWerbaConf wconf = null;
			cid = (int)db_conn.get_seq_and_incr("s_wcontacts_wcontact_id_seq");
			dlg_edit.w_contact = new RCWerbaContact(cid, "", curr_wconf_selected);
			dlg_edit.is_new = true;

			wconf = fdata.get_wconf_by_id(curr_wconf_selected);
			db_st = fdata.get_last_db_state();
			if(wconf == null) {
				return;
			}
			dlg_edit.w_parent = wconf;
			dlg_edit.ShowDialog();
			if(!dlg_edit.was_ok) {
				return;
			}


			bool mex = false;
			try {
				fdata.begin_db_work(db_conn, db_st);
				fdata.save_wcontact(dlg_edit.w_contact);
				fdata.end_db_work();
			}
			catch(RexBaseException) {
				mex = true;
			}
			finally {
				fdata.try_end_db_work();
			}

			if(mex == false) {
				reload_all_werba();
			}
		}

		/// <summary>
		/// Edits the first selected contact. A non-empty fifth subitem marks a certificate contact,
		/// because only the certificate header from check_col_header has five columns with the
		/// thumbprint last. Such contacts are found by thumbprint, all others by the row text as a
		/// name.
		/// </summary>
		private void tbrnWContactEdit_Click(object sender, System.EventArgs e) {
			if(curr_wconf_selected == -1) {
				return;
			}
			if(WContactsList.SelectedItems.Count == 0) {
				return;
			}
			string thmb = "";
			if(WContactsList.SelectedItems[0].SubItems.Count >= 5) {
				thmb = WContactsList.SelectedItems[0].SubItems[4].Text;
			}
			if(thmb != "") {
				RCCryptoContact crp_con = fdata.get_crypto_contact_by_thmb(thmb);
				if(crp_con == null) {
					return;
				}
				ulong db_st = fdata.get_last_db_state();
				CFormSContactEdit sc = new CFormSContactEdit();
				sc.cr_contact = crp_con;
				// Any result other than OK stops the save.
				if(sc.ShowDialog() != DialogResult.OK) {
					return;
				}
				bool ex = false;
				try {
					fdata.begin_db_work(db_conn, db_st);
					fdata.save_crypto_contact(sc.cr_contact);
					fdata.end_db_work();
				}
				catch(RexBaseException) {
					ex = true;
				}
				finally {
					fdata.try_end_db_work();
				}
				if(!ex) {
					reload_all_werba();
				}
				else {
					base_utils.ShowErrorMessage("Ошибка сохранения в базу данных!");
				}
				return;
			}
			// Signa contacts are edited when the selected id is a signa configuration; otherwise
			// the werba path below is used.
			string name = WContactsList.SelectedItems[0].Text;
			RCSignaConf sconf = fdata.get_sconf_by_id(curr_wconf_selected);
			if(sconf != null) {

				RCSignaContact w_contact = fdata.get_scontact_by_name(name);
				CFormSContactEdit f_edit = new CFormSContactEdit();
				f_edit.w_contact = w_contact;
				ulong db_st = fdata.get_last_db_state();
				if(sconf == null) {
					return;
				}
				f_edit.w_parent = sconf;
				DialogResult drr = f_edit.ShowDialog();
				if(drr == DialogResult.Cancel) {
					return;
				}
				bool ex = false;
				try {
					fdata.begin_db_work(db_conn, db_st);
					fdata.save_scontact(f_edit.w_contact);
					fdata.end_db_work();
				}
				catch(RexBaseException) {
					ex = true;
				}
				finally {
					fdata.try_end_db_work();
				}
				if(!ex) {
					reload_all_werba();
				}
				else {
					base_utils.ShowErrorMessage("Ошибка сохранения в базу данных!");
				}
				return;
			}
			RCWerbaContact w_contact2 = null;
			RCWerbaConf wconf = null;
			ulong db_st2 = 0;
			// The werba path needs both the contact found by name and the selected werba
			// configuration. The db state is read only when the contact lookup succeeds.
			w_contact2 = fdata.get_wcontact_by_name(name);
			if(w_contact2 != null) {
				wconf = fdata.get_wconf_by_id(curr_wconf_selected);
				db_st2 = fdata.get_last_db_state();
			}
			if(w_contact2 == null || wconf == null) {
				return;
			}
			CFormWContactEdit dlg_edit = new CFormWContactEdit();
			dlg_edit.w_contact = w_contact2;
			dlg_edit.w_parent = wconf;
			dlg_edit.ShowDialog();
			if(!dlg_edit.was_ok) {
				return;
			}
			// db_conn is checked after the dialog, so without a connection nothing is written.
			if(db_conn == null) {
				return;
			}

			bool ex2 = false;
			try {
				fdata.begin_db_work(db_conn, db_st2);
				fdata.save_wcontact(dlg_edit.w_contact);
				fdata.end_db_work();
			}
			catch(RexBaseException) {
				ex2 = true;
			}
			finally {
				fdata.try_end_db_work();
			}

			if(ex2 == false) {
				reload_all_werba();
			}
		}

		/// <summary>
		/// Creates a configuration of the kind chosen in CFormDlgSkziType. The id comes from
		/// s_wconfs_wconf_id_seq for all three kinds, and the db state is read before any dialog.
		/// Signa and werba configurations pass through their edit dialogs. A crypto configuration
		/// gets no dialog and is made only when fdata reports none exists yet, so this handler
		/// creates at most one.
		/// </summary>
		private void tbtnWerbaCAdd_Click(object sender, System.EventArgs e) {
			if(db_conn == null) {
				return;
			}
			ulong db_st = fdata.get_last_db_state();
			int wid = (int)db_conn.get_seq_and_incr("s_wconfs_wconf_id_seq");
			RCWerbaConf wconf = null;
			RCSignaConf sconf = null;
			RCCryptoConf crconf = null;
			CFormDlgSkziType fsks = new CFormDlgSkziType();
			if(fsks.ShowDialog() != DialogResult.OK) {
				return;
			}
			if(fsks.was_signa == true) {
				CFormSConfEdit sc = new CFormSConfEdit();
				sc.is_new = true;
				sconf = new RCSignaConf(wid, "");
				sc.s_conf = sconf;
				sc.ShowDialog();
				if(!sc.was_ok) {
					return;
				}
			}
			else if(fsks.was_werba == true) {
				CFormWConfEdit dlg_edit = new CFormWConfEdit();
				dlg_edit.is_new = true;
				wconf = new RCWerbaConf(wid, "");
				dlg_edit.w_conf = wconf;
				dlg_edit.ShowDialog();
				if(!dlg_edit.was_ok) {
					return;
				}
			}
			else {
				if (fdata.is_crypto_conf_exists()) {
					base_utils.ShowErrorMessage("В системе уже есть конфигурация Крипто-Про, нельзя создать более одной!");
					return;
				}
				crconf = new RCCryptoConf(wid);
			}


			// Exactly one of wconf, sconf and crconf is non-null here, matching the chosen kind.
			// After a clean save reload_all_werba(wid) selects the new configuration.
			bool ex = false;
			try {
				fdata.begin_db_work(db_conn, db_st);
				if(wconf != null) {
					fdata.save_wconf(wconf);
				}
				else if(sconf != null) {
					fdata.save_sconf(sconf);
				}
				else if(crconf != null) {
					fdata.save_crypto_conf(crconf);
				}
				fdata.end_db_work();
			}
			catch(RexBaseException) {
				ex = true;
			}
			finally {
				fdata.try_end_db_work();
			}
			if(!ex) {
				reload_all_werba(wid);
			}
		}

		/// <summary>
		/// Edits the selected configuration, checking crypto first, then signa, then werba. The
		/// crypto branch saves with db state 0 and the current db_conn. The signa and werba
		/// branches refresh db_conn from TrGlobal.get_int_db_conn before saving and stop if it is
		/// null. After a save, the edited configuration's id is passed to reload_all_werba so it
		/// stays selected.
		/// </summary>
		private void tbtnWerbaCEdit_Click(object sender, System.EventArgs e) { 
			ulong db_st=0;
			RCCryptoConf crconf = fdata.get_crypto_conf_by_id(curr_wconf_selected);
			if(crconf != null) {
				CFormCryptConfEdit cedit = new CFormCryptConfEdit();
				cedit.cr_conf = crconf;
				bool ex = false;
				if(cedit.ShowDialog() == DialogResult.OK) {
					try {
						fdata.begin_db_work(db_conn, db_st);
						fdata.save_crypto_conf(crconf);
						fdata.end_db_work();
					}
					catch(RexBaseException) {
						ex = true;
					}
					finally {
						fdata.try_end_db_work();
					}
					if(!ex) {
						reload_all_werba(crconf.get_id());
					}
					else {
						base_utils.ShowErrorMessage("Ошибка сохранения конфигурации СКЗИ в БД!");
					}
				}
				return;
			}
			if(curr_wconf_selected == -1) {
				return;
			}
			RCSignaConf sconf = fdata.get_sconf_by_id(curr_wconf_selected);
			CFormWConfEdit dlg_edit = new CFormWConfEdit();
			dlg_edit.is_new = false;
			if(sconf != null) {
				CFormSConfEdit sc = new CFormSConfEdit();
				sc.is_new = false;
				sc.s_conf = sconf;
				sc.ShowDialog();
				if(!sc.was_ok) {
					return;
				}
				db_conn = TrGlobal.get_int_db_conn();
				if(db_conn == null) {
					return;
				}
				bool ex = false;
				try {
					fdata.begin_db_work(db_conn, db_st);
					fdata.save_sconf(sconf);
					fdata.end_db_work();
				}
				catch(RexBaseException) {
					ex = true;
				}
				finally {
					fdata.try_end_db_work();
				}
				if(!ex) {
					reload_all_werba(sconf.get_id());
				}
				else {
					base_utils.ShowErrorMessage("Ошибка сохранения конфигурации СКЗИ в БД!");
				}
			}
			RCWerbaConf wconf = null;
			wconf = fdata.get_wconf_by_id(curr_wconf_selected);
			// The db state is read before the werba dialog opens and is passed to begin_db_work
			// afterwards.
			db_st = fdata.get_last_db_state();
			if(wconf == null) {
				return;
			}
			dlg_edit.w_conf = wconf;
			dlg_edit.ShowDialog();
			if(!dlg_edit.was_ok) {
				return;
			}
			db_conn = TrGlobal.get_int_db_conn();
			if(db_conn == null) {
				return;
			}

			bool ex2 = false;
			try {
				fdata.begin_db_work(db_conn, db_st);
				fdata.save_wconf(wconf);
				fdata.end_db_work();
			}
			catch(RexBaseException) {
				ex2 = true;
			}
			finally {
				fdata.try_end_db_work();
			}
			if(ex2 == false) {
				reload_all_werba(wconf.get_id());
			}
		}

		/// <summary>
		/// Asks for confirmation, then copies the connection fields into dbc. SSL index 0 means an
		/// empty ssl string; other choices store the item text. Invalid input shows an error and
		/// closes the form without storing. After a change the new config is flushed to disk and
		/// reset_tcount is called. The form closes on every path after the confirmation.
		/// </summary>
		private void button1_Click(object sender, System.EventArgs e)  {
			bool was_changed = false;
			if(!base_utils.ShowUserQuestion("Вы действительно хотите подключится к новой базе данных?")) {
				return;
			}
			// Read before the config is replaced, so it reflects the connection in use now; only
			// then is the restart notice shown.
			bool was_active = TrGlobal.app_stater.is_db_active();


			if(dbc != null) {
				if(cmb_ssl_mode.SelectedIndex == 0) {
					dbc.ssl_str = "";
				}
				else {
					dbc.ssl_str = cmb_ssl_mode.SelectedItem.ToString();
				}
				dbc.db_str = cmb_db_str.Text;
				dbc.encoding_str = cmb_encoding_str.Text;
				dbc.ip_str = cmb_ip_str.Text;
				dbc.user_str = cmb_user_str.Text;
				dbc.pwd_str = edt_pwd_str.Text;
				if(dbc.is_valid() == false) {
					base_utils.ShowErrorMessage("Неправильно введены данные для соединения с БД!");
					Close();
					return;
				}
				TrGlobal.global_options.set_new_db_config(dbc);
				was_changed = true;
			}
			if(was_changed) {
				if(was_active) {
					base_utils.ShowInfoMessage("Для того, чтобы подключится к новой БД, перезапустите приложение.");
				}
				TrGlobal.db_eventer_tr.reset_tcount();
				TrGlobal.global_options.flush_config_on_disk();
			}
			Close();
		}
		#endregion events
		#region methods
		/// <summary>
		/// Connects to the database in dc, runs create_new_db(.., true, false) and disconnects. A
		/// failed connect or create shows scud_err in an error box; success names the database and
		/// server. Returns whether creation succeeded.
		/// </summary>
		protected bool connect_and_update_rex62(RPsDbConfig dc) {
			PsDb cdb = new PsDb();
			string scud_err = "";
			bool create_res = false;
			if(cdb.connect_no_vs(dc, out scud_err) == true) {
				create_res = cdb.create_new_db(out scud_err, true, false);
				cdb.disconnect();
			}
			if(create_res == false) {
				base_utils.ShowErrorMessage("Ошибка подключения:\r\n" + scud_err);
				create_res = false;
			}
			else {
				base_utils.ShowInfoMessage("База '" + dc.get_db_str() + "' на '" + dc.get_serv_ip_str() + "' создана.");
			}
			return create_res;
		}
		/// <summary>
		/// Works in three steps: connect to the PostgreSQL postgres database using a copy of dc,
		/// create an empty database named dc.db_str, then connect to it and run create_new_db(..,
		/// false, true). If the empty database was made but a later step failed, it is dropped
		/// through the maintenance connection, which is closed only afterwards.
		/// </summary>
		protected bool connect_and_create_new(RPsDbConfig dc) {
			// создаем новую
			PsDb pdb = new PsDb();
			PsDb cdb = new PsDb();
			string scud_err = "";
			bool create_res = false;
			// A copy is changed, so dc keeps its own database name for the later connect and the
			// messages.
			RPsDbConfig new_dc = new RPsDbConfig(dc);
			new_dc.db_str = "postgres";
			create_res = pdb.connect_no_vs(new_dc, out scud_err);
			bool db_create_ok = false;
			if(create_res == true) {
				create_res = pdb.create_empty_db(dc.db_str, out scud_err);
				db_create_ok = create_res;
			}
			if(create_res == true) {
				if(cdb.connect_no_vs(dc, out scud_err) == true) {
					create_res = cdb.create_new_db(out scud_err, false, true);
				}
				else {
					create_res = false;
				}
				cdb.disconnect();
			}
			if(create_res == false && db_create_ok == true) {
				pdb.delete_empty_db(dc.db_str);
			}
			pdb.disconnect();
			if(create_res == false) {
				base_utils.ShowErrorMessage("Ошибка:\r\n" + scud_err);
				create_res = false;
			}
			else {
				base_utils.ShowInfoMessage("База '" + dc.get_db_str() + "' на '" + dc.get_serv_ip_str() + "' создана.");
			}
			return create_res;
		}
		#endregion methods

		/// <summary>
		/// With direct sending checked, the period label and both delay fields are hidden.
		/// Otherwise the period label and note delay are shown. The summary delay and its label
		/// appear only when notify_selected is an RCNotifyFns440 whose sub type is
		/// NOTIFY_FNS_440_OUT_SUMMARY.
		/// </summary>
		private void updateSendInStatDirectState() {
			if(cbSendInStatDirectly.Checked) {
				Lb311440Period.Visible = false;
				edtFns311440NoteDelay.Visible = false;
				edtFns440OutSumOverDelay.Visible = false;
				Lb440SumOutOverPeriod.Visible = false;
			}
			else {
				RCNotifyFns440 cnfn = notify_selected as RCNotifyFns440;
				bool isOut = false;
				if(cnfn != null && cnfn.not_sub_type == RCNotifyFnsType.NOTIFY_FNS_440_OUT_SUMMARY) {
					isOut = true;
				}
				if(isOut) {
					edtFns440OutSumOverDelay.Visible = true;
					Lb440SumOutOverPeriod.Visible = true;
				}
				else {
					edtFns440OutSumOverDelay.Visible = false;
					Lb440SumOutOverPeriod.Visible = false;
				}
				
				Lb311440Period.Visible = true;
				edtFns311440NoteDelay.Visible = true;
			}
		}
	}
}
