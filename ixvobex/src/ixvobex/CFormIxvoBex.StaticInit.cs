/*
 * Gives the form class an explicit static constructor whose body does no work.
 */
using RcTranCore;
using System.IO.Compression;
using System.Net;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Forms;
using static System.Net.WebRequestMethods;

namespace ixvobex
{
    internal partial class CFormIxvoBex : Form
    {
        /// <summary>
        /// The runtime runs this once, before the first instance is created or any static member is
        /// used.
        /// </summary>
        static CFormIxvoBex()
        {
        }
    }
}
