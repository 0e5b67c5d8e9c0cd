/*
 * Holds the portal connection settings with validation, comparison and copying, plus a
 * StringWriter that reports UTF-8. PortalConfig compares only the connection fields, copies every
 * field, and asks for proxy credentials only when a proxy is enabled.
 */
using System.Text;
using ixvobex;

namespace rc_tran
{
    /// <summary>
    /// Text is still kept as a .NET string; overriding Encoding only changes what consumers reading
    /// TextWriter.Encoding see, such as an XML declaration, which would otherwise say UTF-16.
    /// </summary>
    public sealed class StringWriterUtf8 : System.IO.StringWriter
    {
        public StringWriterUtf8()
        {
            stringWriterEncoding = Encoding.UTF8;
        }
        private readonly Encoding stringWriterEncoding;

        public override Encoding Encoding
        {
            get
            {
                return stringWriterEncoding;
            }
        }
    }

    public class PortalConfig
    {
        public string Url;
        public string Username;
        public string Password;
        public bool UseProxy;
        public string ProxyUrl;
        public string ProxyUserName;
        public string ProxyPassword;
        public bool ReceiveOutBox;

        //с версии 3.0
        public bool StopOnDbError = true;
        public int SendPeriodSeconds = 30;
        public int ReceivePeriodMinutes = 1;
        public int ReceiveDepthMinutes = 60;
        public int InactivityDelaySec = 30;
        public int ReceiptCheckDepthHours = 48;
        public string LicenseKey = string.Empty;

        public PortalConfig()
        {
        }

        /// <summary>
        /// Compares only URL, credentials and proxy settings; ReceiveOutBox, the timing fields,
        /// StopOnDbError and LicenseKey are ignored, so configs differing only there count as
        /// equal. A null argument throws NullReferenceException.
        /// </summary>
        public bool check_is_equal_to(PortalConfig _other)
        {
            if (base_utils.get_safe_str_val(Url) != base_utils.get_safe_str_val(_other.Url))
                return false;
            if (base_utils.get_safe_str_val(Username) != base_utils.get_safe_str_val(_other.Username))
                return false;
            if (base_utils.get_safe_str_val(Password) != base_utils.get_safe_str_val(_other.Password))
                return false;
            if (base_utils.get_safe_str_val(ProxyUrl) != base_utils.get_safe_str_val(_other.ProxyUrl))
                return false;
            if (base_utils.get_safe_str_val(ProxyPassword) != base_utils.get_safe_str_val(_other.ProxyPassword))
                return false;
            if (base_utils.get_safe_str_val(ProxyUserName) != base_utils.get_safe_str_val(_other.ProxyUserName))
                return false;
            if (UseProxy != _other.UseProxy)
                return false;
            return true;
        }
        
        /// <summary>
        /// Copies all fifteen fields; strings are immutable, so sharing their references with the
        /// source is harmless.
        /// </summary>
        public PortalConfig(PortalConfig _other)
        {
            this.Url = _other.Url;
            this.Username = _other.Username;
            this.Password = _other.Password;
            this.UseProxy = _other.UseProxy;
            this.ProxyUrl = _other.ProxyUrl;
            this.ProxyUserName = _other.ProxyUserName;
            this.ProxyPassword = _other.ProxyPassword;
            this.ReceiveOutBox = _other.ReceiveOutBox;
            this.StopOnDbError = _other.StopOnDbError;
            this.SendPeriodSeconds = _other.SendPeriodSeconds;
            this.ReceivePeriodMinutes = _other.ReceivePeriodMinutes;
            this.ReceiveDepthMinutes = _other.ReceiveDepthMinutes;
            this.InactivityDelaySec = _other.InactivityDelaySec;
            this.ReceiptCheckDepthHours = _other.ReceiptCheckDepthHours;
            this.LicenseKey = _other.LicenseKey;
        }
        public bool is_valid()
        {
            if (string.IsNullOrEmpty(Url))
                return false;
            if (string.IsNullOrEmpty(Username))
                return false;
            if (string.IsNullOrEmpty(Password))
                return false;
            // Proxy URL and credentials are required only while UseProxy is true; a disabled proxy
            // with empty fields still passes.
            if (UseProxy)
            {
                if (string.IsNullOrEmpty(ProxyUserName))
                    return false;
                if (string.IsNullOrEmpty(ProxyPassword))
                    return false;
                if (string.IsNullOrEmpty(ProxyUrl))
                    return false;
            }
            return true;
        }
    }
}
