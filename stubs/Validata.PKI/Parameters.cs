// Stand-in for the outside signature library Validata.PKI (not served): see README, "Stand-ins".
// The parameter objects RCSignaContext fills in for VcertObject.
using System;
using System.Collections.Generic;

namespace Validata.PKI
{
    public class FindParameters
    {
        public enum FindFlags { BY_SUBJECT_NAME }

        public FindFlags Flags { get; set; }
    }

    public class SignParameters
    {
        public bool Pkcs7 { get; set; }

        public bool Detached { get; set; }
    }

    public class CmsSignParameters
    {
        public bool Envelope { get; set; }
    }

    public class VerifyParameters
    {
        public bool Detached { get; set; }

        public bool DeleteSignature { get; set; }

        public bool Pkcs7 { get; set; }

        public int SignToDelete { get; set; }
    }

    public class CmsVerifyParameters
    {
        [Flags]
        public enum CmsVerifyFlags
        {
            _VERIFY_EXTRACT_AND_REMOVE_DATA = 0x01,
            _VERIFY_ALGORITHM_USE_GROST_2012 = 0x02
        }

        public CmsVerifyFlags Flags { get; set; }

        public int SignToDelete { get; set; }
    }

    public class EncryptParameters
    {
        internal List<Certificate> Receivers = new List<Certificate>();

        public bool Pkcs7 { get; set; }

        public void AddReceivers(Certificate[] receivers)
        {
            Receivers.AddRange(receivers);
        }
    }

    public class CmsEncryptParameters
    {
        [Flags]
        public enum CmsEncryptFlags
        {
            _ENCRYPT_ALGORITHM_USE_GROST_2012 = 0x01,
            _ENCRYPT_ALGORITHM_PARAMS_GROST_2015_KExp15 = 0x02
        }

        internal List<Certificate> Receivers = new List<Certificate>();

        public CmsEncryptFlags Flags { get; set; }

        public void AddReceivers(Certificate[] receivers)
        {
            Receivers.AddRange(receivers);
        }
    }

    public class DecryptParameters
    {
        public bool Pkcs7 { get; set; }
    }

    public class CmsDecryptParameters
    {
    }
}
