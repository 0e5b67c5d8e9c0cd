using System.Windows.Forms;
using Microsoft.Win32;

namespace ixvobex
{
	/// <summary>
	/// Описание класса CFormWerba.
	/// </summary>
	internal partial class CFormWerba:Form
	{

	}
}
