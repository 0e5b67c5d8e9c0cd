using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ixvobex
{
    /// <summary>
    /// Подсветка макросов вида &lt;...&gt; в полях масок (RichTextBox) окон редактирования операций.
    /// Обработчики подключаются к TextChanged. Макрос выделяется синим; в полях масок ВПБР, где
    /// набор макросов известен, неизвестный макрос выделяется красным.
    /// </summary>
    static class CRSyntHighLite
    {
        /// <summary>
        /// Макросы масок ВПБР (см. справку CFormRuleVPBROut); маска времени &lt;yyyy MM dd...&gt;
        /// проверяется отдельно.
        /// </summary>
        static readonly string[] vpbr_macros =
        {
            "<#.IRD>", "<GUID>", "<GUID_ST>", "<SUB_DIR>", "<RES_NAME>", "<RES_EXT>"
        };

        static readonly string[] vpbr_crt_macros =
        {
            "<CRT_NUM>", "<CRT_NUM_ALW>"
        };

        public static void op_text_input_changed(object sender, EventArgs e)
        {
            highlite(sender as RichTextBox, null);
        }

        public static void res_text_input_changed(object sender, EventArgs e)
        {
            highlite(sender as RichTextBox, null);
        }

        public static void res_text_input_changed_epvv_in(object sender, EventArgs e)
        {
            highlite(sender as RichTextBox, null);
        }

        public static void res_secondary_text_input_changed(object sender, EventArgs e)
        {
            highlite(sender as RichTextBox, null);
        }

        public static void vpbr_out_res_text_input_changed(object sender, EventArgs e)
        {
            highlite(sender as RichTextBox, new List<string>(vpbr_macros));
        }

        public static void vpbr_out_res_text_input_changed_crt(object sender, EventArgs e)
        {
            List<string> known = new List<string>(vpbr_macros);
            known.AddRange(vpbr_crt_macros);
            highlite(sender as RichTextBox, known);
        }

        /// <summary>
        /// Маска времени: внутри скобок только символы формата даты и разделители.
        /// </summary>
        static bool is_time_macro(string macro)
        {
            string body = macro.Substring(1, macro.Length - 2);
            if (body.Trim() == "")
            {
                return false;
            }
            foreach (char c in body)
            {
                if ("yMdHhms .-_:".IndexOf(c) < 0)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// known == null - любой макрос считается допустимым.
        /// </summary>
        static void highlite(RichTextBox rt, List<string> known)
        {
            if (rt == null)
            {
                return;
            }
            int sel_start = rt.SelectionStart;
            int sel_len = rt.SelectionLength;
            string text = rt.Text;

            rt.SelectAll();
            rt.SelectionColor = Color.Black;
            int pos = 0;
            while (pos < text.Length)
            {
                int open = text.IndexOf('<', pos);
                if (open < 0)
                {
                    break;
                }
                int close = text.IndexOf('>', open + 1);
                if (close < 0)
                {
                    break;
                }
                string macro = text.Substring(open, close - open + 1);
                Color clr = Color.Blue;
                if (known != null && !known.Contains(macro) && !is_time_macro(macro))
                {
                    clr = Color.Red;
                }
                rt.Select(open, close - open + 1);
                rt.SelectionColor = clr;
                pos = close + 1;
            }
            rt.Select(sel_start, sel_len);
            // Набираемый дальше текст снова пишется черным.
            if (sel_len == 0)
            {
                rt.SelectionColor = Color.Black;
            }
        }
    }
}
