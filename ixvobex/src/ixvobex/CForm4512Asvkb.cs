/*
 * Dialog for editing four outgoing directory paths. The caller fills the public fields before
 * showing it, Load copies them into the text boxes, and OK writes the trimmed text back and closes
 * with DialogResult.OK. Closing any other way leaves the fields unchanged.
 */
using System;
using System.Windows.Forms;


namespace ixvobex
{
    public partial class CForm4512Asvkb : Form
    {
        public string dir_esvt_outgoing = "";
        public string dir_ekvt_outgoing = "";
        public string dir_eskr_outgoing = "";
        public string dir_ekkr_outgoing = "";

        public CForm4512Asvkb()
        {
            InitializeComponent();
        }

        private void BtnOk_Click( object sender, EventArgs e )
        {
            // Trimming turns a box holding only spaces into an empty path.
            dir_ekkr_outgoing     = edtEkkrEncDir.Text.Trim();
            dir_eskr_outgoing     = edtEskrEncDir.Text.Trim();
            dir_ekvt_outgoing     = edtEkvtEncDir.Text.Trim();
            dir_esvt_outgoing     = edtEsvtEncDir.Text.Trim();
            DialogResult          = DialogResult.OK;
            Close();
        }

        private void CForm4512Asvkb_Load( object sender, EventArgs e )
        {
            edtEkkrEncDir.Text = dir_ekkr_outgoing;
            edtEskrEncDir.Text = dir_eskr_outgoing;
            edtEkvtEncDir.Text = dir_ekvt_outgoing;
            edtEsvtEncDir.Text = dir_esvt_outgoing;
        }
    }
}
