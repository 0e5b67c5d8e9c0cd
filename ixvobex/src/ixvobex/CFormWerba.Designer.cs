using System;
using System.Windows.Forms;
using System.Threading;

namespace ixvobex
{
	/// <summary>
	/// Описание класса CFormWerba.
	/// </summary>
	internal partial class CFormWerba:Form
	{
		protected void ctrls_to_fns_config( out string err_msg, out RCFnsConfig fns_conf, out RCSmev311Config smev_311_conf  )
		{
			err_msg = "";
			if ( db_conn != null )
				fns_conf = ( new RCLocalDbConfig( db_conn ) ).get_current_fns311440_config();
			else
				fns_conf = new RCFnsConfig();


			smev_311_conf = new RCSmev311Config( (RCFnsConfig)null );

			fns_conf.smev_fns_receiver_id = smevEdtEnsCorr.Text.Trim();
			fns_conf.smev_sys_id = smevEdtSysId.Text.Trim();

			fns_conf.set_smev_6952_recv_id( smevEdtFns6952Corr.Text.Trim() );
			fns_conf.set_smev_6952_sys_id( smevEdtFns6952SysId.Text.Trim() );

			fns_conf.smev_ens403_sys_id =smevEdt403SysId.Text.Trim();

			fns_conf.set_smev_6952_cba_in_xml( smevEdtFns6952CbaIn.Text.Trim());
			fns_conf.set_smev_cba_in_xml( smevEdtCbaIn.Text.Trim());
			fns_conf.smev_cba_out_xml = smevEdtCbaOut.Text.Trim();
			fns_conf.smev_cba_out_zip_alias = smevEdtZipOutAlias.Text.Trim();
			if( smevCbCheckOutFaults.Checked )
				 fns_conf.smev_cba_out_msg_dir = smevEdtCbaMsgOutDir.Text;
			else
				fns_conf.smev_cba_out_msg_dir = "";

			if( smevCbFns6952CheckOutFaults.Checked )
				fns_conf.set_smev_6952_cba_out_msg_dir( smevEdtFns6952CbaOutMessages.Text );
			else
				fns_conf.set_smev_6952_cba_out_msg_dir( "" );

			fns_conf.set_smev_6952_cba_in_xml( smevEdtFns6952CbaIn.Text.Trim()); 
			fns_conf.set_smev_6952_cba_out_xml( smevEdtFns6952CbaOut.Text.Trim()); 

			fns_conf.set_smev_403_cba_in_xml( smev403EdtCbaIn.Text.Trim()); 
			fns_conf.smev_ens403_cba_out_xml = smev403EdtCbaOut.Text.Trim(); 
			fns_conf.smev_ens403_cba_out_zip_alias = smev403EdtZipOutAlias.Text.Trim();

			fns_conf.set_smev_6952_cba_out_zip_alias( smevEdtFns6952ZipOutAlias.Text.Trim());

			if( smev403CbCheckOutFaults.Checked )
				fns_conf.smev_ens403_cba_out_msg_dir = smev403EdtCbaMsgOutDir.Text;
			else
				fns_conf.smev_ens403_cba_out_msg_dir = "";

			fns_conf.set_smev_sent_dir_6952( smev6952EdtCbaSent.Text );
			fns_conf.set_smev_sent_dir_ens403( smev403EdtCbaSent.Text );

			//311
			smev_311_conf.set_fns_sys_id( smevEdtFns311SysId.Text.Trim() );
			smev_311_conf.set_sfr_sys_id( smevEdtSfr311SysId.Text.Trim() );
			smev_311_conf.set_fns_recv_id( smevEdtFns311Corr.Text.Trim() );
			smev_311_conf.set_sfr_sender_ko_id( smevEdtSfrSenderId.Text.Trim() );
				
			smev_311_conf.set_fns_cba_in_xml( smevEdtFns311CbaIn.Text.Trim() );
			smev_311_conf.set_fns_cba_out_xml( smevEdtFns311CbaOut.Text.Trim() );
			smev_311_conf.set_fns_cba_out_zip_alias( smevEdtFns311ZipOutAlias.Text.Trim() );
			smev_311_conf.set_fns_sent_out_xml( smevEdt311FnsSent.Text );

			smev_311_conf.set_sfr_cba_in_xml( smevEdtSfr311CbaIn.Text.Trim() );
			smev_311_conf.set_sfr_cba_out_xml( smevEdtSfr311CbaOut.Text.Trim() );
			smev_311_conf.set_sfr_sent_out_xml( smevEdt311SfrSent.Text );
			smev_311_conf.set_sfr_cba_out_zip_alias( smevEdtSfr311ZipOutAlias.Text.Trim() );

			if( smevCbFns311CheckOutFaults.Checked )
				smev_311_conf.set_fns_cba_out_msg_dir( smevEdtFns311CbaOutMessages.Text.Trim() );
			else
				smev_311_conf.set_fns_cba_out_msg_dir( "" );

			if( smevCbSfr311CheckOutFaults.Checked )
				smev_311_conf.set_sfr_cba_out_msg_dir( smevEdtSfr311CbaOutMessages.Text.Trim() );
			else
				smev_311_conf.set_sfr_cba_out_msg_dir( "" );
				
			smev_311_conf.set_xsd_fns_514_check( smevCbXsdCheckFns514.Checked );
			smev_311_conf.set_xsd_sfr_check( smevCbXsdCheckSfr.Checked );

			if( cbSaveIncoming311Trans.Checked )
				 fns_conf.arch_in_backup_311_path = edt311InArchPath.Text;
			else
				fns_conf.arch_in_backup_311_path = "";
			
			if( cbSaveOutgoing311Trans.Checked )
				fns_conf.arch_out_backup_311_path = edt311OutArchPath.Text;
			else
				fns_conf.arch_out_backup_311_path = "";
			
			if( cbSaveIncoming440Trans.Checked )
				fns_conf.arch_in_backup_440_path = edt440InArchPath.Text;
			else
				fns_conf.arch_in_backup_440_path = "";
			
			if( cbSaveOutgoing440Trans.Checked )
				fns_conf.arch_out_backup_440_path = edt440OutArchPath.Text;
			else
				fns_conf.arch_out_backup_440_path = "";

			if( smevCbFns311BackupInArchPath.Checked )
				smev_311_conf.set_arch_in_backup_fns_path( smevFns311EdtBackupInArchPath.Text );

			if( smevCbFns311BackupOutArchPath.Checked )
				smev_311_conf.set_arch_out_backup_fns_path( smevFns311EdtBackupOutArchPath.Text );

			if( smevCbSfr311BackupInArchPath.Checked )
				smev_311_conf.set_arch_in_backup_sfr_path( smevSfr311EdtBackupInArchPath.Text );

			if( smevCbSfr311BackupOutArchPath.Checked )
				smev_311_conf.set_arch_out_backup_sfr_path( smevSfr311EdtBackupOutArchPath.Text );

			//бэкапы архивов 6952

			if( smevCbFns6952BackupInArchPath.Checked )
				fns_conf.set_smev_6952_arch_in_backup_path( smevFns6952EdtBackupInArchPath.Text );
			else
				fns_conf.set_smev_6952_arch_in_backup_path( "" );

			if( smevCbFns6952BackupOutArchPath.Checked )
				fns_conf.set_smev_6952_arch_out_backup_path( smevFns6952EdtBackupOutArchPath.Text );
			else
				fns_conf.set_smev_6952_arch_out_backup_path( "" );

			if( smevCbBackupInArchKvitPath.Checked  )
			     fns_conf.save_izvtub_smev_path = smevEdtBackupInArchKvitPath.Text;
			else
				fns_conf.save_izvtub_smev_path = "";

			if( smevCbBackupInArchPath.Checked )
				fns_conf.arch_in_backup_smev_path = smevEdtBackupInArchPath.Text;
			else
				fns_conf.arch_in_backup_smev_path = "";
			
			if( smevCbBackupOutArchPath.Checked )
				fns_conf.arch_out_backup_smev_path = smevEdtBackupOutArchPath.Text;
			else
				fns_conf.arch_out_backup_smev_path = "";
			
			if( cb440UseDailyCntr.Checked  )
				fns_conf.min_daily_440p_counter = (int)edt440MinCntrVal.Value;
			else 
				fns_conf.min_daily_440p_counter = 0;
				
			if( cbSaveIncoming311Uv.Checked  )
				fns_conf.save_uv_311_path = edt311InUvPath.Text;
			else
				fns_conf.save_uv_311_path = "";

			if( cbSaveIncoming440Izvtub.Checked  )
				fns_conf.save_izvtub_440_path = edt440InIzvtubPath.Text;
			else
				fns_conf.save_izvtub_440_path = "";

			fns_conf.max_arch_size_311_mb = (int)edtMax311ArchMb.Value;
			fns_conf.set_max_arch_size_440_mb( (int)edtMax440ArchMb.Value );

			fns_conf.max_arch_size_311_quant = (int)edtMax311ArchQuant.Value;
			fns_conf.set_max_arch_size_440_quant( (int)edtMax440ArchQuant.Value );

			fns_conf.max_file_copy_try = (int)edt440MaxFileCopyTry.Value;

			fns_conf.set_max_arch_size_smev_mb( (int)smevMaxArchMb.Value );
			fns_conf.set_max_arch_size_smev_quant( (int)smevMaxArchCount.Value );

			fns_conf.xsd_out_440_402_check = cbCheckXSD402.Checked;
			fns_conf.smev_6952_xsd_out_check = smevCbXsdCheckFns6952.Checked;

			fns_conf.set_smev_6952_max_arch_size_mb( (int)smevFns6952MaxArchMb.Value );
			fns_conf.set_smev_6952_max_arch_size_quant( (int)smevFns6952MaxArchCount.Value );
			
			smev_311_conf.set_max_arch_size_fns_quant( (int)smevFns311MaxArchCount.Value );
			smev_311_conf.set_max_arch_size_sfr_quant( (int)smevSfr311MaxArchCount.Value );

			smev_311_conf.set_max_arch_size_fns_mb_quant( (int)smevFns311MaxArchMb.Value );
			smev_311_conf.set_max_arch_size_sfr_mb_quant( (int)smevSfr311MaxArchMb.Value );
			
			smev_311_conf.set_fns_zip_mode( cbSmevFnsZipThrough.Checked );
			smev_311_conf.set_sfr_zip_mode( cbSmevSfrZipThrough.Checked );

			fns_conf.set_smev_6952_zip_transfer( cbSmevFns6952ZipThrough.Checked );

			fns_conf.xsd_out_440_300_check = cbCheck440_300_out.Checked;

			fns_conf.xsd_out_440_401_check = cbCheck440_401_out.Checked;

			fns_conf.xsd_out_440_400_check = cbCheck440_400_out.Checked;

			fns_conf.check_in311_tu_kvit_sign = cb311CheckUvTuSign.Checked;
			fns_conf.xsd_out_311_512_check = cbCheck311_512_out.Checked;
			fns_conf.xsd_out_311_513_check = cbCheck311_513_out.Checked;
			fns_conf.add_non_related_440_bvds = cbCheck440_add_non_related_bvd.Checked;
			fns_conf.add_non_related_440_bdds = cbCheck440_add_non_related_bdd.Checked;
			fns_conf.use_out_440_arch_8counter = cbUse440Arch8cnt.Checked;
			fns_conf.cancel_external_arch = this.Cb440311UseExternalTranPacking.Checked;

			System.Collections.Generic.List<EFns440OptArchModeSMEV> arch_modes = FnsWorkFlow.enum_ens_440_all_arch_modes();
			for( int i = 0 ; i < arch_modes.Count ; i++ )
				if( smevCmbInArchMode.Items[smevCmbInArchMode.SelectedIndex].ToString() == FnsWorkFlow.EFns440OptArchModeSMEVToStr( arch_modes[i] ) )
				{
					fns_conf.smev_in_arch_mode = arch_modes[i];
					break;
				}

			for( int i = 0 ; i < arch_modes.Count ; i++ )
				if( smevCmbOutArchMode.Items[smevCmbOutArchMode.SelectedIndex].ToString() == FnsWorkFlow.EFns440OptArchModeSMEVToStr( arch_modes[i] ) )
				{
					fns_conf.smev_out_arch_mode = arch_modes[i];
					break;
				}

			if( (fns_conf.smev_in_arch_mode == EFns440OptArchModeSMEV.FNS_IN_ARCH_MODE_SMEV_CBA)
				||(fns_conf.smev_out_arch_mode == EFns440OptArchModeSMEV.FNS_OUT_ARCH_MODE_SMEV_CBA))
			{
				if( (fns_conf.smev_out_arch_mode != EFns440OptArchModeSMEV.FNS_OUT_ARCH_MODE_SMEV_CBA )
					||(fns_conf.smev_in_arch_mode != EFns440OptArchModeSMEV.FNS_IN_ARCH_MODE_SMEV_CBA ) )
				{
					err_msg = "В случае использования СМЭВ-адаптера в режиме приема - необходимо также настроить отправку (через адаптер)!";
					return;
				}

				bool one_found = ( (fns_conf.get_fns_cba_in_xml( 0) != "" )
					&& (fns_conf.smev_cba_out_xml != "" ) );
				bool two_found = ( (fns_conf.get_smev_ens403_cba_in_xml( 0 ) != "" )
					&& (fns_conf.smev_ens403_cba_out_xml != "" ) );

				if( (fns_conf.smev_fns_receiver_id == "" )
					|| ( (!one_found) && (!two_found) ) )
				{
					err_msg = "Для режима работы с адаптером СМЭВ Минкомсвязи - не все параметры были заполнены!";
					return;
				}

				if( fns_conf.get_smev_6952_zip_transfer )
				{
					err_msg = "Режим использования адаптера Минкомсвязи для СМЭВ (либо стороннего транспорта СМЭВ) для ЕНС и 6952-у должен быть одинаков!";
					return;
				}
			}
			else
			{
				//6952-у режим транспорта должен быть соответствующим
				if (fns_conf.get_smev_6952_zip_transfer == false)
				{
					err_msg = "Режим использования адаптера Минкомсвязи для СМЭВ (либо стороннего транспорта СМЭВ) для ЕНС и 6952-у должен быть одинаков!";
					return;
				}
			}

			if( err_msg == "" )
			{
				fns_pb_settings.check_valid_to_options( out err_msg );
				if( err_msg != "" )
				{
					err_msg = "Свойства формирования PB1: " + err_msg;
					return;
				}
				else
					fns_conf.pb_settings = fns_pb_settings;
			}
		}

		private void BtnSMTPNoterTest_Click(object sender, System.EventArgs e)
		{
			if( update_smpt_noter_params() && cbUseNotes.Checked )
			{
				System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;

				bool test_res = false;
				string test_res_msg = "";

				try
				{
					System.Net.Mail.MailMessage mail_msg = new System.Net.Mail.MailMessage();
					System.Net.Mail.SmtpClient test_client = new System.Net.Mail.SmtpClient();
					test_client.Port = nc.smtp_port;
					test_client.EnableSsl = nc.enable_ssl;
					test_client.Host = nc.smtp_host;
					test_client.Timeout = 10000;
					test_client.DeliveryMethod = System.Net.Mail.SmtpDeliveryMethod.Network;
					
					if( nc.user_name_login.Trim() != "" )
					{
						test_client.UseDefaultCredentials = false;
						test_client.Credentials = new System.Net.NetworkCredential( nc.user_name_login, nc.user_name_pwd);
					}
					else
					{
						test_client.UseDefaultCredentials = true;
					}
					mail_msg.From = new System.Net.Mail.MailAddress(nc.user_from);
					mail_msg.To.Add( new System.Net.Mail.MailAddress(nc.user_to) );
					mail_msg.Subject = "SVK_Client_notification";
					mail_msg.Body =  "ТЕСТОВОЕ ПРОВЕРОЧНОЕ СООБЩЕНИЕ. НА НЕГО ОТВЕЧАТЬ НЕ НАДО.";
					
					test_client.Send( mail_msg );
					
					test_client.Dispose();
					test_res = true;
				}
				catch( System.SystemException ex )
				{
					test_res_msg = ex.Message;
					if( ex.InnerException != null )
						test_res_msg += ", " + ex.InnerException.Message;

					new RexBaseException( ex );
				}
				catch( System.Exception ex )
				{
					test_res_msg = ex.Message;
					if( ex.InnerException != null )
						test_res_msg += ", " + ex.InnerException.Message;

					new RexBaseException( ex.Message, ex.Message, true, false );
				}

				System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;

				if( !test_res )
					base_utils.ShowErrorMessage( test_res_msg, "" );
				else
					base_utils.ShowInfoMessage( "Тестовое сообщение отправлено на " + nc.user_to, "" );
			}
			else
			{
				if( !cbUseNotes.Checked )
					base_utils.ShowInfoWarnMessage( "Необходимо отметить чек-бокс.", "" );
			}
		}

		private void button3_Click(object sender, System.EventArgs e)
		{
			if ( !base_utils.ShowUserQuestion("Вы действительно хотите подключится к новой базе данных?", false) )
				return;

			RPsDbConfig dbc = new RPsDbConfig();
			dbc.db_str = cmb_db_str.Text;

			if( cmb_ssl_mode.SelectedIndex == 0 )
				dbc.ssl_str = "";
			else
				dbc.ssl_str =cmb_ssl_mode.SelectedItem.ToString();

			dbc.encoding_str = cmb_encoding_str.Text;
			dbc.ip_str = cmb_ip_str.Text;
			dbc.user_str = cmb_user_str.Text;
			dbc.pwd_str = edt_pwd_str.Text;
			

			if( !dbc.is_valid() )
			{
				base_utils.ShowErrorMessage("Неправильно введены данные для соединения с БД!","");
				this.Close();
				return;
			}
			bool saved_isactive_for_recover = TrGlobal.app_stater.is_db_active() ;
			if( connect_and_update_rex62( dbc ) )
			{
				TrGlobal.global_options.set_new_db_config( dbc );
				TrGlobal.global_options.flush_config_on_disk( "" );
				TrGlobal.db_eventer_tr.reset_tcount();

				this.Close();

				if( saved_isactive_for_recover )
					base_utils.ShowInfoMessage( "Для того, чтобы подключится к новой БД, перезапустите приложение.", "" );
			}
		}

		private void BtnConnectAndCreate_Click(object sender, System.EventArgs e)
		{
			if ( !base_utils.ShowUserQuestion("Вы действительно хотите подключится к новой базе данных?", false))
				return;

			RPsDbConfig dbc = new RPsDbConfig();
			dbc.db_str = cmb_db_str.Text;
			dbc.encoding_str = cmb_encoding_str.Text;
			dbc.ip_str = cmb_ip_str.Text;

			if( cmb_ssl_mode.SelectedIndex == 0 )
				dbc.ssl_str = "";
			else
				dbc.ssl_str = cmb_ssl_mode.SelectedItem.ToString();

			dbc.user_str = cmb_user_str.Text;
			dbc.pwd_str = edt_pwd_str.Text;

			if(!dbc.is_valid())
			{
				base_utils.ShowErrorMessage("Неправильно введены данные для соединения с БД!","");
				this.Close();
				return;
			}

			bool saved_isactive_for_recover = TrGlobal.app_stater.is_db_active() ;

			if( connect_and_create_new( dbc ) )
			{
				TrGlobal.global_options.set_new_db_config( dbc );
				TrGlobal.global_options.flush_config_on_disk( "" );
				TrGlobal.db_eventer_tr.reset_tcount();

				this.Close();
				
				if( saved_isactive_for_recover )
					base_utils.ShowInfoMessage( "Для того, чтобы подключится к новой БД, перезапустите приложение.", "" );
			}
		}

		private void btnRCoveryDirSet_Click(object sender, System.EventArgs e)
		{
			if( (frc != null) && ( System.IO.Directory.Exists( frc.recovery_dir  )) )
				this.fRecovertfolderBrowserDialog.SelectedPath = frc.recovery_dir ;
			else this.fRecovertfolderBrowserDialog.SelectedPath = TrGlobal.StrExeDir ;

			fRecovertfolderBrowserDialog.ShowNewFolderButton = true;

			if( fRecovertfolderBrowserDialog.ShowDialog() == DialogResult.OK )
			{
				if( frc != null )
					frc.recovery_dir = fRecovertfolderBrowserDialog.SelectedPath ;
				edtRecoveryDir.Text = fRecovertfolderBrowserDialog.SelectedPath;
			}
		}

		private void tbtnWerbaCDel_Click(object sender, System.EventArgs e)
		{
			if( curr_wconf_selected == (-1) )
				return;
			
			RCWerbaConf wconf = fdata.get_wconf_by_id( curr_wconf_selected );
			RCSignaConf s_wconf = fdata.get_sconf_by_id( curr_wconf_selected );
			RCCryptoConf dsc_wconf = fdata.get_crypto_conf_by_id( curr_wconf_selected );

			string conf_name = "";
			if( (wconf == null ) && ( s_wconf == null ) && (dsc_wconf == null ) )
				return;

			if( wconf != null ) conf_name = wconf.get_name();
			if( s_wconf != (RCSignaConf)null ) conf_name = s_wconf.get_name();
			if( dsc_wconf != null ) conf_name = dsc_wconf.get_name();

            System.Collections.Generic.List<int> ids_list = null;
			ids_list = fdata.get_rules_by_w_conf_id( curr_wconf_selected );
			if( ids_list.Count > 0 )
			{
				base_utils.ShowInfoMessage("Невозможно удалить\r\nВ системе используются " +
					"обьекты, связанные с этой конфигурцией. Например, правило \"" + fdata.get_rule_by_id( ids_list[0] ).get_name() + "\" ", "" );
				return;
			}

			if( !base_utils.ShowUserQuestion("Вы согласны удалить конфигурацию \"" + conf_name + "\"?" , false ) )
				return;

			if( db_conn == null )
				return;

			bool is_def_error = false;
			ulong curr_state = fdata.get_last_db_state();
			db_conn.get_seq_and_incr( "s_wconfs_wconf_id_seq", true );
			try
			{
				fdata.begin_db_work( db_conn, curr_state );
				if( wconf != null )
					fdata.delete_w_conf( wconf );
				else if( s_wconf != (RCSignaConf)null)
					fdata.delete_s_conf( s_wconf );
				else if( dsc_wconf != null )
					fdata.delete_crypto_conf( dsc_wconf );

				fdata.end_db_work();
			}
			catch( RexBaseException )
			{
                is_def_error = true;
			}
			finally
			{
				fdata.try_end_db_work();
			}

            if( !is_def_error )
            	reload_all_werba( -1 );

		}

		private void tbtnWContactDel_Click(object sender, System.EventArgs e)
		{
			if( curr_wconf_selected == (-1) )
				return;
			
			if( WContactsList.SelectedItems.Count == 0 )
				return;

			string thumb = "";
			if( WContactsList.SelectedItems[0].SubItems.Count >= 5 )
				thumb = WContactsList.SelectedItems[0].SubItems[4].Text;

			string w_cont_name = WContactsList.SelectedItems[0].Text;

			RCWerbaContact wcont = null;
			RCSignaContact sg_cont = null;
            RCCryptoContact dsc_cont = null;
            long wcont_id = -1;
			

			wcont = fdata.get_wcontact_by_name( w_cont_name, -1 );

			sg_cont = fdata.get_scontact_by_name( w_cont_name, -1 );
			dsc_cont = fdata.get_crypto_contact_by_thmb( thumb );
			
			if( ( wcont == null )&& ( sg_cont == null )&& ( dsc_cont == null ) )
				return;

			if( wcont != null )
				wcont_id = wcont.get_id();
			if( sg_cont != null )
				wcont_id = sg_cont.get_id();
			if( dsc_cont != null )
				wcont_id = dsc_cont.get_id();


			if( db_conn == null )
				return;
            System.Collections.Generic.List<int> ids_list = null;
			ids_list = fdata.get_rules_by_w_contact_id( wcont_id );
			if( ids_list.Count > 0 )
			{
				base_utils.ShowInfoMessage("Невозможно удалить!\r\nВ системе используются " +
					"обьекты, ссылающиеся на этого Абонента. Например, правило \"" + fdata.get_rule_by_id( ids_list[0] ).get_name() + "\" ", "" );
				return;
			}

			if( !base_utils.ShowUserQuestion("Вы согласны удалить Абонента?" , false ) )
				return;

			bool is_def_error = false;
			ulong curr_state = 0;
			curr_state = fdata.get_last_db_state();
			try
			{
				fdata.begin_db_work( db_conn, curr_state );
				if( wcont != null )
					fdata.delete_w_contact( wcont );
				else if( sg_cont != null )
					fdata.delete_s_contact( sg_cont );
				else if( dsc_cont != null )
					fdata.delete_crypto_contact( dsc_cont );

				fdata.end_db_work();
			}
			catch( RexBaseException )
			{
				is_def_error = true;
			}
			finally
			{
				fdata.try_end_db_work();
			}

            if( !is_def_error )
            	reload_all_werba( -1 );

		}

        private void WerbaList_MouseUp( object sender, System.Windows.Forms.MouseEventArgs e )
        {
			if (e.Button != MouseButtons.Right)
				return;

			if( curr_wconf_selected == (-1) )
				return;

			if( WerbaList.HitTest( e.Location).Item == null )
				return;

			this.contextMenuWerba.Show( WerbaList, e.Location );
		}

		private void contextMenuWerba_Opening(object sender, System.ComponentModel.CancelEventArgs e)
		{
			if( curr_wconf_selected == (-1) )
			{
				MenuItemInit.Visible = false;
				toolStripSeparator1.Visible = false;
				return;
			}
			
			RCSignaConf s_conf = fdata.get_sconf_by_id( curr_wconf_selected );
			RCWerbaConf wconf = fdata.get_wconf_by_id( curr_wconf_selected );

			if( s_conf != (RCSignaConf)null )
			{
				MenuItemInit.Visible = true;
				toolStripSeparator1.Visible = true;
				return;
			}
			else
			{
				MenuItemInit.Visible = false;
				toolStripSeparator1.Visible = false;
				return;
			}
		}
				
		protected string create_test_file()
		{
			string cr_path = TrGlobal.StrExeDir+"\\cr_test.txt";
			if( System.IO.File.Exists( cr_path ) )
				return cr_path;
			
			System.IO.FileStream fs_test=new System.IO.FileStream( cr_path, System.IO.FileMode.Create );
			System.IO.StreamWriter stw_test=new System.IO.StreamWriter( fs_test );
			for( int i=0; i < 100; i++ )
				stw_test.Write("_abcdef_");

			stw_test.Close();
			return cr_path;
		}


		private void тестироватьподписьToolStripMenuItem_Click(object sender, System.EventArgs e)
		{
			bool test_res = false;
			string test_res_msg = "";
			string add_err_info = "";

			if( curr_wconf_selected == (-1) )
			{
				base_utils.ShowErrorMessage( "Необходимо выбрать обьект из списка!", "" );
				return;
			}

			RCSignaConf s_conf = fdata.get_sconf_by_id( curr_wconf_selected );
			RCWerbaConf wconf = fdata.get_wconf_by_id( curr_wconf_selected );
			RCCryptoConf dsc_conf = fdata.get_crypto_conf_by_id( curr_wconf_selected );

			if( ( wconf == null ) && ( s_conf == (RCSignaConf)null ) && (dsc_conf == null ) )
				return;

			if( dsc_conf != null )
			{
				string test_file_name= create_test_file();

				try
				{
					new REvent( ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, "Тестирование конфигурации '" + dsc_conf.get_name() + "' СКЗИ процедуры подписи...", "" ).log();

					RCCryptoContact[] crypto_conts=null;
					dsc_conf.get_contacts_list( out crypto_conts );
                    if( crypto_conts.Length == 0 )
                    {
                        base_utils.ShowErrorMessage( "В конфигурации нет ключей. Добавте хотя бы один.", "" );
						return ;
                    }

					CFormDlgWTestSelect frm_w_conts = new CFormDlgWTestSelect();
					frm_w_conts.show_cpro_cmd_sign_mode = true;
					frm_w_conts.cr_cont_list = crypto_conts ;
					frm_w_conts.is_need_sec_arg = false;
					frm_w_conts.arg_info1 = "Выберите ключ подписи:";
					if( frm_w_conts.ShowDialog() != DialogResult.OK )
						return ;

					if( frm_w_conts.sel_ind1 == (-1) )
						return;

					RCCryptoContact wc = crypto_conts[ frm_w_conts.sel_ind1 ];
					if( wc != null )
						wc.cache_s_conf( fdata );

					string res_msg="";
					if( frm_w_conts.use_cpro_cmd_sign_mode )
					{
						RCCryptoContext.SignFile_crypt_cp(
							test_file_name,
							test_file_name+".sig" ,
							true,
							wc,false,TrGlobal.StrExeDir);
					}
					else
					{
						RCCryptoContext.SignFile(
							test_file_name,
							wc, true ,
							ref res_msg, RCCryptoContext.ERCSignCryptoMode.RC_SIGN_NONE );
					}

					test_res = true;
					
					test_res_msg = "Тестирование конфигурации '" + dsc_conf.get_name() 
						+ "', процедуры подписи завершилось успешно (см журнал).";
					string log_add_info = test_res_msg + "\r\n";
					log_add_info+="Тестируемый файл:";
					log_add_info+=test_file_name + "\r\n";
					log_add_info+="Файл подписи:";
					log_add_info+=res_msg + "\r\n";

					new REvent( ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, test_res_msg, log_add_info).log();
					base_utils.ShowInfoMessage( test_res_msg, "" );
				}
				catch( System.SystemException ex )
				{
					new RexBaseException( ex );
					test_res=false;
					test_res_msg = ex.Message;
				}


				if( !test_res )
					base_utils.ShowErrorMessage( test_res_msg + "\r\nподробности см. в журнале событий", "" );

				return;
			}

			if( s_conf != (RCSignaConf)null )
			{
				string test_file_name= create_test_file();

				try
				{
					new REvent( ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, "Тестирование конфигурации '" + s_conf.get_name() + "' СКЗИ процедуры подписи...", "" ).log();
					RCSignaContext sign_context = new RCSignaContext() ;
				
					test_res = sign_context.sign_file( out add_err_info, test_file_name, test_file_name, s_conf, false );
					if( test_res )
					{
						test_res_msg = "Тестирование конфигурации '" + s_conf.get_name() 
							+ "' СКЗИ процедуры подписи завершилось успешно (см журнал).";
						string log_add_info = test_res_msg + "\r\n";
						log_add_info+="Тестируемый файл:";
						log_add_info+=test_file_name;

						new REvent( ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, test_res_msg, log_add_info).log();
						base_utils.ShowInfoMessage( test_res_msg, "" );
					}
					else
					{
						test_res_msg = add_err_info;
						new REvent( ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_USER, "Тестирование конфигурации '" + s_conf.get_name() 
							+ "' СКЗИ процедуры подписи завершилось неудачно!", test_res_msg).log();
					}
				}
				catch( System.SystemException ex )
				{
					new RexBaseException( ex );
					test_res=false;
					test_res_msg = ex.Message;
				}


				if( !test_res )
					base_utils.ShowErrorMessage( test_res_msg + "\r\nподробности см. в журнале событий", "" );

				return;
			}

			RCWerbaContact w_cont=(RCWerbaContact)null;
			RCWerbaContact[] wc_list=(RCWerbaContact[])null;
			wconf.get_contacts_list( out wc_list);
            if( wc_list.Length == 0 )
            {
            	base_utils.ShowErrorMessage( "В конфигурации нет ключей. Добавте хотя бы один.", "" );
				return ;
            }

			CFormDlgWTestSelect frm_w_cont = new CFormDlgWTestSelect();
			frm_w_cont.w_cont_list = wc_list ;
			frm_w_cont.is_need_sec_arg = false;
			frm_w_cont.arg_info1 = "Выберите ключ подписи:";
			if( frm_w_cont.ShowDialog() != DialogResult.OK )
				return ;

			if( frm_w_cont.sel_ind1 == (-1) )
				return ;

			w_cont = wc_list[ frm_w_cont.sel_ind1 ];
			if( w_cont != null )
				w_cont.cache_w_conf( fdata );

			string test_file_name2 = create_test_file();

			try
			{
				new REvent( ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, "Тестирование конфигурации '"+ wconf.get_name() 
					+ "' СКЗИ процедуры подписи...", "" ).log();
				WerbaContext wcont = new WerbaContext();
				test_res = wcont.sign_file( test_file_name2, test_file_name2, w_cont, out add_err_info );
				if( test_res )
				{
					test_res_msg = "Тестирование конфигурации '" + wconf.get_name() + "' СКЗИ процедуры подписи завершилось успешно (см журнал).";
					string log_add_info = test_res_msg + "\r\n";
					log_add_info+="Тестируемый файл:";
					log_add_info += test_file_name2;
					
					new REvent( ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, test_res_msg, log_add_info ).log();
					base_utils.ShowInfoMessage( test_res_msg, "" );
				}
				else
				{
					test_res_msg = add_err_info;
					new REvent( ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_USER, "Тестирование конфигурации '" + wconf.get_name() + "' СКЗИ процедуры подписи завершилось неудачно!", test_res_msg).log();
				}
			}
			catch( System.SystemException ex )
			{
				new RexBaseException( ex );
				test_res=false;
				test_res_msg = ex.Message;
			}


			if( !test_res )
				base_utils.ShowErrorMessage( test_res_msg + "\r\nподробности см. в журнале событий", "" );
		}

	}
}
