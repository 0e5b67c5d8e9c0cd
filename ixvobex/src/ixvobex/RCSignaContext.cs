/*
 * Wraps a static cryptographic library object (VcertObject) to sign, verify, encrypt and decrypt
 * files with certificates selected by RCSignaConf settings. Operations get their library object
 * from get_active_vcert_init: vcert_local, when set by init_sign_local, takes precedence;
 * otherwise init_sign re-creates vcert_stat before each call. Each operation uses CMS calls when
 * is_use_2023_algs is true, or PKCS#7 calls otherwise. When source and destination paths are
 * equal, the output goes to a temp file that file_utils.safely_move_file then moves over the
 * source. After encryption, recipient certificates close to expiry add warnings to a static
 * buffer, which extract_warn_messages drains; init_warn_buffer must run first or no warnings are
 * kept.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Validata.PKI;

namespace ixvobex
{
		/// <summary>
		/// Almost all state is static, so every instance shares the same library objects,
		/// initialization flag and warning buffer; only bInitMin belongs to an instance.
		/// </summary>
		class RCSignaContext
		{
			/// <summary>
			/// Lock for warn_buffer_messages. It stays null until init_warn_buffer runs, and while
			/// it is null, adding and extracting warnings do nothing.
			/// </summary>
			private static RLocker warn_buffer_locker;
			/// <summary>
			/// Pending warning texts. Extraction replaces this with a new empty list.
			/// </summary>
			private static List<string> warn_buffer_messages;
			/// <summary>
			/// Last time each certificate key was queued for an expiry check, used to throttle
			/// checks to once per 12 hours. Keys are the subject, prefixed with "config name: "
			/// when the contact has a config. The list is also its own lock.
			/// </summary>
			private static SortedList<string, DateTime> warn_buffer_last_times_sgn;
			/// <summary>
			/// When non-null, every operation uses this object and skips reinitialization, even if
			/// vcert_stat is also initialized.
			/// </summary>
			private static VcertObject vcert_local = null;

			/// <summary>
			/// Copy of the configuration from the last successful init_sign.
			/// </summary>
			protected static RCSignaConf conf = null;
			/// <summary>
			/// Set to true only after init_sign succeeds. A failed init_sign, init_sign_local or
			/// close_all resets it.
			/// </summary>
			protected static bool is_initialized = false;
			protected static VcertObject vcert_stat = null;

			/// <summary>
			/// Gate checked by init_sign. While it is false, init_sign throws, and so does every
			/// operation that runs without vcert_local.
			/// </summary>
			public static bool sgn_allowed = false;
			/// <summary>
			/// Passed to init as _bInitMin; when it is true, START_ENGINE is added to the
			/// initialization flags.
			/// </summary>
			bool bInitMin = false;


			/// <summary>
			/// Creates the warning buffer and throttle table. Calling it again discards pending
			/// messages and all recorded check times.
			/// </summary>
			public static void init_warn_buffer()
			{
				warn_buffer_messages = new List<string>();
				warn_buffer_last_times_sgn = new SortedList<string, DateTime>();
				warn_buffer_locker = new RLocker("warn_buffer_locker" );
			}

			/// <summary>
			/// Builds initialization flags from wcf and initializes vcert. The three-parameter
			/// branch uses persist and load stores plus the LDAP address; every other init type
			/// uses a named store. Key data is prepared before Initialize and cleared in finally,
			/// so clearing happens even when Initialize throws.
			/// </summary>
			private static void init( RCSignaConf wcf, VcertObject vcert, bool _bInitMin)
			{
				if (wcf.get_init_type() == RCSignaConf.SIGNA_INIT_TYPE.SIGNA_INIT_BY_3PAR)
				{
					string sPersistStore = wcf.get_p_store();
					string sLoadStore = wcf.get_l_store();
					if (!String.IsNullOrEmpty(sLoadStore) && sLoadStore.StartsWith("file://", StringComparison.InvariantCultureIgnoreCase) == false)
					{
						sLoadStore = "file://" + sLoadStore;
					}

					
					if (!String.IsNullOrEmpty(sPersistStore) && sPersistStore.StartsWith("pse://signed/", StringComparison.InvariantCultureIgnoreCase) == false)
					{
						sPersistStore = "pse://signed/" + sPersistStore;
					}

					// Flags 1|3|5 are used when no LDAP address is configured, and INIT_FLAG_BASE
					// when one is.
					VcertObject.InitializeFlags flags = String.IsNullOrEmpty( wcf.get_ldap() ) ? VcertObject.InitializeFlags.INIT_FLAG_1 | VcertObject.InitializeFlags.INIT_FLAG_3 | VcertObject.InitializeFlags.INIT_FLAG_5 : VcertObject.InitializeFlags.INIT_FLAG_BASE;


					if (_bInitMin)
					{
						flags |= VcertObject.InitializeFlags.START_ENGINE;
					}

					if (wcf.get_silent_load_flag())
					{
						flags |= VcertObject.InitializeFlags.SILENT_LOAD;
					}

					uint uflags = 0;
					// Custom flags replace the computed value entirely, so START_ENGINE and
					// SILENT_LOAD set above are lost unless the custom value includes them.
					if (wcf.use_custom_init_flags(ref uflags))
					{
						flags = (VcertObject.InitializeFlags)uflags;
					}

					RCSignKeysData keysData = wcf.get_keys_data();
					keysData.prepare_init();
					try
					{
						vcert.Initialize( sPersistStore, sLoadStore, wcf.get_ldap(), flags );
					}
					finally
					{
						keysData.clear_init();
					}
				}
				else
				{
					// Store-based initialization starts from flags 1|3|5|6; START_ENGINE and
					// SILENT_LOAD are added the same way as in the other branch.
					VcertObject.InitializeFlags flags = VcertObject.InitializeFlags.INIT_FLAG_1 | VcertObject.InitializeFlags.INIT_FLAG_3 | VcertObject.InitializeFlags.INIT_FLAG_5 | VcertObject.InitializeFlags.INIT_FLAG_6;
					if (_bInitMin)
					{
						flags |= VcertObject.InitializeFlags.START_ENGINE; 
					}

					if (wcf.get_silent_load_flag())
					{
						flags |= VcertObject.InitializeFlags.SILENT_LOAD;
					}

					// "My" is used for every init type except SIGNA_INIT_BY_PROFILE, whose profile
					// name becomes the store name.
					string sStorename = "My";
					if (wcf.get_init_type() == RCSignaConf.SIGNA_INIT_TYPE.SIGNA_INIT_BY_PROFILE)
					{
						sStorename = wcf.get_profile();
					}

					uint uflags = 0;
					if (wcf.use_custom_init_flags(ref uflags))
					{
						flags = (VcertObject.InitializeFlags)uflags;
					}

					RCSignKeysData keysData = wcf.get_keys_data();
					keysData.prepare_init();
					try
					{
						vcert.Initialize( sStorename, flags );
					}
					finally
					{
						keysData.clear_init();
					}
				}


			}

			/// <summary>
			/// Runs in two phases. Under the lock, it picks contacts whose key was never checked or
			/// was last checked more than 12 hours ago. Outside the lock, it matches those contacts
			/// against every certificate the library can find and queues a warning for each
			/// certificate that expires within 7 days.
			/// </summary>
			protected void check_certs_on_expiration(VcertObject _vcert, RCSignaContact[] scontacts)
			{
				if (warn_buffer_last_times_sgn == null) return;

				//добавлять в буфер сообщения 1)- раз в 12 часов для одного сконтакт/конфигурация и 2) - только за 7 дней до окончания!
				List<RCSignaContact> check_list = new List<RCSignaContact>();
				lock (warn_buffer_last_times_sgn)
				{
					for (int i=0; i < scontacts.Length; ++i)
					{
						string csert_key = scontacts[i].get_cert();
						// Contacts with an empty subject are skipped and never recorded, so they
						// are never checked.
						if (csert_key == "") continue;

						RCSignaConf conf = scontacts[i].get_s_conf_ptr();
						if (conf != null)
						{
							// The config-name prefix tracks the same certificate separately per
							// configuration. For example, "prof1: CN=A" and "prof2: CN=A" are
							// throttled independently.
							csert_key = conf.get_name() + ": " + csert_key;
						}

						bool changed = false;
						if (!warn_buffer_last_times_sgn.TryGetValue( csert_key, out DateTime saved_time ))
						{
							check_list.Add(scontacts[i]);
							changed = true;
						}
						else
						{
							// Example: a key recorded at 08:00 is selected again only once the
							// current time is past 20:00.
							if (saved_time.AddHours(12) < DateTime.Now)
							{
								check_list.Add(scontacts[i]);
								changed = true;
							}
						}
						if (changed)
						{
							// The time is recorded at selection, before the lookup. A contact
							// whose certificate is not found, or whose lookup throws, is still
							// skipped for the next 12 hours.
							warn_buffer_last_times_sgn[csert_key] = DateTime.Now;
						}
					}
				} // lock

				if (check_list.Count == 0) return;

				try
				{
					FindParameters findParams = new FindParameters();
					findParams.Flags = FindParameters.FindFlags.BY_SUBJECT_NAME;

					foreach (Certificate cert in _vcert.FindCertificates(findParams))
					{
						for (int i=0; i < check_list.Count; ++i)
						{
							// A certificate matches only when both its subject and its key
							// identifier equal the contact's values.
							if (cert.Subject == check_list[i].get_cert() && 
								cert.KeyIdentifier == check_list[i].get_key_id())
							{
								// Expired certificates produce no warning. A certificate whose
								// private-key period ends 3 days from now produces one; one ending
								// 10 days from now does not.
								if (cert.NotAfterPrivate > DateTime.Now)
								{
									if (cert.NotAfterPrivate < DateTime.Now.AddDays(7))
									{
										add_warn_expiration_message(cert.NotAfterPrivate, check_list[i]);
									}
								}
							}
						}
					}
				}
				catch (Exception e)
				{
					// Lookup failures are logged and swallowed, so they never change the result of
					// the calling operation.
					new REvent(e).log();
				}
			}

			/// <summary>
			/// Encrypts aSrcFile for every contact. The first contact's config selects the library
			/// object and the algorithm family. Library and other errors are rethrown as
			/// SystemException, with err_txt holding the same text. The method never returns false.
			/// </summary>
			public bool encrypt_file(out string err_txt, string aSrcFile, string aDestFile, RCSignaContact[] scontact)
			{
				err_txt = "";
				if (scontact.Length == 0)
				{
					err_txt = "Список получателей пуст!";
					throw new SystemException(err_txt);
				}

				// All recipients are encrypted with the first contact's config; configs of the
				// other contacts are ignored here.
				RCSignaConf sconf = scontact[0].get_s_conf_ptr(); //кодировка по первому на список!
				if (sconf == null)
				{
					err_txt = " Неопределенный параметр(SCONF) операции!";
					throw new SystemException(err_txt);
				}
				// Called outside the try, so initialization errors propagate with the text from
				// init_sign rather than the encrypt_file prefix.
				VcertObject _vcert = get_active_vcert_init(sconf, out err_txt);

				Certificate[] receivers = new Certificate[scontact.Length];
				for (int i=0; i < scontact.Length; ++i)
				{
					receivers[i] = new Certificate();
					// Recipient certificates carry only a subject; the library resolves each
					// subject to the actual certificate.
					receivers[i].Subject = scontact[i].get_cert();
				}

				try
				{
					string sTempFile = "";
					// Encrypting in place goes through a temp file that replaces the source only
					// after the output check succeeds.
					if (aDestFile == aSrcFile) //перем-ся по записи - см метод file_utils.safely_move_file
					{
						sTempFile = Path.GetTempFileName();
						aDestFile = sTempFile;
					}

					if (sconf.is_use_2023_algs())
					{
						CmsEncryptParameters cmsEncryptParameters = new CmsEncryptParameters();
						cmsEncryptParameters.AddReceivers(receivers);
						// The CMS path uses block encryption with explicit algorithm flags; the
						// else branch uses PKCS#7 EncryptFile.
						cmsEncryptParameters.Flags = CmsEncryptParameters.CmsEncryptFlags._ENCRYPT_ALGORITHM_PARAMS_GROST_2015_KExp15 | CmsEncryptParameters.CmsEncryptFlags._ENCRYPT_ALGORITHM_USE_GROST_2012;

						_vcert.CmsBlkEncryptFile(cmsEncryptParameters, aSrcFile, aDestFile);
					}
					else
					{
						EncryptParameters encryptParams = new EncryptParameters();
						encryptParams.Pkcs7 = true;
						encryptParams.AddReceivers(receivers);

						_vcert.EncryptFile(encryptParams, aSrcFile, aDestFile);
					}

					// The library call can finish without creating the output, so a missing or
					// empty file is turned into an error.
					if (!File.Exists(aDestFile) || new FileInfo(aDestFile).Length == 0)
					{
						throw new Exception("файл не создан");
					}

					// A non-empty sTempFile means source and destination were the same path, so
					// the source is replaced.
					if (sTempFile != "")
					{
						file_utils.safely_move_file(sTempFile, aSrcFile);
					}

					// Expiry checks run only after a successful encryption, and only for the
					// contacts just used.
					check_certs_on_expiration(_vcert, scontact);
				}
				catch (VcertException e)
				{
					// Example of the resulting text: "CSignLib: encrypt_file, ошибка: ERRC=0xFF,
					// msg" followed by the input file path on a new line.
					err_txt = "CSignLib: encrypt_file, ошибка: " + _get_vcert_err_txt(e.Message, e.Error) + "\r\nВх. файл:" + aSrcFile;
					throw new SystemException(err_txt);
				}
				catch (Exception e)
				{
					err_txt = "CSignLib: encrypt_file, ошибка: " + _get_vcert_err_txt(e.Message) + "\r\nВх. файл:" + aSrcFile;
					throw new SystemException(err_txt);
				}
				return true;
			}

			/// <summary>
			/// Decrypts with the library object chosen by sconf. The caller supplies no recipient;
			/// the library locates the key. It returns false only for one specific library error
			/// code, and throws SystemException for every other failure.
			/// </summary>
			public bool decrypt_file_sconf(out string err_txt, string aSrcFile, string aDestFile, RCSignaConf sconf)
			{
				err_txt = "";
				if (sconf == null)
				{
					err_txt = " Неопределенный параметр(SCONF) операции!";
					throw new SystemException(err_txt);
				}
				VcertObject _vcert = get_active_vcert_init(sconf, out err_txt);

				try
				{
					string sTempFile = "";
					if (aDestFile == aSrcFile)
					{
						sTempFile = Path.GetTempFileName();
						aDestFile = sTempFile;
					}

					if (sconf.is_use_2023_algs())
					{
						CmsDecryptParameters cmsDecryptParameters = new CmsDecryptParameters();
						// CMS stream decryption is used for the 2023 algorithms, PKCS#7
						// DecryptFile otherwise.
						_vcert.CmsStrDecryptFile(cmsDecryptParameters, aSrcFile, aDestFile);
					}
					else
					{
						DecryptParameters decryptParams = new DecryptParameters();
						decryptParams.Pkcs7 = true;
						_vcert.DecryptFile(decryptParams, aSrcFile, aDestFile, out DecryptResult  decryptResult);
					}

					if (sTempFile != "")
					{
						file_utils.safely_move_file(sTempFile, aSrcFile);
					}
				}
				catch (VcertException e)
				{
					err_txt = "CSignLib: decrypt_file, ошибка: " + _get_vcert_err_txt(e.Message, e.Error);
					// This one library error code is reported through err_txt and a false result
					// instead of an exception. The source file is left untouched in that case.
					if (e.Error == 0xE070000F)
					{
						return false;
					}
					throw new SystemException(err_txt);
				}
				catch (Exception e)
				{
					err_txt = "CSignLib: decrypt_file, ошибка: " + _get_vcert_err_txt(e.Message);
					throw new SystemException(err_txt);
				}
				return true;
			}


			/// <summary>
			/// Produces an attached or detached signature of aSrcFile into aDestFile, depending on
			/// detached. Errors are rethrown as SystemException with err_txt set.
			/// </summary>
			public bool sign_file(out string err_txt, string aSrcFile, string aDestFile, RCSignaConf sconf, bool detached = false)
			{
				err_txt = "";
				if (sconf == null)
				{
					err_txt = " Неопределенный параметр(SCONF) операции!";
					throw new SystemException(err_txt);
				}
				VcertObject _vcert = get_active_vcert_init(sconf, out err_txt);

				try
				{
					string sTempFile = "";
					if (aDestFile == aSrcFile)
					{
						sTempFile = Path.GetTempFileName();
						aDestFile = sTempFile;
					}

					if (sconf.is_use_2023_algs())
					{
						CmsSignParameters cmsSignParams = new CmsSignParameters();
						if (detached == false)
						{
							// Attached CMS signing sets Envelope and uses the block attached call.
							// Detached signing uses the stream detached call with an empty second
							// path.
							cmsSignParams.Envelope = true;
							_vcert.CmsBlkAttSignFile(cmsSignParams, aSrcFile, aDestFile);
						}
						else
						{
							_vcert.CmsStrDetSignFile(cmsSignParams, aSrcFile, "", aDestFile);
						}
					}
					else
					{
						SignParameters signParams = new SignParameters();
						signParams.Pkcs7 = true;
						signParams.Detached = detached;

						_vcert.SignFile(signParams, aSrcFile, "", aDestFile);
					}

					// The temp file is moved back only for attached signatures, where the signed
					// output replaces the source.
					if (sTempFile != "" && !detached)
					{
						file_utils.safely_move_file(sTempFile, aSrcFile);
					}
				}
				catch (VcertException e)
				{
					err_txt = "CSignLib: sign_file, ошибка: " + _get_vcert_err_txt(e.Message, e.Error);
					throw new SystemException(err_txt);
				}
				catch (Exception e)
				{
					err_txt = "CSignLib: sign_file, ошибка: " + _get_vcert_err_txt(e.Message);
					throw new SystemException(err_txt);
				}
				return true;
			}

			/// <summary>
			/// Always writes a detached signature to a separate aSignFile, deleting any existing
			/// file there first. File.Delete does not throw when the file is missing.
			/// </summary>
			public bool sign_file_ext(out string err_txt, string aSrcFile, string aSignFile, RCSignaConf sconf)
			{
				err_txt = "";
				if (sconf == null)
				{
					err_txt = " Неопределенный параметр(SCONF) операции!";
					throw new SystemException(err_txt);
				}
				VcertObject _vcert = get_active_vcert_init(sconf, out err_txt);
				try
				{
					File.Delete(aSignFile);

					if (sconf.is_use_2023_algs())
					{
						CmsSignParameters cmsSignParams = new CmsSignParameters();
						_vcert.CmsStrDetSignFile(cmsSignParams, aSrcFile, "", aSignFile);
					}
					else
					{
						SignParameters signParams = new SignParameters();
						signParams.Pkcs7 = true;
						signParams.Detached = true;

						_vcert.SignFile(signParams, aSrcFile, "", aSignFile);
					}
				}
				catch (VcertException e)
				{
					err_txt = "CSignLib: sign_file_ext, ошибка: " + _get_vcert_err_txt(e.Message, e.Error);
					throw new SystemException(err_txt);
				}
				catch (Exception e)
				{
					// This catch uses the raw exception message without _get_vcert_err_txt
					// formatting.
					err_txt = "CSignLib: sign_file_ext, ошибка: " + e.Message;
					throw new SystemException(err_txt);
				}
				return true;
			}

			/// <summary>
			/// Verifies an attached signature in fileIn, writes the unsigned data to fileOut, and
			/// returns details of the first signer. A false result can come from a failed
			/// verification, which still fills in the signer details, or from two specific library
			/// error codes.
			/// </summary>
			bool check_file_KA(out string err_txt, string fileIn, string fileOut, RCSignaConf sconf, out string sAbonCryptAddr,
				out string sKeyAlias, out DateTime adtSignForming)
			{
				// Always true, so verification always extracts the data and removes the signature.
				bool bRemoveSignature = true;
				//InputFile - подписанный двоичный файл, в который после подписи будут включены данные и подпись.
				//OutputFile известен после проверки подписи – в таком файле будут лежать данные, без подписи. Всегда будет проверятся первая подпись!
				sAbonCryptAddr = "";
				sKeyAlias = "";
				adtSignForming = DateTime.MinValue;

				err_txt = "";
				bool bres = true;

				if (sconf == null)
				{
					err_txt = " Неопределенный параметр(SCONF) операции!";
					throw new SystemException(err_txt);
				}
				VcertObject _vcert = get_active_vcert_init(sconf, out err_txt);

				try
				{
					VerifyResultCollection verifyResults;
					string sTemp = "";
					if (fileOut == fileIn)
					{
						fileOut = sTemp = Path.GetTempFileName();
					}
					if (sconf.is_use_2023_algs())
					{
						CmsVerifyParameters cmsVerifyParams = new CmsVerifyParameters();
						CmsVerifyParameters.CmsVerifyFlags cmsVerifyFlags = 0;
						// The CMS path removes signature 1; the PKCS#7 path below uses -1.
						cmsVerifyParams.SignToDelete = 1;
						if (bRemoveSignature)
						{
							cmsVerifyFlags = CmsVerifyParameters.CmsVerifyFlags._VERIFY_EXTRACT_AND_REMOVE_DATA;
						}
						CmsVerifyParameters.CmsVerifyFlags extraFlags = CmsVerifyParameters.CmsVerifyFlags._VERIFY_ALGORITHM_USE_GROST_2012;
						cmsVerifyParams.Flags = cmsVerifyFlags | extraFlags;
						// A failed verification only sets bres to false; execution continues so
						// the signer details are still read from the results.
						if (_vcert.CmsBlkAttVerifyFile( cmsVerifyParams, fileIn, fileOut, out verifyResults ) == false)
						{
					 		err_txt = "проверки КА (ЭЦП) - не пройдена!";
							bres = false;
						}
					}
					else
					{
						VerifyParameters verifyParams = new VerifyParameters();

						verifyParams.Detached = false;
						verifyParams.DeleteSignature = bRemoveSignature;
						verifyParams.Pkcs7 = true;
						verifyParams.SignToDelete = -1; //все
						if (_vcert.VerifyFile(verifyParams, "", fileIn, fileOut, out verifyResults) == false)
						{
					 		err_txt = "проверки КА (ЭЦП) - не пройдена!";
							bres = false;
						}
					}

					var resEnumerator = verifyResults.GetEnumerator();
					try
					{
						// An empty result collection throws. The generic catch then rethrows it
						// with the "check_file_KA: " prefix.
						if (resEnumerator.MoveNext() == false)
						{
							err_txt = "не найден сертификат, которым подписан файл.";
							throw new SystemException(err_txt);
						}

						//в 1-ой подписи - может быть 1-ый и 2-ой серты..дв и шифр.
						VerifyResult signRes0 = (VerifyResult)resEnumerator.Current;
						//сведения об авторе подписи (первой)
						sAbonCryptAddr = signRes0.SignerCertificate.KeyIdentifier;
						sKeyAlias = signRes0.SignerCertificate.Subject;
						adtSignForming = signRes0.Time;
					}
					finally
					{
						(resEnumerator as IDisposable)?.Dispose();
					}

					// The in-place temp result replaces fileIn only when verification passed; on
					// failure, fileIn is kept as it was.
					if (bRemoveSignature && sTemp != "" && bres)
					{
						file_utils.safely_move_file(sTemp, fileIn);
					}
				}
				catch (VcertException e)
				{
					err_txt = "check_file_KA: ошибка: " + _get_vcert_err_txt(e.Message, e.Error);
					// These two library codes yield false with err_txt set; any other code throws.
					if (e.Error == 0xE070000F)
					{
						return false;
					}
					else if (e.Error == 0xE070001A)
					{
						return false;
					}
					throw new SystemException(err_txt);
				}
				catch (Exception e)
				{
					err_txt = "check_file_KA: " + _get_vcert_err_txt(e.Message);
					throw new SystemException(err_txt);
				}

				return bres;
			}

			/// <summary>
			/// On a false result, this copies fileIn to fileOut when they differ and fileOut is
			/// missing, so a downstream step still finds an output file. It then logs a warning.
			/// Signer details are discarded.
			/// </summary>
			public bool check_file_KA( string fileIn, string fileOut, RCSignaConf sconf )
			{
				String err_txt = "";
				String person = "";
				String beg_time = "";
				DateTime signing_time = DateTime.MinValue;

				bool bres = check_file_KA(out err_txt, fileIn, fileOut, sconf, out person, out beg_time, out signing_time);
				if (!bres)
				{
					if (fileIn != fileOut)
					{
						if (!File.Exists(fileOut))
						{
							File.Copy(fileIn, fileOut, true);
						}
					}

					new REvent( ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Файл " + Path.GetFileName(fileIn) + " - не подписан, либо сертификат не найден в справочнике!", "Файл " + Path.GetFileName(fileIn) + " - не подписан, либо сертификат не найден в справочнике!\r\n" + err_txt).log();
				}

				return bres;
			}
	 

			/// <summary>
			/// Проверка подписи:
			///	err_txt - выходное сообщение
			///	fileIn - вх.файл
			///	fileOut - вых.файл
			///	sAbonCryptAddr - abon
			///	sKeyAlias - SKN
			///	adtSignForming - время формирования подписи
			/// </summary>
			public bool check_file_KA_proxy(out string err_txt, string fileIn, string fileOut, RCSignaConf sconf,
				out string sAbonCryptAddr, out string sKeyAlias, out DateTime adtSignForming)
			{
				// With local_operation, verification runs on temp copies and the result is moved
				// to fileOut. A missing result file is an error only when verification succeeded.
				// Without local_operation, it calls check_file_KA directly.
				if (sconf.local_operation)
				{
					string tempInputFile = Path.GetTempFileName();
					string tempOutputFile = Path.GetTempFileName();
					System.IO.File.Copy(fileIn, tempInputFile, true);
					bool res = check_file_KA(out err_txt, tempInputFile, tempOutputFile, sconf, out sAbonCryptAddr, out sKeyAlias, out adtSignForming);
					if (System.IO.File.Exists(tempOutputFile))
					{
						file_utils.safely_move_file(tempOutputFile, fileOut);
					}
					else
					{
						if (res)
						{
							throw new SystemException("Ошибка выполнения - не найден файл результата");
						}
					}
					System.IO.File.Delete(tempInputFile);
					return res;
				}
				return check_file_KA(out err_txt, fileIn, fileOut, sconf, out sAbonCryptAddr, out sKeyAlias, out adtSignForming);
			}


			/// <summary>
			/// Releases the shared object, then initializes a private object that takes precedence
			/// over vcert_stat in every operation until close_all. The first two failed attempts
			/// each wait 2 seconds. A third failure propagates, and vcert_local is reset to null.
			/// </summary>
			public bool init_sign_local(RCSignaConf wcf, out string err_txt)
			{
				if (is_initialized && vcert_stat != null)
				{
					vcert_stat.UnInitialize();
					is_initialized = false;
					vcert_stat = null;
				}

				err_txt = "";
				vcert_local = new VcertObject();
				try
				{
					// Example: if two attempts fail and the third succeeds, the method returns
					// after about 4 seconds of waiting.
					for (int attempt=0; attempt < 3; ++attempt)
					{
						if (attempt < 2)
						{
							try
							{ 
								init( wcf, vcert_local, bInitMin );
								break; }
							catch (Exception)
							{
								System.Threading.Thread.Sleep(2000);
								continue;
							}
						}
						else //3-я попытка, если ошибка - сигнал!
						{
							init(wcf, vcert_local, bInitMin);
						}
					}
				}
				catch (VcertException e)
				{
					vcert_local = null;
					err_txt = "Ошибка инициализации СКЗИ:" + _get_vcert_err_txt(e.Message, e.Error);
					throw new SystemException(err_txt);
				}
				catch (Exception e)
				{
					vcert_local = null;
					err_txt = "Ошибка инициализации СКЗИ:" + e.Message;
					throw new SystemException(err_txt);
				}
				return true;
			}

			/// <summary>
			/// Работа с КриптоПро - модуль VALIDATA.VCERT.dll
			/// </summary>
			public bool init_sign(RCSignaConf wcf, out string err_txt)
			{
				err_txt = "";

				if (!sgn_allowed)
				{
					err_txt = "Ошибка функции SignInit - ошибка лицензии-RCollector";
					throw new SystemException(err_txt);
				}

				try
				{
					if (is_initialized && vcert_stat != null)
					{
						vcert_stat.UnInitialize();
						is_initialized = false;
					}

					vcert_stat = new VcertObject();
					for (int attempt=0; attempt < 3; ++attempt)
					{
						if (attempt < 2)
						{
							try
							{ 
								init( wcf, vcert_stat, bInitMin );
								break; }
							catch (Exception)
							{
								System.Threading.Thread.Sleep(2000);
								continue;
							}
						}
						else //3-я попытка, если ошибка - сигнал!
						{
							init(wcf, vcert_stat, bInitMin);
						}
					}

					// is_initialized and the configuration copy are set only after one attempt
					// succeeds.
					is_initialized = true;
					conf = new RCSignaConf(wcf);
				}
				catch (VcertException e)
				{
					// On failure, both fields are reset, so get_active_vcert throws until a later
					// init_sign succeeds.
					is_initialized = false;
					vcert_stat = null;
					err_txt = "Ошибка инициализации СКЗИ:" + _get_vcert_err_txt(e.Message, e.Error);
					throw new SystemException(err_txt);
				}
				catch (Exception e)
				{
					is_initialized = false;
					vcert_stat = null;
					err_txt = "Ошибка инициализации СКЗИ Сигнатура: " + _get_vcert_err_txt(e.Message);
					throw new SystemException(err_txt);
				}
				return true;
			}


			/// <summary>
			/// Releases both library objects. After this, operations without a local object
			/// reinitialize through init_sign, and the certificate listing methods throw.
			/// </summary>
			public void close_all()
			{
				if (vcert_local != null)
				{
					vcert_local.UnInitialize();
					vcert_local = null;
				}

				if (is_initialized && vcert_stat != null)
				{
					vcert_stat.UnInitialize();
					is_initialized = false;
					vcert_stat = null;
				}
			}

			/// <summary>
			/// Returns the current object without initializing it. The certificate listing methods
			/// use this, so they need a prior init_sign or init_sign_local.
			/// </summary>
			private VcertObject get_active_vcert()
			{
				if (vcert_local != null)
				{
					return vcert_local;
				}

				if (vcert_stat == null || !is_initialized)
				{
					throw new SystemException("CSignLib: базовый обьект не инициализирован!");
				}

				return vcert_stat;
			}

			/// <summary>
			/// The local object wins and skips initialization. Otherwise init_sign runs with wcf,
			/// and its exceptions propagate to the caller.
			/// </summary>
			private VcertObject get_active_vcert_init(RCSignaConf wcf, out string err_txt)
			{
				err_txt = "";
				if (vcert_local != null)
				{
					return vcert_local;
				}

				 init_sign(wcf, out err_txt); //повторная инициализация - может быть при перерыве!

				// Second guard after init_sign, which already throws on failure.
				if (vcert_stat == null || !is_initialized)
				{
					err_txt = "CSignLib: базовый обьект не инициализирован!";
					throw new SystemException(err_txt);
				}

				return vcert_stat;
			}

			/// <summary>
			/// Сбор доступных сертификатов
			/// </summary>
			public bool get_cert_list(out RCSignaContact[] contacts, out string err_txt)
			{
				err_txt = "";
				contacts = new RCSignaContact[0];
				VcertObject _vcert = get_active_vcert();

				try
				{
					FindParameters findParams = new FindParameters();
					findParams.Flags = FindParameters.FindFlags.BY_SUBJECT_NAME;
					CertificateCollection collection = _vcert.FindCertificates(findParams);

					int i = 0;
					// The array is sized from Count and filled in enumeration order.
					contacts = new RCSignaContact[collection.Count];
					foreach (Certificate cert in collection)
					{
						RCSignaContact adata = new RCSignaContact(0, "", -1L);

						adata.set_cert(cert.Subject);
						adata.set_key_id(cert.KeyIdentifier);

						adata.set_own( cert.SubjectAlternativeName.Surname );
						adata.set_own_org( cert.SubjectAlternativeName.OrganizationName );

						adata._tmp_from_before_str = cert.NotBeforePrivate.ToString("yyyy.MM.dd") + "->" + cert.NotAfterPrivate.ToString("yyyy.MM.dd");

						contacts[i++] = adata;
					}
				}
				catch (VcertException e)
				{
					err_txt = "CSignLib: get_cert_list, ошибка: " + _get_vcert_err_txt(e.Message, e.Error);
					throw new SystemException(err_txt);
				}
				catch (Exception e)
				{
					err_txt = "CSignLib: get_cert_list, ошибка: " + _get_vcert_err_txt(e.Message);
					throw new SystemException(err_txt);
				}

				return true;
			}

			/// <summary>
			/// Same lookup as get_cert_list, returning only the subjects.
			/// </summary>
			public bool get_cert_list_sbjs(out string[] sb_arr, out string err_txt)
			{
				err_txt = "";
				sb_arr = new string[0];
				VcertObject _vcert = get_active_vcert();

				try
				{
					FindParameters findParams = new FindParameters();
					findParams.Flags = FindParameters.FindFlags.BY_SUBJECT_NAME;
					CertificateCollection collection = _vcert.FindCertificates(findParams);

					int i = 0;
					sb_arr = new string[collection.Count];
					foreach (Certificate cert in collection)
					{
						sb_arr[i++] = cert.Subject;
					}
				}
				catch (VcertException e)
				{
					err_txt = "CSignLib: get_cert_list, ошибка: " + _get_vcert_err_txt(e.Message, e.Error);
					throw new SystemException(err_txt);
				}
				catch (Exception e)
				{
					err_txt = "CSignLib: get_cert_list, ошибка: " + _get_vcert_err_txt(e.Message);
					throw new SystemException(err_txt);
				}

				return true;
			}


			/// <summary>
			/// СИНХРОННЫЙ вызов с возвратом fp результата выполнения
			/// </summary>
			public bool encrypt_file_proxy(RCSignaConf sconf, out string err_txt, string aSrcFile, string aDestFile, RCSignaContact[] scontact)
			{
				if (sconf.local_operation)
				{
					string sTempInFile = Path.GetTempFileName();
					string sTempOutFile = Path.GetTempFileName();
					System.IO.File.Copy(aSrcFile, sTempInFile, true);
					bool res = encrypt_file(out err_txt, sTempInFile, sTempOutFile, scontact);
					if (System.IO.File.Exists(sTempOutFile))
					{
						file_utils.safely_move_file(sTempOutFile, aDestFile);
					}
					else
					{
						throw new SystemException("Ошибка выполнения - не найден файл результата");
					}
					System.IO.File.Delete(sTempInFile);
					return res;
				}
				else
				{
					return encrypt_file(out err_txt, aSrcFile, aDestFile, scontact);
				}
			}

			//для 1 кнтр.
			public bool encrypt_file_proxy(RCSignaConf sconf, out string err_txt, string aSrcFile, string aDestFile, RCSignaContact scontact)
			{
				if (sconf.local_operation)
				{
					string sTempInFile = Path.GetTempFileName();
					string sTempOutFile = Path.GetTempFileName();
					System.IO.File.Copy(aSrcFile, sTempInFile, true);
					bool res = encrypt_file(out err_txt, sTempInFile, sTempOutFile, scontact);
					if (System.IO.File.Exists(sTempOutFile))
					{
						file_utils.safely_move_file(sTempOutFile, aDestFile);
					}
					else
					{
						throw new SystemException("Ошибка выполнения - не найден файл результата");
					}
					System.IO.File.Delete(sTempInFile);
					return res;
				}
				else
				{
					return encrypt_file(out err_txt, aSrcFile, aDestFile, scontact);
				}
			}

			//для 1 кнтр.
			public bool encrypt_file(out string err_txt, string aSrcFile, string aDestFile, RCSignaContact scontact)
			{
				return encrypt_file(out err_txt, aSrcFile, aDestFile, new RCSignaContact[] { scontact });
			}


			/// <summary>
			/// СИНХРОННЫЙ вызов с возвратом fp результата выполнения
			/// </summary>
			public bool decrypt_file_proxy(RCSignaConf sconf, out string err_txt, string aSrcFile, string aDestFile, RCSignaContact scontact)
			{
				if (sconf.local_operation)
				{
					string sTempInFile = Path.GetTempFileName();
					string sTempOutFile = Path.GetTempFileName();
					System.IO.File.Copy(aSrcFile, sTempInFile, true);
					bool res = decrypt_file(out err_txt, sTempInFile, sTempOutFile, scontact);
					if (System.IO.File.Exists(sTempOutFile))
					{
						file_utils.safely_move_file(sTempOutFile, aDestFile);
					}
					else
					{
						throw new SystemException("Ошибка выполнения - не найден файл результата");
					}
					System.IO.File.Delete(sTempInFile);
					return res;
				}
				else
				{
					return decrypt_file(out err_txt, aSrcFile, aDestFile, scontact);
				}
			}

			/// <summary>
			/// Only the contact's config is used; its certificate subject plays no part in
			/// decryption.
			/// </summary>
			public bool decrypt_file(out string err_txt, string aSrcFile, string aDestFile, RCSignaContact scontact)
			{
				return decrypt_file_sconf(out err_txt, aSrcFile, aDestFile, scontact.get_s_conf_ptr());
			}

			/// <summary>
			/// Turns any exception into a false result, with err_txt holding the exception message,
			/// which already contains the formatted error text.
			/// </summary>
			public bool decrypt_file_no_exc(out string err_txt, string aSrcFile, string aDestFile, RCSignaContact scontact)
			{
				err_txt = "";
				try
				{
					return decrypt_file(out err_txt, aSrcFile, aDestFile, scontact);
				}
				catch (Exception e)
				{
					err_txt = e.Message;
					return false;
				}
			}

			/// <summary>
			/// Same exception-to-false conversion, taking the config directly.
			/// </summary>
			public bool decrypt_file_sconf_no_exc(out string err_txt, string aSrcFile, string aDestFile, RCSignaConf sconf)
			{
				err_txt = "";
				try
				{
					return decrypt_file_sconf(out err_txt, aSrcFile, aDestFile, sconf);
				}
				catch (Exception e)
				{
					err_txt = e.Message;
					return false;
				}
			}



			/// <summary>
			/// СИНХРОННЫЙ вызов с возвратом fp результата выполнения
			/// </summary>
			public bool sign_file_proxy(out string err_txt, string aSrcFile, string aDestFile, RCSignaConf sconf, bool detached = false)
			{
				if (detached)
				{
					return sign_file(out err_txt, aSrcFile, aDestFile, sconf, detached);
				}
				if (sconf.local_operation)
				{
					string sTempInFile = Path.GetTempFileName();
					string sTempOutFile = Path.GetTempFileName();
					System.IO.File.Copy(aSrcFile, sTempInFile, true);
					bool res = sign_file(out err_txt, sTempInFile, sTempOutFile, sconf, detached);
	              
					if (System.IO.File.Exists(sTempOutFile))
					{
						file_utils.safely_move_file(sTempOutFile, aDestFile);
					}
					else
					{
						throw new SystemException("Ошибка выполнения - не найден файл результата");
					}

					System.IO.File.Delete(sTempInFile);
					return res;
				}
				else
				{
					return sign_file(out err_txt, aSrcFile, aDestFile, sconf, detached);
				}
			}

			/// <summary>
			/// Exceptions become false with a "ошибка проверк.подписи: " prefix; signer details are
			/// discarded.
			/// </summary>
			public bool check_file_KA_no_exc(out string err_txt, string fileIn, string fileOut, RCSignaConf sconf)
			{
				err_txt = "";
				bool bcheck_res = true;
				String person = "";
				String beg_time = "";
				DateTime signing_time = DateTime.MinValue;

				try
				{
					bcheck_res = check_file_KA(out err_txt, fileIn, fileOut, sconf, out person, out beg_time, out signing_time);
				}
				catch (Exception e)
				{
					err_txt = "ошибка проверк.подписи: " + _get_vcert_err_txt(e.Message);
					return false;
				}

				return bcheck_res;
			}

			/// <summary>
			/// Example: errc 255 with "msg" gives "ERRC=0xFF, msg". An errc of 0 gives the message
			/// alone.
			/// </summary>
			private string _get_vcert_err_txt(string source_msg, uint errc = 0 ) 
			{
				string res = "";
				if (errc != 0)
				{
					res += "ERRC=0x" + errc.ToString("X") + ", ";
				}
				res += source_msg;
				return res;
			}


			//для контроля истечения сроков сертификатов - приходится
			//использовать буфер на всякий случ.истечения и отвечать через замену ответа - warning... 
			public static List<string> extract_warn_messages()
			{
				if (warn_buffer_locker == null) return new List<string>();
				List<string> res = new List<string>();
				lock (warn_buffer_locker)
				{
					for (int i=0; i < warn_buffer_messages.Count; ++i)
					{
						res.Add(warn_buffer_messages[i]);
					}
					warn_buffer_messages = new List<string>();
				}
				return res;
			}

			/// <summary>
			/// Builds a warning with the contact's alias, the profile name when the contact has a
			/// config, and the expiry date as dd.MM.yyyy. It appends the warning under the lock and
			/// does nothing before init_warn_buffer runs.
			/// </summary>
			protected void add_warn_expiration_message(DateTime exp_date, RCSignaContact s_contact)
			{
				if (warn_buffer_locker == null) return;

				string contSign = "Сертификат " + s_contact.get_alias2();
				RCSignaConf sconf = s_contact.get_s_conf_ptr();
				if (sconf != null)
				{
					contSign = "Сертификат " + s_contact.get_alias2() + " (профиль " + sconf.get_name() + ")";
				}

				string m = contSign + " - скоро истечет (" + exp_date.ToString("dd.MM.yyyy") + ") !";
				m += "\r\nШифрование при истекшем сертификате вызовет ошибку. Необходимо добавить в справочник сертификатов новый аналогичный сертификат - либо исключить данный сертификат из операндов процедуры.";

				lock (warn_buffer_locker)
				{
					warn_buffer_messages.Add(m);
				}
			}
		}

}
