/*
 * Edits one of two kinds of contact in a modal dialog, chosen by whether cr_contact is set: a
 * crypto certificate contact, or otherwise a Signa contact that belongs to the configuration in
 * w_parent. The caller sets the public fields before showing the form. The Load handler fills the
 * controls and locks the ones that may not change. The OK handler checks the input, writes it back
 * into the same object it was given, and sets DialogResult to OK. Cancel leaves the object
 * untouched.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;

namespace ixvobex
{
    public partial class CFormSContactEdit : Form
    {
        /// <summary>
        /// Sets whether the caption reads as adding or editing; it does not change what is saved.
        /// </summary>
        public bool is_new;
        /// <summary>
        /// Signa contact being edited in place; it is used only when cr_contact is null, and then
        /// both it and w_parent must be set.
        /// </summary>
        public RCSignaContact w_contact;
        public RCSignaConf w_parent;
        /// <summary>
        /// When this is non-null the form works in crypto mode, and w_contact and w_parent are
        /// ignored.
        /// </summary>
        public RCCryptoContact cr_contact;
        public CFormSContactEdit()
        {
            InitializeComponent();
        }

        private void CFormSContactEdit_Load(object sender, EventArgs e)
        {
            // In crypto mode only the name, PIN and signing mode can be edited; every field that
            // describes the certificate is shown read-only. This matches what btnOk_Click writes
            // back.
            if (cr_contact != null)
            {

                edtName.Text = cr_contact.get_name();
                edtROSerName.Text = "";
                edtROSerName.ReadOnly = true;
                if (is_new ){
                    this.Text = "Добавление нового сертификата Крипто-Про:";
                }
                else
                {
                    this.Text = "Редактирование сертификата Крипто-Про:";
                }
                // The certificate field shows the same get_name value as the name box, not a
                // separate subject string.
                edtSubjFull.Text = cr_contact.get_name();
                edtSubjFull.ReadOnly = true;
                edtKeyId.Text = cr_contact.get_thumb_print();
                edtKeyId.ReadOnly = true;
                edtOwnerName.Text = cr_contact.get_issuer();
                edtOwnerName.ReadOnly = true;
                edtOwnerOrg.Text = cr_contact.get_s_org();
                edtOwnerOrg.ReadOnly = true;
                lbPin.Visible = true; edtPin.Visible = true;
                edtPin.Text = cr_contact.get_pin_raw();
                cmbSignMode.Visible = true;
                // заполним режимы
                List<string> lst = new List<string>();
                // The combo is filled with the display strings of the four modes, in this order;
                // the string form is turned back into a mode on save with StrToERCSignCryptoMode.
                lst.Add(RCCryptoContext.ERCSignCryptoModeToStr(RCCryptoContext.ERCSignCryptoMode.RC_SIGN_NONE));
                lst.Add(RCCryptoContext.ERCSignCryptoModeToStr(RCCryptoContext.ERCSignCryptoMode.RC_SIGN_ALL_CHAIN));
                lst.Add(RCCryptoContext.ERCSignCryptoModeToStr(RCCryptoContext.ERCSignCryptoMode.RC_SIGN_EXL_ROOT));
                lst.Add(RCCryptoContext.ERCSignCryptoModeToStr(RCCryptoContext.ERCSignCryptoMode.RC_SIGN_END_ONLY));
                cmbSignMode.Items.Clear();
                cmbSignMode.Items.AddRange(lst.ToArray());
                // Items are matched by string against the contact's current mode. If nothing
                // matches, idx stays 0 and the first entry, RC_SIGN_NONE, is selected, so the
                // combo always has a selection before OK can be pressed.
                int idx = 0;
                for(int i = 0; i < cmbSignMode.Items.Count; i++)
                    {
                    if (cmbSignMode.Items[i].ToString() == RCCryptoContext.ERCSignCryptoModeToStr(cr_contact.get_sign_mode()))
                    {
                        idx = i;
                        break;
                    }
                    }
                cmbSignMode.SelectedIndex = idx;
            }
            else
            {
                edtName.Text = w_contact.get_name();
                edtROSerName.Text = w_parent.get_name();
                if (is_new)
                {
                    this.Text = "Добавление нового абонента СКЗИ-Сигнатура:";
                }
                else
                {
                    this.Text = "Редактирование абонента СКЗИ-Сигнатура:";
                }
                edtSubjFull.Text = w_contact.get_cert();
                edtKeyId.Text = w_contact.get_key_id();
                edtOwnerName.Text = w_contact.get_own();
                edtOwnerOrg.Text = w_contact.get_own_org();
                // The PIN and signing-mode controls apply only to crypto contacts, so they are
                // hidden here.
                lbPin.Visible = false; edtPin.Visible = false;
                cmbSignMode.Visible = false;
            }


        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
            Close();
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            // сохранить данные контакта в списке и закрыть
            if(cr_contact  != null)
            {
                string s_cr_name = edtName.Text.Trim();
                if (s_cr_name == "")
                {
                    base_utils.ShowErrorMessage("Поле 'имя' должно быть заполнено", "");
                    return;
                }
                cr_contact.set_name(s_cr_name);
                cr_contact.set_raw_pin(edtPin.Text);
                cr_contact.set_sign_mode(RCCryptoContext.StrToERCSignCryptoMode(cmbSignMode.SelectedItem.ToString()));
                this.DialogResult = DialogResult.OK;
                return;
            }


            // Only the name is trimmed; the certificate, key id and owner fields are stored
            // exactly as typed.
            string s_cert, s_name, s_kid, s_org_own, s_owner;
            s_cert = edtSubjFull.Text;
            s_name = edtName.Text.Trim();
            s_kid = edtKeyId.Text;
            s_org_own = edtOwnerOrg.Text;
            s_owner = edtOwnerName.Text;
            if (s_name == "")
            {
                base_utils.ShowErrorMessage("Необходимо задать мнемоническое имя контакта!", "");
                return;
            }
            if(s_cert == "")
            {
                base_utils.ShowErrorMessage("Полный адрес сертификата должен быть задан обязательно!", "");
                return;
            }
            string s_err = "";
            bool db_ok = true;
            // The name is checked first, then the whole contact, and each failure shows its
            // message and keeps the dialog open.
            if (!base_utils.check_str_for_contact_names(s_name.Trim()))
            {
                db_ok = false;
                s_err = "недопустимые символы в мнемоническим имени обьекта!";
                base_utils.ShowErrorMessage(s_err, "");
                return;
            }
            // A temporary contact with the same id carries the new values, so the global checker
            // can validate them without w_contact being changed. If validation fails, the caller's
            // object keeps its old values.
            RCSignaContact c_contact = new RCSignaContact(w_contact.get_id(), s_name);
            c_contact.set_cert(s_cert);
            c_contact.set_key_id(s_kid);
            c_contact.set_own(s_owner);
            c_contact.set_own_org(s_org_own);
            // The shared global data is read only while holding its lock. Only the check runs
            // inside the lock; the error message is shown after the lock is released.
            lock(TrGlobal.f_data_global_locker)
            {
                if(!TrGlobal.f_data_global.create_checker().check_signa_contact(c_contact,out s_err))
                {
                    db_ok = false;
                }
            }
            if(!db_ok)
            {
                base_utils.ShowErrorMessage(s_err, "");
                return;
            }
            // ok
            w_contact.set_name(s_name);
            w_contact.set_cert(s_cert);
            w_contact.set_key_id(s_kid);
            w_contact.set_own(s_owner);
            w_contact.set_own_org(s_org_own);
            this.DialogResult = DialogResult.OK;
        }
    }
}
