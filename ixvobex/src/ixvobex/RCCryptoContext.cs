/*
 * Signs, verifies, encrypts and decrypts files as CMS messages using certificates from two stores
 * of the current user, and maps the Russian labels shown in the UI to cipher OIDs and
 * certificate-inclusion options. The two store handles are static shared state. init_sign opens
 * them (lazily when called with false), get_collection_by_thmb resolves thumbprints against them,
 * and close_all releases them, so init_sign must run before any thumbprint lookup. The public file
 * methods read bytes and hand them to protected byte-level routines built on SignedCms and
 * EnvelopedCms, or pass large or API-forced work to RCCryptoPortal5. Depending on the method,
 * errors surface either as a thrown SystemException or as a false return with an error string.
 * SignFile_crypt_cp takes a separate route: it signs by launching the external command-line tool
 * whose path is in the contact's cached settings.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ixvobex;
using lornevan;
using System.Windows.Forms;
using System.Security.Cryptography.Pkcs;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;

namespace ixvobex
{
    /// <summary>
    /// Every method and field of this class is static, so the two store handles are shared by every
    /// caller in the process.
    /// </summary>
    public class RCCryptoContext    {
        //--------------------------------------------
        // 11.08.2025 - алгоритмы шифрования ГОСТ 
        // 1.2.643.2.2.21 ГОСТ Р 28147-89
        // 1.2.643.7.1.1.5.1.1 Магма (ГОСТ Р 34.12-2023)
        // 1.2.643.7.1.1.5.1.2	Магма с имитовставкой
        // 1.2.643.7.1.1.5.2.1 Кузнечик
        // 1.2.643.7.1.1.5.2.2 Кузнечик с имитовставкой
        //
        public const string RCP_CRYPT_ALG_ST_DEFAULT = "Не задан (по умолчанию)";
        /// <summary>
        /// These labels are compared by exact string equality in get_crypto_alg_oid_by_st, so
        /// changing their text changes which OID a stored setting selects.
        /// </summary>
        public const string RCP_CRYPT_ALG_ST_MAGMA_CTR = "Магма";
        public const string RCP_CRYPT_ALG_ST_MAGMA_CTR_IMIT = "Магма с имитовставкой";
        public const string RCP_CRYPT_ALG_ST_KUZNEC_CTR = "Кузнечик";
        public const string RCP_CRYPT_ALG_ST_KUZNEC_CTR_IMIT = "Кузнечик с имитовставкой";

        //--------------------------------------------
        public static string get_crypto_alg_oid_by_st(string st = "")
        {
            // Starts from the GOST 28147-89 OID listed above. A null or empty label returns it at
            // once, and any label matching none of the constants keeps it, including
            // RCP_CRYPT_ALG_ST_DEFAULT. For example, "Кузнечик" yields 1.2.643.7.1.1.5.2.1, while
            // "abc" yields 1.2.643.2.2.21.
            string res = "1.2.643.2.2.21";
            if(string.IsNullOrEmpty(st))            
                return res;
            if (st == RCP_CRYPT_ALG_ST_MAGMA_CTR)
                res = "1.2.643.7.1.1.5.1.1";
            if (st == RCP_CRYPT_ALG_ST_MAGMA_CTR_IMIT)
                res = "1.2.643.7.1.1.5.1.2";
            if (st == RCP_CRYPT_ALG_ST_KUZNEC_CTR)
                res = "1.2.643.7.1.1.5.2.1";
            if (st == RCP_CRYPT_ALG_ST_KUZNEC_CTR_IMIT)
                res = "1.2.643.7.1.1.5.2.2";
            return res;
        }
        public static List<string> get_avail_crypto_algs()
        {
            // The default label comes first, then the four cipher labels; each entry maps to an
            // OID through get_crypto_alg_oid_by_st.
            var res = new List<string>()
            {
                RCP_CRYPT_ALG_ST_DEFAULT,
                RCP_CRYPT_ALG_ST_MAGMA_CTR,
                RCP_CRYPT_ALG_ST_MAGMA_CTR_IMIT,
                RCP_CRYPT_ALG_ST_KUZNEC_CTR,
                RCP_CRYPT_ALG_ST_KUZNEC_CTR_IMIT
            };
            return res;
        }

        /// <summary>
        /// The numeric values do not follow declaration order (ALL_CHAIN is 3, EXL_ROOT is 1), so
        /// integers persisted elsewhere must be read against these exact values.
        /// </summary>
        public enum ERCSignCryptoMode
        {
            RC_SIGN_NONE = 0,           // настройка соответствиует тому что задано в сресурсе CryptoPro и хранилищах
            RC_SIGN_ALL_CHAIN = 3,      // подписывать всю цепочку
            RC_SIGN_END_ONLY = 2,       // только конечный
            RC_SIGN_EXL_ROOT = 1        // включая подписи (все кроме корневого)            
        }
        //--------------------------------------------
        public static string ERCSignCryptoModeToStr(ERCSignCryptoMode en)
        {
            // A value outside the four members, for example (ERCSignCryptoMode)7, falls through to
            // an empty string.
            if(en == ERCSignCryptoMode.RC_SIGN_NONE)
                return "не задано";
            if (en == ERCSignCryptoMode.RC_SIGN_ALL_CHAIN)
                return "вся цепочка";
            if (en == ERCSignCryptoMode.RC_SIGN_END_ONLY)
                return "добавлять только конечный сертификат";
            if (en == ERCSignCryptoMode.RC_SIGN_EXL_ROOT)
                return "вся цепочка (кроме корневого)";
            return "";
        }
        //--------------------------------------------
        public static ERCSignCryptoMode StrToERCSignCryptoMode(string st)
        {
            // Inverts ERCSignCryptoModeToStr by comparing st against each member's label in turn.
            // Any string matching no label, including null, falls back to RC_SIGN_NONE.
            if(ERCSignCryptoModeToStr(ERCSignCryptoMode.RC_SIGN_NONE) == st)            
                return ERCSignCryptoMode.RC_SIGN_NONE;
            if (ERCSignCryptoModeToStr(ERCSignCryptoMode.RC_SIGN_ALL_CHAIN) == st)
                return ERCSignCryptoMode.RC_SIGN_ALL_CHAIN;
            if (ERCSignCryptoModeToStr(ERCSignCryptoMode.RC_SIGN_END_ONLY) == st)
                return ERCSignCryptoMode.RC_SIGN_END_ONLY;
            if (ERCSignCryptoModeToStr(ERCSignCryptoMode.RC_SIGN_EXL_ROOT) == st)
                return ERCSignCryptoMode.RC_SIGN_EXL_ROOT;
            return ERCSignCryptoMode.RC_SIGN_NONE;
        }
        //--------------------------------------------
        public class RCCryptoSignGlobalMode
        {          
            /// <summary>
            /// Method codes: 1 signs through the library API, 2 through the external
            /// cryptcp.x64.exe, as labelled by int_to_str.
            /// </summary>
            public const int RCP_SIGN_GLOBAL_METHOD_API = 1;
            public const int RCP_SIGN_GLOBAL_METHOD_CP_EXE = 2;

            /// <summary>
            /// Stays 0 when the string constructor matches no label; get_str_val then returns an
            /// empty string.
            /// </summary>
            protected int curr_method;
            //---------------------------------
            public static string int_to_str(int mode)
            {                
                if (mode == RCP_SIGN_GLOBAL_METHOD_CP_EXE)
                    return "Использовать cryptcp.x64.exe";
                if (mode == RCP_SIGN_GLOBAL_METHOD_API)
                    return "Использовать API";                
                return "";
            }
            //---------------------------------
            public static List<string> enum_str_values()
            {
                // API comes first, then the external tool; these strings are exactly what the
                // string constructor accepts back.
                var res = new List<string>()
                {                     
                    int_to_str(RCP_SIGN_GLOBAL_METHOD_API),
                    int_to_str(RCP_SIGN_GLOBAL_METHOD_CP_EXE),                
                };
                return res;
            }
            //---------------------------------
            public RCCryptoSignGlobalMode(string str_val)
            {
                // Each label is compared by exact equality; an unmatched string leaves curr_method
                // at its default of 0.
                if (int_to_str(RCP_SIGN_GLOBAL_METHOD_API) == str_val)
                    curr_method = RCP_SIGN_GLOBAL_METHOD_API;
                if (int_to_str(RCP_SIGN_GLOBAL_METHOD_CP_EXE) == str_val)
                    curr_method = RCP_SIGN_GLOBAL_METHOD_CP_EXE;                
            }
            //---------------------------------
            public RCCryptoSignGlobalMode(int _method)
            {
                // Stores any integer unchecked; values other than 1 or 2 produce an empty label
                // from get_str_val.
                curr_method = _method;
            }
            //---------------------------------
            public string get_str_val()
            {
                return int_to_str(curr_method);
            }
            //---------------------------------
            public int get_val { get { return curr_method; } }
        }
        //=========================================================
        protected static X509Store MyStore = null;       // хранилище Личное
        /// <summary>
        /// Both handles are null until init_sign opens them and again after close_all. Either one
        /// may stay null when its store could not be opened.
        /// </summary>
        protected static X509Store OtherStore = null;    // хранилище Другие пользователи

        //------------------------------------
        public static void close_all()
        {
            // Closes whichever store is open and nulls both, so the next init_sign(false) reopens
            // them instead of returning early.
            if (MyStore != null)
                MyStore.Close();
            if (OtherStore != null)
                OtherStore.Close();
            MyStore = null;
            OtherStore = null;
        }
        //------------------------------------
        public static X509Store safely_open_store(StoreName sn)
        {
            X509Store res = null;
            try
            {
                // OpenExistingOnly prevents the store from being created when absent. Any failure
                // is swallowed and reported as null, leaving init_sign to decide whether that is
                // fatal.
                res = new X509Store(sn, StoreLocation.CurrentUser);
                res.Open(OpenFlags.OpenExistingOnly);
            }
            catch (Exception)
            {
                res = null;
            }
            return res;
        }
        //------------------------------------
        private static X509Certificate2Collection get_collection_by_thmb(List<string> thmb_list)
        {
            // The result keeps the order of thmb_list, and an empty list yields an empty
            // collection.
            X509Certificate2Collection collection = new X509Certificate2Collection();
            X509Certificate2Collection collection_tmp = new X509Certificate2Collection();
            for (int i = 0; i < thmb_list.Count; i++)
            {
                // Personal is searched first; AddressBook is searched only when Personal had no
                // match for this thumbprint. validOnly false lets expired or untrusted
                // certificates still match.
                collection_tmp.Clear();
                if (MyStore != null)                
                    collection_tmp.AddRange(MyStore.Certificates.Find(X509FindType.FindByThumbprint, thmb_list[i], false));
                if (collection_tmp.Count == 0 && OtherStore != null)                                    
                    collection_tmp.AddRange(OtherStore.Certificates.Find(X509FindType.FindByThumbprint, thmb_list[i], false));
                // One missing thumbprint aborts the whole lookup, so EncryptFile fails when any
                // single recipient is absent.
                if (collection_tmp.Count == 0)
                    throw new Exception("В хранилище не найден сертификат: " + thmb_list[i]);
                // Only the first match is kept if a store returns several certificates for one
                // thumbprint.
                collection.Add(collection_tmp[0]);
            }
            return collection;
        }
        //------------------------------------
        public static void init_sign(bool init_always = true)
        {            
            // With init_always false, the call does nothing once either store is open. The file
            // methods call it this way, so repeated calls reuse the existing handles.
            if (!init_always)
            {
                if (MyStore != null || OtherStore != null)
                    return;
            }
            // Closing first releases any handles already held before they are replaced by new
            // ones.
            close_all();
            try
            {
                MyStore = safely_open_store(StoreName.My);
                OtherStore = safely_open_store(StoreName.AddressBook);
                // Only the failure of both stores is fatal; a single open store is enough for
                // thumbprint lookups.
                if(MyStore == null && OtherStore == null)
                    throw new Exception("Не удалось открыть хранилище 'Личное' или 'Другие пользователи'- возможно они ещё не созданы.");                
            }
            catch (Exception ex)
            {
                // On failure both handles are left null, and the error is rethrown as
                // SystemException carrying only the inner message.
                close_all();
                throw new SystemException("Ошибка инициализации СКЗИ КриптоПро:" + ex.Message);
            }            
        }
        //------------------------------------
        public static void VerifySignFileAttached(string inFileSig, string outFile)
        {            
            string errString = "";
            try
            {
                FileInfo f_info_in = new FileInfo(inFileSig);                
                byte[] outBytes = null;

                // Passing null as the signature tells VerifySignBytes that the input is an
                // attached signature. The payload is extracted from the file itself and written to
                // outFile only after every signer checks out.
                bool res = VerifySignBytes(File.ReadAllBytes(inFileSig), null, out outBytes, out errString);
                if (!res)
                    throw new SystemException("Ошибка проверки подписи " + Path.GetFileName(inFileSig) + " - " + errString);
                // записываем результат
                File.WriteAllBytes(outFile, outBytes);
            }
            catch (Exception ex)
            {
                errString = ex.ToString();
                // The SystemException thrown inside the try is also caught here and rewrapped, so
                // the caller's message embeds the inner exception's full ToString text.
                throw new SystemException("Ошибка проверки подписи " + Path.GetFileName(inFileSig) + " - " + errString);
            }
        }
        //------------------------------------
        public static bool VerifySignFile_no_exc(string inFileSig, out string errString)
        {
            errString = "";
            try
            {
                byte[] outBytes = null;
                FileInfo f_info_in = new FileInfo(inFileSig);
                byte[] orig_bytes = File.ReadAllBytes(inFileSig);

                // Dispatches on the lowercased extension. .p7m is an attached signature, while
                // .sig and .sign are detached signatures whose signed file is the same path with
                // that extension removed.
                string fe = f_info_in.Extension.ToLower();
                if (fe == ".p7m")
                {
                    bool res_prs = VerifySignBytes(orig_bytes, null, out outBytes, out errString);
                    if (!res_prs)
                        return false;
                    // записываем результат
                    File.WriteAllBytes(f_info_in.FullName.Replace(f_info_in.Extension, ""), outBytes);
                }
                else  if(fe== ".sig")
                {
                    // Strips four characters for ".sig", e.g. doc.pdf.sig becomes doc.pdf. The
                    // signed file goes in as content and the .sig bytes as the detached signature,
                    // and nothing is written.
                    string orig_name_sig = f_info_in.FullName.Substring(0, f_info_in.FullName.Length - 4);                    
                    if (!File.Exists(orig_name_sig))
                        throw new Exception("В папке с файлом открепленной подписи не найден подписанный файл - " + Path.GetFileName(orig_name_sig));
                    return VerifySignBytes(File.ReadAllBytes(orig_name_sig), orig_bytes, out outBytes, out errString);
                }
                else if (f_info_in.Extension.ToLower() == ".sign")
                {
                    // Strips five characters for ".sign", e.g. doc.pdf.sign becomes doc.pdf;
                    // otherwise the branch works like the .sig branch.
                    string orig_name_sig = f_info_in.FullName.Substring(0, f_info_in.FullName.Length - 5);
                    if (!File.Exists(orig_name_sig))
                        throw new Exception("В папке с файлом открепленной подписи не найден подписанный файл - " + Path.GetFileName(orig_name_sig));
                    return VerifySignBytes(File.ReadAllBytes(orig_name_sig), orig_bytes, out outBytes, out errString);
                }
                else
                {
                    // Unrecognised extensions fail without throwing, so the caller only sees false
                    // and this message.
                    errString = "Не распознан тип файла подписи - " + Path.GetFileName(inFileSig);
                    return false;
                }
            }
            catch (Exception ex)
            {
                errString = ex.ToString();
                return false;
            }
            // Reached only by the .p7m branch after its content was written, since the other
            // branches return directly.
            return true;
        }
        //------------------------------------
        public static bool VerifySignFile_no_exc_attached(string inFileSig, string outFileDelSig, out string errString)
        {            
            errString = "";
            try
            {
                byte[] outBytes = null;
                FileInfo f_info_in = new FileInfo(inFileSig);

                // Attached verification writes to a path chosen by the caller; on failure no
                // output file is written and errString carries the reason.
                if (!VerifySignBytes(File.ReadAllBytes(inFileSig), null, out outBytes, out errString))
                    return false;
                // записываем результат
                File.WriteAllBytes(outFileDelSig, outBytes);                
            }
            catch(Exception ex)
            {
                errString = ex.ToString();
                return false;
            }
            return true;
        }
        //------------------------------------
        // если нет отсоединенной подписи, то signBytes - null
        protected static bool VerifySignBytes(byte[] encBytes, byte[] signBytes, out byte[] outBytes, out string errString)
        {
            outBytes = null;
            try
            {
                // In detached mode, encBytes is the signed content wrapped in the ContentInfo and
                // signBytes is the PKCS#7 blob. In attached mode, Decode reads the content
                // embedded in encBytes itself.
                bool detached = signBytes != null;                
                SignedCms cms = new SignedCms(new ContentInfo(encBytes), detached);
                // Если подпись отсоединенная, то подпись загружаем отдельно.
                if (detached)
                    cms.Decode(signBytes);
                else
                    cms.Decode(encBytes);
                // Check for at least one signer to avoid index exception.                
                if (cms.SignerInfos.Count == 0)
                {
                    errString = "Документ не подписан!";
                    return false;
                }
                // Every signer must pass. CheckSignature(false) validates each signer's
                // certificate as well as the signature value, and the first failure throws into
                // the catch below.
                SignerInfoEnumerator ie = cms.SignerInfos.GetEnumerator();                
                while (ie.MoveNext())
                    ie.Current.CheckSignature(false);
                // For detached input this is the content that was passed in; for attached input it
                // is the payload taken out of the envelope.
                outBytes = cms.ContentInfo.Content;
            }
            catch (CryptographicException ex)
            {
                // Cryptographic failures report just their message; any other failure reports the
                // full exception text.
                errString = ex.Message;
                return false;
            }
            catch (Exception ex)
            {
                errString = ex.ToString();
                return false;
            }
            errString = "";
            return true;
        }
        //------------------------------------
        public static bool DecryptFile_no_exc(string inFile, ref string outFile, RCCryptoContact cr_contact,
                                               out string errString, bool force_api = false)
        {            
            try
            {
                // Stores are opened only if not yet open. A null cr_contact leaves certColl empty,
                // which keeps the decrypt on the in-memory path below.
                init_sign(false);
                X509Certificate2Collection certColl = new X509Certificate2Collection();
                if(cr_contact != null)
                    certColl = get_collection_by_thmb(new List<string>() { cr_contact.get_thumb_print() });
                // The portal path runs only when a certificate was resolved and either
                // file_utils.get_file_size reports more than 1048576 or force_api is set.
                // Otherwise the whole file is read and decrypted in memory.
                if ((file_utils.get_file_size(inFile, true, false) > (1048576) | force_api) && (certColl.Count > 0))
                {                    
                    lornevan.RCCryptoPortal5.DecryptFile(inFile, outFile, certColl);                    
                }
                else
                {
                    byte[] inBytes = File.ReadAllBytes(inFile);
                    byte[] outBytes;
                    // First tries the contact's certificate, then, if a contact was given, retries
                    // with the store-wide key lookup. With a null contact the first call already
                    // used that lookup, so its failure is final.
                    if(!DecryptBytes(inBytes, out outBytes, certColl, out errString))
                    {
                        if (cr_contact != null)
                        {
                            if (!DecryptBytes(inBytes, out outBytes, out errString))
                                throw new Exception(errString);
                        }
                        else
                            throw new Exception(errString);
                    }
                    // An empty outFile is derived by removing the input's extension and returned
                    // through ref, e.g. data.xml.p7m becomes data.xml.
                    if(string.IsNullOrEmpty(outFile))
                    {
                        FileInfo finfo = new FileInfo(inFile);
                        outFile = finfo.FullName.Replace(finfo.Extension, "");
                    }
                    File.WriteAllBytes(outFile, outBytes);
                }
            }
            catch (Exception ex)
            {
                // The exception message, the input file name and, when present, the contact name
                // are combined; the method returns false rather than throwing.
                errString = "Ошибка расшифровки файла:" + ex.Message;
                errString += "\r\nВх. файл:";
                errString += Path.GetFileName(inFile);
                if(cr_contact != null)
                    errString += "\r\nСертификат(ы): " + cr_contact.get_name();
                return false;
            }
            errString = "";
            return true;
        }
        //------------------------------------
        protected static bool DecryptBytes(byte[] encBytes, out byte[] decBytes, X509Certificate2Collection certColl, out string errString)
        {
            decBytes = null;
            try
            {
                EnvelopedCms cms = new EnvelopedCms();
                cms.Decode(encBytes);
                // With certificates, Decrypt uses them to locate the recipient key. With an empty
                // collection, Decrypt() searches the current user's and the machine's personal
                // stores instead.
                if (certColl.Count > 0)
                    cms.Decrypt(certColl);                
                else
                    cms.Decrypt();
                decBytes = cms.ContentInfo.Content;
            }
            catch (Exception ex)
            {
                errString = ex.ToString();
                return false;
            }
            errString = "";
            return true;
        }
        //------------------------------------
        protected static bool DecryptBytes(byte[] encBytes, out byte[] decBytes, out string errString)
        {
            decBytes = null;
            try
            {
                EnvelopedCms cms = new EnvelopedCms();
                cms.Decode(encBytes);
                // Same as the overload above with an empty collection: the recipient key is found
                // through the standard store search.
                cms.Decrypt();
                decBytes = cms.ContentInfo.Content;
            }
            catch (Exception ex)
            {
                errString = ex.ToString();
                return false;
            }
            errString = "";
            return true;
        }
        //------------------------------------
        public static void EncryptFile(string inFile, string outFile, List<RCCryptoContact> cr_contacts, string alg_oid)
        {
            bool use_crypt = true;
            // init_sign runs outside the try, so its SystemException reaches callers without the
            // file and certificate details added in the catch below.
            init_sign(false);
            try
            {
                // Each contact's thumbprint becomes one recipient; get_collection_by_thmb throws
                // if any of them is not in either store.
                List<string> proveren_thmbs = new List<string>();
                for (int i = 0; i < cr_contacts.Count; i++)
                    proveren_thmbs.Add(cr_contacts[i].get_thumb_print());
                X509Certificate2Collection certColl = get_collection_by_thmb(proveren_thmbs);                
                string errString = "";
                byte[] outBytes = null;
                // alg_oid is forwarded unchanged to RCCryptoPortal5.EncryptFile together with the
                // recipient certificates.
                if (use_crypt)
                    RCCryptoPortal5.EncryptFile(inFile, outFile, certColl, alg_oid);                
                else
                {                   
                    // The EnvelopedCms route encrypts the whole file in memory and writes the
                    // encoded message only if encrypt_bytes succeeded.
                    if (!encrypt_bytes(File.ReadAllBytes(inFile), out outBytes, certColl, out errString))
                        throw new Exception(errString);
                    File.WriteAllBytes(outFile, outBytes);
                }                
            }
            catch (Exception ex)
            {
                // Builds a "; "-separated list of contact names for the message, e.g. contacts A
                // and B give "A; B".
                string serts = "";
                for (int i = 0; i < cr_contacts.Count; i++)
                {
                    if (serts.Trim() != "")
                        serts += "; ";
                    serts += cr_contacts[i].get_name();
                }
                throw new SystemException("Ошибка шифрования файла:" + ex.Message + "\r\nВх. файл:" + inFile + "\r\nСертификат(ы): " + serts);
            }
        }
        //------------------------------------
        public static void SignFile_crypt_cp(string inFile, string full_f_path_sig,
                bool is_detached, RCCryptoContact cr_contact,
                bool use_cadest, string log_dir_path)
        {            
            // объект с настройками
            RCCryptoConf cr_conf = cr_contact.get_cached_conf;
            // Settings come from the contact's cached configuration, and a missing configuration
            // or an empty tool path aborts before any file is touched.
            if(cr_conf == null)
                throw new SystemException("cr_conf = null");            
            string crypt_cp_exe = cr_conf.get_crypt_cp_path.Trim();
            if (crypt_cp_exe == "")
                throw new SystemException("Не задан путь для cryptcp.x64.exe в настройках конфигурации СКЗИ!");            
            string f_to_sign = inFile;
            // Removing any old signature first means the File.Exists check after the run proves
            // that this run produced the output.
            File.Delete(full_f_path_sig);
            string o_crypt_cpr_path = crypt_cp_exe;
            
            string cades = "";            
            // A non-empty TSA URL alone switches on -cadest with that server, while use_cadest
            // without a URL throws. For example, use_cadest false with a URL set still adds
            // "-cadest -cadesTSA".
            if (use_cadest || cr_conf.get_crypt_tsa_url != "")
            {                
                if (cr_conf.get_crypt_tsa_url == "" & use_cadest)
                    throw new SystemException("Не задан адрес TSP сервера в настройках конфигурации СКЗИ!");                
                cades += "-cadest -cadesTSA \"" + cr_conf.get_crypt_tsa_url + "\" ";
            }
            // аргументы для запуска
            string det_opt = "-detached ";
            // Attached signing simply omits the -detached switch; everything else in the command
            // line is the same.
            if(!is_detached)
                det_opt = "";            
            // The signing certificate is chosen by thumbprint, and both file paths are quoted so
            // that paths containing spaces stay single arguments.
            string args = "-sign " + cades + det_opt + "-thumbprint " + cr_contact.get_thumb_print() +
                                " -addchain -nochain -der " + 
                                "\"" + f_to_sign + "\" " + 
                                "\"" + full_f_path_sig + "\"";
            string sCommand1 = "\"" + o_crypt_cpr_path + "\" " + args;

            Process p = null;
            StreamReader standart_std = null;
            StreamReader err_std = null;
            System.Threading.Tasks.Task<string> std_task = null;
            System.Threading.Tasks.Task<string> err_task = null;
            // With a log directory, both output streams are redirected and read asynchronously
            // before waiting, so the child cannot stall on a full pipe while this thread waits for
            // it to exit.
            if(log_dir_path != "")
            {
                p = new Process();
                p.StartInfo.FileName = o_crypt_cpr_path;
                p.StartInfo.Arguments = args;
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.RedirectStandardError = true;
                if(p.Start())
                {
                    standart_std = p.StandardOutput;
                    std_task = p.StandardOutput.ReadToEndAsync();
                    err_task = p.StandardError.ReadToEndAsync();
                    err_std = p.StandardError;                                        
                }
                else
                {
                    // When Start reports false, p becomes null and the method throws below with
                    // the tool path.
                    p.Dispose();
                    p = null;
                }
            }
            else
                p = Process.Start(o_crypt_cpr_path, args);
            string logCryptCp = "";
            string errLogCryptCp = "";
            if (p != null)
            {
                string errString = "";
                // Waits at most 60000 ms; on timeout the process is killed and the run is flagged
                // as failed.
                bool procRes = p.WaitForExit(60000);
                bool attention = false;                
                if (!procRes)
                {
                    attention = true;
                    p.Kill();
                    errString += "Не удалось долждаться завершения вызова cryptcp.x64.exe";                    
                }                
                // A non-zero exit code also flags failure; the code is appended to any timeout
                // text or forms the message on its own.
                if (p.ExitCode != 0)
                {
                    attention = true;
                    if (errString != "")
                        errString += ", код возврата " + p.ExitCode.ToString() + " ";
                    else
                        errString += "cryptcp.x64 вовзратил результат " + p.ExitCode.ToString() + " ";
                }                
                // Non-empty standard output is saved as crypt_cp_log.txt in the log directory. It
                // replaces any older file, is encoded with the reader's encoding, and its path is
                // appended to errString.
                if (standart_std != null)
                {
                    string res_o = std_task.Result;                    
                    if (res_o != "")
                    {
                        logCryptCp = Path.Combine(log_dir_path, "crypt_cp_log.txt");
                        File.Delete(logCryptCp);
                        File.WriteAllBytes(logCryptCp, standart_std.CurrentEncoding.GetBytes(res_o));
                        errString += "\r\nпротокол запуска сохранен в " + logCryptCp;
                    }
                }
                if (err_std != null)
                {
                    // Non-empty error output is saved in the same way as crypt_cp_error_log.txt,
                    // and its path is appended to errString.
                    string res_o = err_task.Result;
                    if (res_o != "")
                    {
                        errLogCryptCp = Path.Combine(log_dir_path, "crypt_cp_error_log.txt");
                        File.Delete(errLogCryptCp);
                        File.WriteAllBytes(errLogCryptCp, err_std.CurrentEncoding.GetBytes(res_o));
                        errString += "\r\nпротокол ошибок сохранен в " + errLogCryptCp;
                    }
                }
                p.Dispose();
                // Saved log paths alone never cause a throw; only a timeout or a non-zero exit
                // does, with the log locations included in the message.
                if (errString != "")
                {
                    if(attention)
                        throw new SystemException(errString);
                }
                // Even a clean exit is rejected if the tool left no signature file at the expected
                // path.
                if (!File.Exists(full_f_path_sig))
                    throw new SystemException("После вызова cryptcp.x64 файл подписи так и не был создан!");
            }
            else
                throw new SystemException("Не могу запустить процесс: " + o_crypt_cpr_path);
        }

        //------------------------------------
        public static void SignFile(string inFile, RCCryptoContact cr_contact, bool detached, ref string sigFile, 
                                        ERCSignCryptoMode sign_mode = ERCSignCryptoMode.RC_SIGN_NONE)
        {
            init_sign(false);
            try
            {
                // Only the first certificate found for the contact's thumbprint is used to sign.
                X509Certificate2Collection certColl = get_collection_by_thmb(new List<string>() { cr_contact.get_thumb_print() });
                byte[] outBytes = null;
                string errString = "";

                // The contact's PIN, if any, is passed down so that sign_bytes can set the key
                // container password before computing the signature.
                string pinc = cr_contact.get_pin_raw();
                if (!sign_bytes(File.ReadAllBytes(inFile), out outBytes, certColl[0], detached, out errString, pinc, sign_mode))
                    throw new Exception(errString);
                // Default output names: detached signing gives inFile + ".sig", e.g. report.xml
                // becomes report.xml.sig, which VerifySignFile_no_exc maps back. Attached signing
                // with an empty sigFile overwrites inFile with the signed envelope.
                if (detached)
                {
                    if (sigFile == "")
                        sigFile = inFile + ".sig";
                }
                else
                {
                    if (sigFile == "")
                        sigFile = inFile;
                }
                File.WriteAllBytes(sigFile, outBytes);
            }
            catch (Exception ex)
            {
                // Any failure, including a missing certificate, is rethrown with the input file
                // and the contact's name appended.
                throw new SystemException("Ошибка подписи файла:" + ex.Message + 
                                            "\r\nВх. файл:" + inFile + "\r\nСертификат: " + cr_contact.get_name());
            }
        }
        //------------------------------------
        //------------------------------------
        protected static bool encrypt_bytes(byte[] decBytes, out byte[] encBytes, X509Certificate2Collection cerColl, out string errString)
        {
            encBytes = null;
            try
            {
                // Each certificate becomes one recipient. No algorithm identifier is given to
                // EnvelopedCms, so the library's default content cipher is used.
                CmsRecipientCollection recipients = new CmsRecipientCollection();
                foreach (X509Certificate2 cert in cerColl)
                    recipients.Add(new CmsRecipient(cert));
                EnvelopedCms cms = new EnvelopedCms(new ContentInfo(decBytes));
                cms.Encrypt(recipients);
                encBytes = cms.Encode();
            }
            catch (Exception ex)
            {
                errString = ex.ToString();
                return false;
            }
            errString = "";
            return true;
        }
        //------------------------------------
        //------------------------------------
        //------------------------------------
        // здесь есть параметр pinc - если он задан, то в контейнер закдывается пин                
        protected static bool sign_bytes_no_cpro(byte[] inBytes, out byte[] outBytes, X509Certificate2 cert, bool detached, out string errString, string pinc,
                                                    ERCSignCryptoMode sign_mode = ERCSignCryptoMode.RC_SIGN_NONE)
        {            
            // With a non-empty PIN, the password is applied to the certificate's private-key
            // object through reflection, by calling a public SetContainerPassword method on its
            // runtime type.
            if (!string.IsNullOrEmpty(pinc))
            {
                // загружаем пинкод в SecureString
                System.Security.SecureString secure_pinс = new System.Security.SecureString();
                string spin = pinc;
                for (int i = 0; i < spin.Length; i++)
                {
                    char v = spin[i];
                    secure_pinс.AppendChar(v);
                }
                // прописываем пинкод в системный контейнер - за что всегда спасибо - https://www.cryptopro.ru/forum2/default.aspx?g=posts&t=18130                
                cert.PrivateKey.GetType().InvokeMember("SetContainerPassword", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.InvokeMethod,
                                                        null, cert.PrivateKey, new object[] { secure_pinс });
            }
            outBytes = null;
            try
            {                
                if (cert.PrivateKey == null)
                   throw new Exception("Сертификат для подписи не имеет закрытого ключа!");
                SignedCms cms = new SignedCms(new ContentInfo(inBytes), detached);
                // Создание объекта CmsSigner, который указывает на подписчика.                
                CmsSigner signer = new CmsSigner(cert);                

                // RC_SIGN_NONE keeps CmsSigner's default include option; the other three modes map
                // to WholeChain, EndCertOnly and ExcludeRoot.
                if(sign_mode != ERCSignCryptoMode.RC_SIGN_NONE)
                {
                    if (sign_mode == ERCSignCryptoMode.RC_SIGN_ALL_CHAIN)
                        signer.IncludeOption = X509IncludeOption.WholeChain;
                    else
                    {
                        if (sign_mode == ERCSignCryptoMode.RC_SIGN_END_ONLY)
                            signer.IncludeOption = X509IncludeOption.EndCertOnly;
                        else
                        {
                            if (sign_mode == ERCSignCryptoMode.RC_SIGN_EXL_ROOT)
                                signer.IncludeOption = X509IncludeOption.ExcludeRoot;
                        }
                    }
                }
                CspParameters csp = new CspParameters(80);
                // вычисление подписи. В параметрах указать true - подписывать только хэш, 
                // вычисленный CMS/PKCS #7 сообщением. false  - подпись для всего CMS/PKCS #7 сообщения.
                cms.ComputeSignature(signer);
                // кодируем CMS/PKCS #7 сообщение
                outBytes = cms.Encode();
            }
            catch (Exception ex)
            {
                errString = ex.Message;
                return false;
            }
            errString = "";
            return true;
        }
        //------------------------------------
        protected static bool sign_bytes(byte[] inBytes, out byte[] outBytes, X509Certificate2 cert, bool detached, out string errString, string pinc,
                                            ERCSignCryptoMode sign_mode = ERCSignCryptoMode.RC_SIGN_NONE)
        {
            // Stays null without a PIN, and every provider branch below then skips
            // SetContainerPassword.
            System.Security.SecureString secure_pinс = null;
            if (!string.IsNullOrEmpty(pinc))
            {
                // загружаем пинкод в SecureString
                secure_pinс = new System.Security.SecureString();
                string spin = pinc;
                for (int i = 0; i < spin.Length; i++)
                {
                    char v = spin[i];
                    secure_pinс.AppendChar(v);
                }
            }            
            outBytes = null;
            try
            {
                if (cert.PrivateKey == null)
                    throw new Exception("Сертификат для подписи не имеет закрытого ключа!");
                CmsSigner signer;
                
                // The certificate's signature-algorithm OID decides which provider class the
                // private key is cast to; any OID not listed in the cases throws.
                string sign_alg = cert.SignatureAlgorithm.Value;

                switch (sign_alg)
                {
                    // Each branch reopens the key container by its unique name and provider type
                    // and applies the PIN to that new provider. The signer is then built from that
                    // provider's ContainerCertificate, so the signature goes through the provider
                    // that holds the password.
                    case "1.2.643.2.2.3":
                        // для CryptoProCSP 3610 необходимо приведение к типу данных Gost3410CryptoServiceProvider.
                        // копируем все параметры в новый КриптоПро-провайдер.
                        CryptoPro.Sharpei.Gost3410CryptoServiceProvider cer_prov_2003 = new CryptoPro.Sharpei.Gost3410CryptoServiceProvider(new System.Security.Cryptography.CspParameters()
                        {
                            KeyContainerName = ((CryptoPro.Sharpei.Gost3410CryptoServiceProvider)cert.PrivateKey).CspKeyContainerInfo.UniqueKeyContainerName,
                            ProviderType = ((CryptoPro.Sharpei.Gost3410CryptoServiceProvider)cert.PrivateKey).CspKeyContainerInfo.ProviderType,
                            Flags = CspProviderFlags.UseDefaultKeyContainer
                        });
                        // тут если заранее известен пин, то его загружаем в SecureString                                                                                              
                        if (secure_pinс != null)
                            cer_prov_2003.SetContainerPassword(secure_pinс);
                        // тут пользуемся прелестями субъекта указанного в файле. 
                        signer = new CmsSigner(cer_prov_2003.ContainerCertificate);
                        break;
                    case "1.2.643.7.1.1.3.2":
                        CryptoPro.Sharpei.Gost3410_2012_256CryptoServiceProvider cer_prov_256 = new CryptoPro.Sharpei.Gost3410_2012_256CryptoServiceProvider(new System.Security.Cryptography.CspParameters()
                        {
                            KeyContainerName = ((CryptoPro.Sharpei.Gost3410_2012_256CryptoServiceProvider)cert.PrivateKey).CspKeyContainerInfo.UniqueKeyContainerName,
                            ProviderType = ((CryptoPro.Sharpei.Gost3410_2012_256CryptoServiceProvider)cert.PrivateKey).CspKeyContainerInfo.ProviderType,
                            Flags = CspProviderFlags.UseDefaultKeyContainer
                        });
                        // тут если заранее известен пин, то его загружаем в SecureString                                                
                        if (secure_pinс != null)
                            cer_prov_256.SetContainerPassword(secure_pinс);
                        // тут пользуемся прелестями субъекта указанного в файле. 
                        signer = new CmsSigner(cer_prov_256.ContainerCertificate);
                        break;
                    // In this case the key may come from either provider class, so the runtime
                    // type of PrivateKey decides between the 256 and 512 providers.
                    case "1.2.643.7.1.1.3.3":
                        // для CryptoProCSP 4,0,9712 необходимо приведение к типу данных Gost3410_2012_256CryptoServiceProvider или Gost3410_2012_512CryptoServiceProvider.
                        if (cert.PrivateKey as CryptoPro.Sharpei.Gost3410_2012_256CryptoServiceProvider != null)
                        {
                            // копируем все параметры в новый КриптоПро-провайдер.
                            CryptoPro.Sharpei.Gost3410_2012_256CryptoServiceProvider cer_prov_512_256 = new CryptoPro.Sharpei.Gost3410_2012_256CryptoServiceProvider(new System.Security.Cryptography.CspParameters()
                            {
                                KeyContainerName = ((CryptoPro.Sharpei.Gost3410_2012_256CryptoServiceProvider)cert.PrivateKey).CspKeyContainerInfo.UniqueKeyContainerName,
                                ProviderType = ((CryptoPro.Sharpei.Gost3410_2012_256CryptoServiceProvider)cert.PrivateKey).CspKeyContainerInfo.ProviderType,
                                Flags = CspProviderFlags.UseDefaultKeyContainer
                            });
                            // тут если заранее известен пин, то его загружаем в SecureString                                        
                            if (secure_pinс != null)
                                cer_prov_512_256.SetContainerPassword(secure_pinс);
                            // тут пользуемся прелестями субъекта указанного в файле. 
                            signer = new CmsSigner(cer_prov_512_256.ContainerCertificate);
                        }
                        else
                        {
                            // Reached when PrivateKey is not the 256 provider; the cast to the 512
                            // provider throws if it is neither, and the exception lands in the
                            // catch.
                            CryptoPro.Sharpei.Gost3410_2012_512CryptoServiceProvider cer_prov_512_512 = new CryptoPro.Sharpei.Gost3410_2012_512CryptoServiceProvider(new System.Security.Cryptography.CspParameters()
                            {
                                KeyContainerName = ((CryptoPro.Sharpei.Gost3410_2012_512CryptoServiceProvider)cert.PrivateKey).CspKeyContainerInfo.UniqueKeyContainerName,
                                ProviderType = ((CryptoPro.Sharpei.Gost3410_2012_512CryptoServiceProvider)cert.PrivateKey).CspKeyContainerInfo.ProviderType,
                                Flags = CspProviderFlags.UseDefaultKeyContainer
                            });
                            // тут если заранее известен пин, то его загружаем в SecureString                                
                            if (secure_pinс != null)
                                cer_prov_512_512.SetContainerPassword(secure_pinс);
                            // тут пользуемся прелестями субъекта указанного в файле. 
                            signer = new CmsSigner(cer_prov_512_512.ContainerCertificate);
                        }
                        break;                                           
                        
                    default:
                        throw new Exception(string.Format("Неверный криптопровайдер '{0}'!",
                                                            cert.SignatureAlgorithm.Value) + 
                                                            " Поддерживаются ГОСТ Р 3410-2001, ГОСТ Р 3410-2012 256 и ГОСТ Р 3410-2012 512");

                }
                // опция сертификата(валидации)
                //  - использовать полную цепочку для валидации
                //      - всю
                //      - только конечный
                //      - по кроме корневого
                if (signer != null)
                {
                    // Same mode mapping as in sign_bytes_no_cpro; RC_SIGN_NONE leaves the signer's
                    // default include option unchanged.
                    if (sign_mode != ERCSignCryptoMode.RC_SIGN_NONE)
                    {
                        if (sign_mode == ERCSignCryptoMode.RC_SIGN_ALL_CHAIN)
                            signer.IncludeOption = X509IncludeOption.WholeChain;
                        else
                        {
                            if (sign_mode == ERCSignCryptoMode.RC_SIGN_END_ONLY)
                                signer.IncludeOption = X509IncludeOption.EndCertOnly;
                            else
                            {
                                if (sign_mode == ERCSignCryptoMode.RC_SIGN_EXL_ROOT)
                                    signer.IncludeOption = X509IncludeOption.ExcludeRoot;
                            }
                        }

                    }
                }
                // Создание сообщения CMS/PKCS #7                
                SignedCms cms = new SignedCms(new ContentInfo(inBytes), detached);
                // вычисление подписи. В параметрах указать true - подписывать только хэш, 
                // вычисленный CMS/PKCS #7 сообщением. false  - подпись для всего CMS/PKCS #7 сообщения.
                cms.ComputeSignature(signer, true);
                // кодируем CMS/PKCS #7 сообщение
                outBytes = cms.Encode();                
            }
            catch (Exception ex)
            {                
                // Only the message is returned, and SignFile wraps it with the file and
                // certificate details before throwing.
                errString = ex.Message;
                return false;
            }
            errString = "";
            return true;
        }
    }
}
