/*
 * Wraps one of three sources as an entry of a message list and a node of a tree: an ActiveKoReq
 * read from a database row, an RP5ReceiptInfo, or an RP5ReceiptFileInfo, with an optional link to
 * a parent element. cache_info fills the cached title, summary and body texts from whichever
 * source is set. get_full_info, get_file_info and create_node_item only read those cached texts,
 * so cache_info must run first for them to show anything. create_lv_item builds list columns from
 * the ActiveKoReq alone, while the image, colour and backup-path getters branch on which source is
 * non-null.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Npgsql;

namespace ixvobex
{
    public class R5930ListElem : RMessageListElemBase
    {        
        /// <summary>
        /// Each constructor sets at most one of these three sources and leaves the others null;
        /// most methods below choose their branch by which one is non-null.
        /// </summary>
        protected lkcb_workflow.RP5ReceiptInfo receipt_info;
        protected lkcb_workflow.ActiveKoReq es_element;
        protected lkcb_workflow.RP5ReceiptFileInfo receipt_file_info;
        /// <summary>
        /// Enclosing element in the tree; it stays null for elements built from a reader or with no
        /// arguments unless set_parent is called.
        /// </summary>
        protected R5930ListElem _parent_ptr;


        // текст для панели информации
        protected String summary_text_info = "";

        // текст панели тела документа
        protected String inf_body_content = "<<ДАННЫЕ НЕ ЗАГРУЖЕНЫ>>";

        // имя узла
        protected String elem_title_name = "";


        /// <summary>
        /// Leaves every source null, so cache_info with a connection only resets the texts and sets
        /// the body placeholder, and get_img_for_tree returns 0.
        /// </summary>
        public R5930ListElem()
        {
           
        }

        public lkcb_workflow.ActiveKoReq get_es_element()
        {
            return es_element;
        }

        /// <summary>
        /// Does nothing for receipt elements, which have no ActiveKoReq to load a parent for.
        /// </summary>
        public void try_load_parent_es(PsDb db_conn)
        {
            if(es_element!=null)
            {
                es_element.try_load_parent_es(db_conn);
            }
        }


        /// <summary>
        /// Builds the element from the reader's current row; the inherited id is copied from the
        /// file id of the new ActiveKoReq so the element and its database record share one key.
        /// </summary>
        public R5930ListElem(NpgsqlDataReader reader)
        {
            es_element = new lkcb_workflow.ActiveKoReq(reader);
            id = es_element.get_db_file_id;
        }


        public R5930ListElem get_p_parent
        {
            get
            {
                return _parent_ptr;
            }
        }

        public string elem_name { get { return elem_title_name; } }     

        public R5930ListElem(lkcb_workflow.RP5ReceiptInfo _receipt_info, R5930ListElem p_parent)
        {
            receipt_info = _receipt_info;
            _parent_ptr = p_parent;
        }

        public R5930ListElem(lkcb_workflow.RP5ReceiptFileInfo  _receipt_file_info, R5930ListElem p_parent)
        {
            receipt_file_info = _receipt_file_info;
            _parent_ptr = p_parent;
        }

        public override bool get_is_space_element()
        {
            return false;
        }

        public override bool get_is_min_max_element()
        {
            return false;
        }


        /// <summary>
        /// Title and summary separated by a blank line; both parts are empty until cache_info has
        /// run.
        /// </summary>
        public string get_full_info()
        {
            return elem_title_name +":\r\n\r\n"+summary_text_info;
        }


        public string get_file_info()
        {
            return inf_body_content;
        }

        /// <summary>
        /// Only the ActiveKoReq form has an absolute path, passed through complete_dir_path;
        /// receipt elements get an empty string.
        /// </summary>
        public string get_abs_path()
        {
            String res = "";

            if (es_element != null)
            {
                return file_utils.complete_dir_path( es_element.get_abs_path );
            }

            return res;
        }

        /// <summary>
        /// Returns the backup path of the ActiveKoReq or of the receipt file, whichever is set; a
        /// receipt info element gets an empty string.
        /// </summary>
        public string get_full_backup_path()
        {
            String res = "";

            if (es_element != null)
            {
                res = es_element.get_backup_es_f_path;
            }

            if (receipt_file_info != null)
            {
                res = receipt_file_info.get_backup_path;
            }

            return res;
        }

        /// <summary>
        /// Same lookup as get_full_backup_path, cut down to the directory part, so a path like
        /// "D:\bk\a.xml" gives "D:\bk"; the empty check keeps an element without a backup path
        /// returning "" instead of passing it to GetDirectoryName.
        /// </summary>
        public String get_backup_dir()
        {
            String res = "";

            if (es_element != null)
            {
                res = es_element.get_backup_es_f_path;
            }

            if (receipt_file_info != null)
            {
                res = receipt_file_info.get_backup_path;
            }

            if(res!="")
            {
                res = System.IO.Path.GetDirectoryName(res);
            }

            return res;
        }

        public bool is_receipt_info()
        {
            if (receipt_info != null)
                return true;

            return false;
        }

        /// <summary>
        /// All three texts are cleared first, so values from an earlier call never survive; with a
        /// null connection the method stops right there and the body stays empty rather than
        /// getting the placeholder.
        /// </summary>
        public void cache_info(PsDb db_conn, Doc5930DbFactory db_factory)
        {
            summary_text_info = "";
            elem_title_name = "";
            inf_body_content = "";
            
            if (db_conn==null)
            {
                return;
            }
          
                      

            // A receipt info supplies its summary indented by four characters and a title, then
            // returns at once, so it never reaches the body placeholder step at the end.
            if (receipt_info!=null)
            {
                summary_text_info = base_utils.format_str_indent(receipt_info.get_full_info(),4);
                elem_title_name = receipt_info.get_elem_name();

                return;
            }

            if(es_element != null)
            {
                summary_text_info = es_element.get_long_info(true);
                elem_title_name = es_element.get_short_f_name();               
                // The body is fetched through db_factory by the ActiveKoReq's file id, not read
                // from the ActiveKoReq itself.
                inf_body_content = db_factory.get_file_body_by_5930_file_id(es_element.get_db_file_id);                
             
            }
            if(receipt_file_info!=null)
            {
                elem_title_name = receipt_file_info.get_elem_name();
                summary_text_info = receipt_file_info.get_summary_info();
                inf_body_content = receipt_file_info.get_file_body();
            }
            // Any source that gave no body text ends up showing the placeholder instead of an
            // empty panel.
            if (this.inf_body_content == "")
            {
                this.inf_body_content = "<<ДАННЫЕ НЕ ЗАГРУЖЕНЫ>>";
            }
        }


        /// <summary>
        /// Checked in this order: a receipt file always uses image 1, a receipt info asks its own
        /// object, an ActiveKoReq asks for image index with argument 5, and an element with no
        /// source gets 0.
        /// </summary>
        protected int get_img_for_tree()
        {
            if (receipt_file_info != null)
            {
                return 1;
            }

            if (receipt_info != null)
            {
                return receipt_info.get_img_for_tree();
            }

            if (es_element != null)
            {                
                return es_element.get_img_idx(5);
            }

            return 0;                       
        }

        /// <summary>
        /// -1 means no icon; create_lv_item then builds its item without an image index.
        /// </summary>
        protected int get_img_idx_for_msg_list()
        {
            if(es_element == null)
            {
                return -1;
            }

             return es_element.get_img_idx(0);            
        }

        /// <summary>
        /// Only an ActiveKoReq whose parse check reported an error is tinted: incoming documents
        /// get FF EE CF, all others FF E6 D2; every other element returns Color.Empty.
        /// </summary>
        protected override Color get_item_back_color()
        {
            if(es_element!=null)
            {
                if (es_element.get_parse_check_error()!="")
                {
                    if (es_element.get_io_type == ixvobex.EDocIOType.DOC_IN)
                    {
                        return Color.FromArgb(0xFF, 0xEE, 0xCF);
                    }
                    else
                    {
                        return Color.FromArgb(0xFF, 0xE6, 0xD2);
                    }
                }
            }

            return Color.Empty;
        }

 
        /// <summary>
        /// A -1 image index builds a node without images, and a null childer array builds a leaf;
        /// the four constructor forms cover both choices.
        /// </summary>
        public TreeNode create_node_item(TreeNode[] childer)
        {
            int img_idx = get_img_for_tree();
            TreeNode new_node_obj = null;
            if (img_idx == -1)
            {                
                if (childer == null)
                {
                    new_node_obj = new TreeNode(elem_title_name);
                }
                else
                {
                    new_node_obj = new TreeNode(elem_title_name, childer);
                }
            }
            else
            {                
                if (childer == null)
                {
                    new_node_obj = new TreeNode(elem_title_name, img_idx, img_idx);
                }
                else
                {
                    new_node_obj = new TreeNode(elem_title_name, img_idx, img_idx, childer);
                }
            }


            // The node's Tag keeps this element, so code handling tree events can get back from a
            // node to its element.
            new_node_obj.Tag = this;
            return new_node_obj;           
            
        }

        /// <summary>
        /// Only elements built from a database row can produce a list item, since es_element is
        /// read with no null check. Cells are filled by column title: each RCColumn in columns is
        /// looked up by its title, skipped unless is_on, and written at its col_pos in an array
        /// sized by get_max_col_number; cells left untouched stay "".
        /// </summary>
        protected override ListViewItem create_lv_item(System.Collections.SortedList columns)
        {       
            ListViewItem new_lv_item = null;
            String[] lv_item_data = new String[RCMFilterBase.get_max_col_number() ];

            for (int i = 0; i < RCMFilterBase.get_max_col_number(); i++)
            {
                lv_item_data[i] = "";
            }

            String col_val = "";
         
            String test_prefix = "";
            // Test-flow documents get this prefix on the form/date column and on the file name
            // column.
            if(es_element.get_is_test_flow)
            {
                test_prefix = "[<<ТЕСТ>>] ";
            }

            col_val = "";
            // дата загрузки
            if ( ((RCColumn)columns["Дата загрузки"]).is_on)
            {
                col_val = es_element.get_dt_create().ToString("dd.MM.yy HH:mm");

                // For incoming documents with a known send time (not MinValue) the time is
                // appended after the load time: only "HH:mm" when both fall on the same day, for
                // example " (ЛК 09:40)", otherwise the full "dd.MM.yy HH:mm".
                if(es_element.get_io_type == ixvobex.EDocIOType.DOC_IN &&
                    es_element.get_tr_dt_send != DateTime.MinValue)
                {
                    if(es_element.get_dt_create().Date == es_element.get_tr_dt_send.Date)
                    {
                        col_val = col_val + " (ЛК "+ es_element.get_tr_dt_send.ToString("HH:mm")+")";
                    }
                    else
                    {
                        col_val = col_val + " (ЛК "+ es_element.get_tr_dt_send.ToString("dd.MM.yy HH:mm")+")";
                    }
                }

                // Same rule for outgoing documents, with the "Отпр." label.
                if (es_element.get_io_type == ixvobex.EDocIOType.DOC_OUT &&
                    es_element.get_tr_dt_send != DateTime.MinValue)
                {
                    if (es_element.get_dt_create().Date == es_element.get_tr_dt_send.Date)
                    {
                        col_val = col_val + " (Отпр. " + es_element.get_tr_dt_send.ToString("HH:mm") + ")";
                    }
                    else
                    {
                        col_val = col_val + " (Отпр. " + es_element.get_tr_dt_send.ToString("dd.MM.yy HH:mm") + ")";
                    }
                }

                lv_item_data[(columns["Дата загрузки"] as RCColumn).col_pos] = col_val;
                col_val = "";
            }

            // Кф/ОД
            if (((RCColumn)columns["Код ф./отч. дт."]).is_on)
            {
                // Form code tag and report date joined by a slash, as in "<tag>/dd.MM.yy", with
                // the test prefix in front when set.
                col_val = test_prefix+lkcb_workflow.ActiveKoReq.DocIntTypeToTagName(es_element.get_cf()) + "/";

                col_val += es_element.get_otch_date().ToString("dd.MM.yy");

                lv_item_data[(columns["Код ф./отч. дт."] as RCColumn).col_pos] = col_val;
                col_val = "";
            }

            // Инициативный документ/ответ
            if (((RCColumn)columns["Инициативн./Ответн."]).is_on)
            {
                // Only incoming documents fill this cell; outgoing ones leave it empty. An
                // incoming document is either initiative, a reply naming the related element's
                // form and report date, or a reply with the fixed text when no related element is
                // loaded.
                col_val = "";
                if (es_element.get_io_type == ixvobex.EDocIOType.DOC_IN)
                {
                    if(es_element.get_is_cb_initial())
                    {
                        col_val = "Инициативное";
                    }
                    else
                    {
                        lkcb_workflow.ActiveKoReq related_es  = es_element.get_related_es;
                        if(related_es == null)
                        {
                            col_val += "Ответное (на Н/Д)";
                        }
                        else
                        {
                            col_val += "Отв. на ";
                            col_val = col_val + lkcb_workflow.ActiveKoReq.DocIntTypeToTagName(related_es.get_cf()) + "/";

                            col_val += related_es.get_otch_date().ToString("dd.MM.yy");
                        }
                    }
                }

                lv_item_data[(columns["Инициативн./Ответн."] as RCColumn).col_pos] = col_val;                
            }

            // имя файла
            if (((RCColumn)columns["Имя файла ЭС"]).is_on)
            {
                col_val = test_prefix + es_element.get_short_f_name();

                lv_item_data[(columns["Имя файла ЭС"] as RCColumn).col_pos] = col_val;
                col_val = "";
            }
            if (((RCColumn)columns["Статус сообщения"]).is_on)
            {
                col_val = es_element.get_short_p5_status_description();
                      
                lv_item_data[(columns["Статус сообщения"] as RCColumn).col_pos] = col_val;
                col_val = "";
            }

            // Регномер
            if (((RCColumn)columns["Рег. номер"]).is_on)
            {
                col_val = es_element.get_regnum_st();

                lv_item_data[(columns["Рег. номер"] as RCColumn).col_pos] = col_val;
                col_val = "";
            }


            // Статус          
            if (((RCColumn)columns["Статус ЭС"]).is_on)
            {
                col_val = es_element.get_edo_status_description(false);

                lv_item_data[(columns["Статус ЭС"] as RCColumn).col_pos] = col_val;
                col_val = "";
            }

            
            // A negative index from get_img_idx_for_msg_list gives an item with no icon.
            int icon_ind = get_img_idx_for_msg_list();
            
            if (icon_ind >= 0)
            {
                new_lv_item = new ListViewItem(lv_item_data, icon_ind);
            }
            else
            {
                new_lv_item = new ListViewItem(lv_item_data);
            }

            return new_lv_item;
        }

        /// <summary>
        /// Replaces the parent link set by a receipt constructor, or sets one for elements built
        /// without a parent.
        /// </summary>
        public void set_parent(R5930ListElem _p)
        {
            _parent_ptr = _p;
        }

    }
}
