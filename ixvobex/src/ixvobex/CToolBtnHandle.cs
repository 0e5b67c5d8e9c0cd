using System.Windows.Forms;

namespace ixvobex {
	public delegate void DelegateOnToolBtnClick ();

	/// <summary>
	/// Кнопка панели инструментов формы: подпись, текст подсказки и обработчик нажатия.
	/// По нажатию кнопки обработчик вызывается в потоке главной формы.
	/// </summary>
	class CToolBtnHandle {
		public CToolBtnHandle (string capt, DelegateOnToolBtnClick _click_handle, string tip_caption = "") {
			btn_caption = capt;
			delegate_click = _click_handle;
			// An empty tip falls back to the caption, so every button has a tooltip.
			if (tip_caption == "") {
				btn_tool_tip_text = capt;
			} else {
				btn_tool_tip_text = tip_caption;
			}
		}

		public string get_caption {
			get {
				return btn_caption;
			}
		}
		public string get_tool_tip_caption {
			get {
				return btn_tool_tip_text;
			}
		}

		/// <summary>
		/// Invoke runs the handler on the main form's thread and blocks until it returns.
		/// </summary>
		public void on_click() {
			if (this.delegate_click == null) {
				return;
			}
			CFormIxvoBex.pFormIxvoBex.Invoke(this.delegate_click);
		}

		protected DelegateOnToolBtnClick delegate_click;
		protected string btn_caption = "";
		protected string btn_tool_tip_text = "";
	}
}
