/*
 * Declares the native Crypt32.dll CryptoAPI message and certificate functions, the structs they
 * exchange and the flag, type and OID constants used with them, so managed code can build and
 * decode CMS messages. Each struct mirrors a native layout field by field, because the marshaller
 * copies fields in declaration order and any reordering or type change would shift every later
 * offset. A typical flow opens a message handle with CryptMsgOpenToEncode or CryptMsgOpenToDecode,
 * feeds data through CryptMsgUpdate, reads results with CryptMsgGetParam or acts on them with
 * CryptMsgControl, and releases the handle with CryptMsgClose.
 */
using rc_tran;
using lornevan;
using System;
using System.Runtime.InteropServices;

namespace lornevan
{
    class CMSWin32
    {
        internal struct CMSG_CTRL_DECRYPT_PARA
        {
            internal UInt32 cbSize;
            internal IntPtr hCryptProv;
            internal UInt32 dwKeySpec;
            internal UInt32 dwRecipientIndex;
            /// <summary>
            /// Stores the given size in cbSize, which the native API reads to know which struct
            /// version it got; callers pass the marshalled size. Creating the struct with its
            /// default constructor instead leaves cbSize at 0.
            /// </summary>
            public CMSG_CTRL_DECRYPT_PARA(int size)
            {
                this.cbSize = (UInt32)size;
                this.hCryptProv = IntPtr.Zero;
                this.dwKeySpec = 0;
                this.dwRecipientIndex = 0;
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct CMSG_ENVELOPED_ENCODE_INFO
        {
            public UInt32 cbSize;
            public IntPtr hCryptProv;
            public CRYPT_ALGORITHM_IDENTIFIER ContentEncryptionAlgorithm;
            public IntPtr pvEncryptionAuxInfo;
            public UInt32 cRecipients;
            public IntPtr rgpRecipients;
            public IntPtr rgCmsRecipients;
            public UInt32 cCertEncoded;
            public IntPtr rgCertEncoded;
            public UInt32 cCrlEncoded;
            public IntPtr rgCrlEncoded;
            public UInt32 cAttrCertEncoded;
            public IntPtr rgAttrCertEncoded;
            public UInt32 cUnprotectedAttr;
            public IntPtr rgUnprotectedAttr;
            /// <summary>
            /// Zeroes every pointer and count so that only the fields the caller sets afterwards
            /// are seen by native code; cbSize again comes from the caller.
            /// </summary>
            public CMSG_ENVELOPED_ENCODE_INFO(int size)
            {
                this.cbSize = (UInt32)size;
                this.hCryptProv = IntPtr.Zero;
                this.ContentEncryptionAlgorithm = new CRYPT_ALGORITHM_IDENTIFIER();
                this.pvEncryptionAuxInfo = IntPtr.Zero;
                this.cRecipients = 0;
                this.rgpRecipients = IntPtr.Zero;
                this.rgCmsRecipients = IntPtr.Zero;
                this.cCertEncoded = 0;
                this.rgCertEncoded = IntPtr.Zero;
                this.cCrlEncoded = 0;
                this.rgCrlEncoded = IntPtr.Zero;
                this.cAttrCertEncoded = 0;
                this.rgAttrCertEncoded = IntPtr.Zero;
                this.cUnprotectedAttr = 0;
                this.rgUnprotectedAttr = IntPtr.Zero;
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct BLOB
        {
            /// <summary>
            /// Signed here, while CRYPTOAPI_BLOB and CRYPT_INTEGER_BLOB use UInt32; both are four
            /// bytes, so the layout is the same.
            /// </summary>
            public Int32 cbData;
            public IntPtr pbData;
        }
        [StructLayout(LayoutKind.Sequential)]
        public struct CERT_CONTEXT
        {
            public Int32 dwCertEncodingType;
            public IntPtr pbCertEncoded;
            public Int32 cbCertEncoded;
            public IntPtr pCertInfo;
            public IntPtr hCertStore;
        }
        [StructLayout(LayoutKind.Sequential)]
        public struct CERT_ID
        {
            public Int32 dwIdChoice;
            /// <summary>
            /// One blob stands in for all three identifier kinds, and dwIdChoice says how its bytes
            /// are read.
            /// </summary>
            public BLOB IssuerSerialNumberOrKeyIdOrHashId;
        }
        [StructLayout(LayoutKind.Sequential)]
        public struct CERT_INFO
        {
            public Int32 dwVersion;
            public CRYPT_INTEGER_BLOB SerialNumber;
            public CRYPT_ALGORITHM_IDENTIFIER SignatureAlgorithm;
            public CRYPTOAPI_BLOB Issuer;
            /// <summary>
            /// A FILETIME is one 64-bit value split into two 32-bit halves, low half first.
            /// </summary>
            public FILETIME NotBefore;
            public FILETIME NotAfter;
            public CRYPTOAPI_BLOB Subject;
            public CERT_PUBLIC_KEY_INFO SubjectPublicKeyInfo;
            public CRYPT_BIT_BLOB IssuerUniqueId;
            public CRYPT_BIT_BLOB SubjectUniqueId;
            public Int32 cExtension;
            public IntPtr rgExtension;
        }
        [StructLayout(LayoutKind.Sequential)]
        public struct CERT_PUBLIC_KEY_INFO
        {
            public CRYPT_ALGORITHM_IDENTIFIER Algorithm;
            public CRYPT_BIT_BLOB PublicKey;
        }
        [StructLayout(LayoutKind.Sequential)]
        public struct CMSG_SIGNED_ENCODE_INFO
        {
            public Int32 cbSize;
            public Int32 cSigners;
            public IntPtr rgSigners;
            public Int32 cCertEncoded;
            public IntPtr rgCertEncoded;
            public Int32 cCrlEncoded;
            public IntPtr rgCrlEncoded;
            public Int32 cAttrCertEncoded;
            public IntPtr rgAttrCertEncoded;
        }
        [StructLayout(LayoutKind.Sequential)]
        public struct CMSG_STREAM_INFO
        {
            public Int32 cbContent;
            // declare and set the delegate in user code
            public StreamOutputCallbackDelegate pfnStreamOutput;

            // Declare but do not set the
            // various data structures to be used by the delegate
            public IntPtr pvArg;
        }
        // This delegate is not planned to be set by the unmanaged DLL wrapper
        public delegate bool StreamOutputCallbackDelegate(IntPtr pvArg, IntPtr pbData,
        Int32 cbData, bool fFinal);
        [StructLayout(LayoutKind.Sequential)]
        public struct CRYPTOAPI_BLOB
        {
            public UInt32 cbData;
            public IntPtr pbData;
        }
        [StructLayout(LayoutKind.Sequential)]
        public struct CRYPT_ALGORITHM_IDENTIFIER
        {
            /// <summary>
            /// Marshalled as a null-terminated single-byte char pointer, which is the form
            /// CryptoAPI expects for OID strings.
            /// </summary>
            [MarshalAs(UnmanagedType.LPStr)]
            public string pszObjId;
            public BLOB Parameters;

        }
        [StructLayout(LayoutKind.Sequential)]
        public struct CRYPT_BIT_BLOB
        {
            public UInt32 cbData;
            public IntPtr pbData;
            public UInt32 cUnusedBits;
        }
        [StructLayout(LayoutKind.Sequential)]
        public struct CRYPT_INTEGER_BLOB
        {
            public UInt32 cbData;
            public IntPtr pbData;
        }
        [StructLayout(LayoutKind.Sequential)]
        public struct FILETIME
        {
            public Int32 dwLowDateTime;
            public Int32 dwHighDateTime;
        }

        // dwMsgEncodingType possible values
        public const Int32 X509_ASN_ENCODING = 0x00000001;
        public const Int32 PKCS_7_ASN_ENCODING = 0x00010000;
        /// <summary>
        /// Combines both flags into 0x00010001, so a single value covers message and certificate
        /// encoding.
        /// </summary>
        public const Int32 MY_HEADERS_PKCS_7_ASN_ENCODING = PKCS_7_ASN_ENCODING | X509_ASN_ENCODING;

        // dwMsgType possible values
        public const Int32 CMSG_SIGNED = 2;
        public const Int32 CMSG_ENVELOPED = 3;

        // dwFlags possible values
        public const Int32 CMSG_DETACHED_FLAG = 0x00000004;
        // This flag specifies, that the envelope raw structure will be wrapped to CMS envelope structure
        public const Int32 CMSG_CONTENTS_OCTETS_FLAG = 0x00000010;
        public const Int32 CMSG_CMS_ENCAPSULATED_CONTENT_FLAG = 0x00000040;


        public const Int32 AT_KEYEXCHANGE = 1;
        public const Int32 AT_SIGNATURE = 2;

        public const string szOID_OIWSEC_sha1 = "1.3.14.3.2.26";

        public const string szOID_CP_GOST_R3411 = "1.2.643.2.2.9";

        public const string szOID_CP_GOST_R3410_2012_256 = "1.2.643.7.1.1.3.2"; //ГОСТ Р 34.10 - 2012 с ключом 256 бит                          

        public const string szOID_CP_GOST_GOST89 = "1.2.643.2.2.21"; //ГОСТ 28147-89             

        public const string szOID_CP_GOST_GR3412_M = "1.2.643.7.1.1.5.1.1";

        public const string szOID_CP_GOST_ERROR = "1.2.643.7.1.1.5.2.1";

        public const int CRYPT_ACQUIRE_COMPARE_KEY_FLAG = 4;
        public const int CRYPT_ACQUIRE_CACHE_FLAG = 1;

        public const int CMSG_ENVELOPE_ALGORITHM_PARAM = 15;

        public const int CMSG_RECIPIENT_COUNT_PARAM = 17;
        public const int CMSG_RECIPIENT_INFO_PARAM = 19;

        /// <summary>
        /// Held as UInt32 because the value exceeds Int32.MaxValue (2147483647) and would not fit a
        /// signed constant.
        /// </summary>
        public const UInt32 CRYPT_E_STREAM_MSG_NOT_READY = 2148077584;

        public const int CMSG_CTRL_VERIFY_SIGNATURE = 1;
        public const int CMSG_CTRL_DECRYPT = 2;

        public const int CMSG_CERT_PARAM = 12;
        public const int CMSG_SIGNER_CERT_INFO_PARAM = 7;

        public const int CERT_STORE_PROV_MSG = 1;
        public const int CERT_CLOSE_STORE_FORCE_FLAG = 0x00000001;

        /// <summary>
        /// This declaration takes only the enveloped encode info by ref, so the signed encode
        /// struct cannot be passed through it. SetLastError lets callers read the failure code
        /// through Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("Crypt32.dll", SetLastError = true)]
        public static extern IntPtr CryptMsgOpenToEncode(Int32 dwMsgEncodingType, Int32 dwFlags, Int32 dwMsgType,
            ref CMSG_ENVELOPED_ENCODE_INFO pvMsgEncodeInfo, string pszInnerContentObjID, ref CMSG_STREAM_INFO pStreamInfo);

        /// <summary>
        /// Passing IntPtr.Zero for hCryptProv and pRecipientInfo leaves provider and recipient
        /// choice to later CryptMsgControl calls; the stream info makes decoded output arrive
        /// through the callback.
        /// </summary>
        [DllImport("Crypt32.dll", SetLastError = true)]
        public static extern IntPtr CryptMsgOpenToDecode(Int32 dwMsgEncodingType, Int32 dwFlags, Int32 dwMsgType,
            IntPtr hCryptProv, IntPtr pRecipientInfo, ref CMSG_STREAM_INFO pStreamInfo);

        [DllImport("Crypt32.dll", SetLastError = true)]
        public static extern bool CertCompareCertificateName(Int32 dwCertEncodingType, IntPtr pCertName1, IntPtr pCertName2);

        [DllImport("Crypt32.dll", SetLastError = true)]
        public static extern bool CertCompareIntegerBlob(IntPtr pInt1, IntPtr pInt2);

        /// <summary>
        /// When pfCallerFreeProv comes back true, the caller owns the returned provider handle and
        /// must release it.
        /// </summary>
        [DllImport("Crypt32.dll", SetLastError = true)]
        public static extern bool CryptAcquireCertificatePrivateKey(IntPtr pCert, Int32 dwFlags,
            IntPtr pvReserved, ref IntPtr phCryptProv, ref Int32 pdwKeySpec, ref bool pfCallerFreeProv);

        [DllImport("Crypt32.dll", SetLastError = true)]
        public static extern bool CryptMsgClose(IntPtr hCryptMsg);

        /// <summary>
        /// Data may be fed in several calls; fFinal must be true on the last one so the message can
        /// be completed.
        /// </summary>
        [DllImport("Crypt32.dll", SetLastError = true)]
        public static extern bool CryptMsgUpdate(IntPtr hCryptMsg, IntPtr pbData, Int32 cbData, bool fFinal);

        /// <summary>
        /// With pvData set to IntPtr.Zero, pcbData returns the size needed, so callers can allocate
        /// a buffer and call again.
        /// </summary>
        [DllImport("Crypt32.dll", SetLastError = true)]
        public static extern bool CryptMsgGetParam(IntPtr hCryptMsg, Int32 dwParamType, Int32 dwIndex, IntPtr pvData, ref Int32 pcbData);

        [DllImport("Crypt32.dll", SetLastError = true)]
        public static extern bool CryptMsgControl(IntPtr hCryptMsg, Int32 dwFlags, Int32 dwCtrlType, IntPtr pvCtrlPara);

        /// <summary>
        /// The provider is passed as a small integer such as CERT_STORE_PROV_MSG rather than as a
        /// string name.
        /// </summary>
        [DllImport("Crypt32.dll", SetLastError = true)]
        public static extern IntPtr CertOpenStore(Int32 lpszStoreProvider, Int32 dwMsgAndCertEncodingType, IntPtr hCryptProv, Int32 dwFlags, IntPtr pvPara);
        [DllImport("Crypt32.dll", SetLastError = true)]
        public static extern IntPtr CertGetSubjectCertificateFromStore(IntPtr hCertStore, Int32 dwCertEncodingType, IntPtr pCertId);


    }
}
