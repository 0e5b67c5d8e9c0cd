/*
 * Encrypts and decrypts whole files as CMS/PKCS #7 enveloped messages with the Windows CryptoAPI
 * low-level message functions. RCCryptoPortal5 opens the input and output files, routes in-place
 * operations through a temporary file, and deletes partial output on failure.
 * RCCryptoPortal5Stream does the cryptography: it feeds the input to an open message handle in 1
 * MiB chunks with CryptMsgUpdate. CryptoAPI hands each produced block back through
 * StreamOutputCallback, which appends it to the output stream held in m_callbackFile. Decryption
 * picks the recipient entry matching the first certificate's issuer and serial number, and
 * encryption addresses the message to every certificate in the collection.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Linq;

namespace lornevan
{
    class RCCryptoPortal5
    {
        /// <summary>
        /// When the input and output paths are equal, the result goes first to a new temporary
        /// file. It replaces the input only after decryption has finished, so a failure leaves the
        /// original file untouched.
        /// </summary>
        public static void DecryptFile(string inFileName, string outFileName, X509Certificate2Collection certColl)
        {
            FileStream inFile = null;
            FileStream outFile = null;
            bool is_outfile_temp = false;
            bool is_operation_complete = false;
            try
            {
                if (inFileName == outFileName)
                {
                    outFileName = Path.GetTempFileName();
                    is_outfile_temp = true;
                }
                inFile = File.Open(inFileName, FileMode.Open);
                outFile = File.Create(outFileName);
                RCCryptoPortal5Stream stream = new RCCryptoPortal5Stream();
                stream.Decrypt(inFile, outFile, certColl);
                is_operation_complete = true;
            }
			catch (Exception msgException)
			{
				// The output stream is closed before File.Delete because an open handle would
				// block the delete. The original exception is kept as the inner one, with the
				// method name prefixed to its message.
				if (outFile != null)
				{
                    outFile.Close();
				}
				File.Delete(outFileName);
				// Clearing outFile keeps finally from closing it a second time.
				outFile = null;
				throw new Exception("RCCryptoPortal5::DecryptFile #" + msgException.Message, msgException);
			}
			finally
			{
				if (inFile != null)
				{
					inFile.Close();
				}
				if (outFile != null)
				{
					outFile.Close();
				}
			}
			// The move runs after finally, when both streams are closed, and only when decryption
			// completed into a temporary file. A failure never reaches this point because catch
			// rethrows.
			if (is_operation_complete & is_outfile_temp)
            {
                ixvobex.file_utils.safely_move_file(outFileName, inFileName);
            }
        }

        /// <summary>
        /// Follows the same in-place rule as DecryptFile, but the temporary file is moved over the
        /// input inside the try. st_alg_oid is passed on as the content-encryption algorithm OID.
        /// </summary>
        public static void EncryptFile(string inFileName, string outFileName, X509Certificate2Collection certColl, string st_alg_oid)
        {
            FileStream inFile = null;
            FileStream outFile = null;
            bool is_input_deleted = false;
            try
            {
                bool is_outfile_temp = false;
                if (inFileName == outFileName)
                {
                    outFileName = Path.GetTempFileName();
                    is_outfile_temp = true;
                }
                inFile = File.Open(inFileName, FileMode.Open);
                outFile = File.Create(outFileName);
                RCCryptoPortal5Stream stream = new RCCryptoPortal5Stream();
                stream.Encrypt(certColl, inFile, outFile, st_alg_oid);
				// Both streams must be closed before the input can be deleted and the temporary
				// file moved onto its path. Nulling them keeps finally from closing them again.
				if (is_outfile_temp)
				{
					inFile.Close();
					inFile = null;
					outFile.Close();
					outFile = null;
					File.Delete(inFileName);
					// This is set between the delete and the move. If File.Move then fails, the
					// temporary file holds the only remaining copy of the data, so catch must not
					// delete it.
					is_input_deleted = true;
					File.Move(outFileName, inFileName);
				}
			}
			catch (Exception msgException)
			{
				if (outFile != null)
				{
					outFile.Close();
				}
				if (!is_input_deleted)
					File.Delete(outFileName);
				outFile = null;
				throw new Exception("RCCryptoPortal5::EncryptFile #" + msgException.Message, msgException);
			}
			finally
			{
				if (inFile != null)
				{
					inFile.Close();
				}
				if (outFile != null)
				{
					outFile.Close();
				}
			}
        }
    }

    /// <summary>
    /// m_callbackFile is set by Decrypt and Encrypt before a message is opened and is written by
    /// StreamOutputCallback. Because of this shared field, an instance must run only one operation
    /// at a time.
    /// </summary>
    class RCCryptoPortal5Stream
    {
        private FileStream m_callbackFile;
        /// <summary>
        /// The chunk size for each CryptMsgUpdate call is 1048576 bytes (1 MiB), read into one
        /// pinned buffer that is reused for every chunk.
        /// </summary>
        private const int BlockSize = 1048576;
        private const int BlockSizeDecr = 1048576;

        private const int CRYPT_ACQUIRE_CACHE_FLAG = 0x1;
        private const int CRYPT_ACQUIRE_COMPARE_KEY_FLAG = 0x4;
        private const uint AT_KEYEXCHANGE = 1;
        private const int CMSG_ENVELOPE_ALGORITHM_PARAM = 15;
        private const int CMSG_RECIPIENT_COUNT_PARAM = 17;
        private const int CMSG_RECIPIENT_INFO_PARAM = 19;
        /// <summary>
        /// During streamed decoding, CryptMsgGetParam fails with this error while too little of the
        /// message has arrived to answer. Decrypt treats it as a signal to read more data, not as a
        /// failure.
        /// </summary>
        private const int CRYPT_E_STREAM_MSG_NOT_READY = unchecked((int)0x80091010);
        private const int CMSG_ENVELOPED = 3;

        /// <summary>
        /// Returns true only when both blobs are non-empty, have non-null pointers and hold the
        /// same number of identical bytes, so two empty blobs compare as unequal. The bytes are
        /// copied out of unmanaged memory and compared one by one. For two 3-byte blobs with equal
        /// bytes the loop ends with i at 3 and the result is true; a difference at index 1 stops i
        /// at 1 and gives false.
        /// </summary>
        internal bool compare_cp_api_blobs(CMSWin32.CRYPTOAPI_BLOB bl1, CMSWin32.CRYPTOAPI_BLOB bl2)
        {
            bool rv = false;
            if(bl1.cbData == 0 ||
               bl2.cbData == 0 ||
               object.Equals(bl1.pbData, IntPtr.Zero) ||
               object.Equals(bl2.pbData, IntPtr.Zero))
                return rv;

            if(bl1.cbData != bl2.cbData)
                return rv;

            byte[] data = new byte[bl1.cbData];
            byte[] data1 =  new byte[bl2.cbData];
            Marshal.Copy(bl1.pbData, data, 0, (int)bl1.cbData);
            Marshal.Copy(bl2.pbData, data1, 0, (int)bl2.cbData);
            int i=0;
            for(;i<bl1.cbData;i++){
                if(data[i] != data1[i])
                    break;
            }
            if(i == bl1.cbData)
	            rv = true;
            return rv;
        }
        /// <summary>
        /// Performs the same comparison as compare_cp_api_blobs, for the integer blob type that
        /// holds certificate serial numbers.
        /// </summary>
        internal bool compare_cp_i_blobs(CMSWin32.CRYPT_INTEGER_BLOB bl1, CMSWin32.CRYPT_INTEGER_BLOB bl2)
        {
            bool rv = false;
            if(bl1.cbData == 0 ||
               bl2.cbData == 0 ||
               object.Equals(bl1.pbData, IntPtr.Zero) ||
               object.Equals(bl2.pbData, IntPtr.Zero))
                return rv;

            if(bl1.cbData != bl2.cbData)
                return rv;

            byte[] data = new byte[bl1.cbData];
            byte[] data1 =  new byte[bl2.cbData];
            Marshal.Copy(bl1.pbData, data, 0, (int)bl1.cbData);
            Marshal.Copy(bl2.pbData, data1, 0, (int)bl2.cbData);
            int i=0;
            for(;i<bl1.cbData;i++){
                if(data[i] != data1[i])
                    break;
            }
            if(i == bl1.cbData)
	            rv = true;
            return rv;
        }

        /// <summary>
        /// Decrypts a streamed enveloped message from inFile into outFile with the private key of
        /// certColl[0]; any further certificates in the collection are ignored. An empty collection
        /// is rejected before any native call.
        /// </summary>
        internal void Decrypt(FileStream inFile, FileStream outFile, X509Certificate2Collection certColl)
        {
            CMSWin32.CMSG_STREAM_INFO struct_stream_info;
            BinaryReader br = null;
            IntPtr	hMsg = IntPtr.Zero;
            IntPtr pKeyInfo = IntPtr.Zero;
            var hBuffer = new byte[BlockSize];
			GCHandle hBufferHandle = new GCHandle();
			GCHandle aWKHandle = new GCHandle();
			GCHandle issuer_handle = new GCHandle();
			CMSWin32.StreamOutputCallbackDelegate callback = null;
            try
            {
                if(certColl.Count == 0)
                {
                    throw new Exception("RCCryptoPortal5Stream.Decrypt - процедуре передана пустая коллекция сертификатов");
                }
                IntPtr keyHdl = IntPtr.Zero;
                int key_spec = 0;
                bool must_free = false;
                // The cache flag lets CryptoAPI keep and reuse the provider handle. The compare
                // flag makes the call check that the private key matches the certificate's public
                // key before returning it.
                if(!CMSWin32.CryptAcquireCertificatePrivateKey(certColl[0].Handle, CRYPT_ACQUIRE_CACHE_FLAG | CRYPT_ACQUIRE_COMPARE_KEY_FLAG, 
                              IntPtr.Zero, ref keyHdl, ref key_spec, ref must_free))
                {
                    throw new Exception("CryptAcquireCertificatePrivateKey error #" + Marshal.GetLastWin32Error(),
                          new Win32Exception(Marshal.GetLastWin32Error()));
                }
                // The certificate's native CERT_INFO supplies the Issuer and SerialNumber used
                // below to find this certificate among the message's recipients.
                CMSWin32.CERT_CONTEXT cpCertCtx = (CMSWin32.CERT_CONTEXT)Marshal.PtrToStructure(certColl[0].Handle,typeof(CMSWin32.CERT_CONTEXT));
                CMSWin32.CERT_INFO cpCertInfo = (CMSWin32.CERT_INFO)Marshal.PtrToStructure(cpCertCtx.pCertInfo,typeof(CMSWin32.CERT_INFO));

                int size = (int) inFile.Length;
                br = new BinaryReader(inFile);
                m_callbackFile = outFile;
                struct_stream_info = new CMSWin32.CMSG_STREAM_INFO();
                // cbContent is the exact input length, and the loop below marks as final the chunk
                // that completes it.
                struct_stream_info.cbContent = size;
				// The delegate is kept in a local and held by GC.KeepAlive in finally, so it
				// cannot be collected while native code may still call it.
				callback = new CMSWin32.StreamOutputCallbackDelegate(this.StreamOutputCallback);
				struct_stream_info.pfnStreamOutput = callback;

                hMsg = CMSWin32.CryptMsgOpenToDecode(CMSWin32.MY_HEADERS_PKCS_7_ASN_ENCODING, 0, 0, IntPtr.Zero, IntPtr.Zero, ref struct_stream_info);
                if (hMsg.Equals(IntPtr.Zero))
                {
                    throw new Exception("CryptMsgOpenToDecode error #" + Marshal.GetLastWin32Error(),
                        new Win32Exception(Marshal.GetLastWin32Error()));
                }
			    hBufferHandle = GCHandle.Alloc(hBuffer, GCHandleType.Pinned);
				bool is_params_configured = false;
                int cbData = 0;
				CMSWin32.CMSG_CTRL_DECRYPT_PARA decr_para = new CMSWin32.CMSG_CTRL_DECRYPT_PARA(Marshal.SizeOf(typeof(CMSWin32.CMSG_CTRL_DECRYPT_PARA)));
                decr_para.dwRecipientIndex = 0;
                decr_para.dwKeySpec = AT_KEYEXCHANGE;
                decr_para.hCryptProv = keyHdl;
                // Each pass reads up to one chunk and feeds it to the message. The recipient is
                // chosen and decryption enabled once, after the first chunk that makes the
                // envelope header readable. For example, a 2.5 MiB file is fed as 1 MiB, 1 MiB and
                // 0.5 MiB, with lIsFinal set only on the last.
                while (size > 0)
                {
                    int lBytes = BlockSize;
                    if (lBytes > size)
                        lBytes = size;
                    int lBytesRead = inFile.Read(hBuffer, 0, lBytes);
                    if (lBytesRead > 0)
                    {
                        // The chunk is final when this read used up everything still counted in
                        // size.
                        bool lIsFinal = (lBytesRead == size);
                        if (!CMSWin32.CryptMsgUpdate(hMsg, hBufferHandle.AddrOfPinnedObject(), lBytesRead, lIsFinal))
                        {
                            throw new Exception("CryptMsgUpdate error #" + Marshal.GetLastWin32Error(),
								new Win32Exception(Marshal.GetLastWin32Error()));
                        }
                    }

                    size -= lBytesRead;
					if(!is_params_configured && lBytesRead > 0){
						if (!CMSWin32.CryptMsgGetParam(hMsg, CMSG_ENVELOPE_ALGORITHM_PARAM, 0, IntPtr.Zero, ref cbData))
						{
                            int lastError = Marshal.GetLastWin32Error();
                            if( lastError != CRYPT_E_STREAM_MSG_NOT_READY )
                                throw new Exception("CryptMsgGetParam error #" + lastError,
                                    new Win32Exception(lastError));
                            // The header is not complete yet. size has already been reduced, so
                            // continue just feeds the next chunk and retries the query.
                            continue;
				        }
						// Only element 0 is read, because the recipient count comes back as one
						// 32-bit value, matching the size set in cbData.
						int[] cert_count = new int[10];
						cbData = Marshal.SizeOf(typeof(UInt32));
						issuer_handle = GCHandle.Alloc(cert_count, GCHandleType.Pinned);
						if (!CMSWin32.CryptMsgGetParam(hMsg, CMSG_RECIPIENT_COUNT_PARAM, 0, 
									  issuer_handle.AddrOfPinnedObject(), ref cbData))
						{
							throw new Exception("CryptMsgGetParam error #" + Marshal.GetLastWin32Error(),
								new Win32Exception(Marshal.GetLastWin32Error()));
						}

						bool cert_was_found = false;
						for(int i_cert=0; i_cert<cert_count[0]; i_cert++)
						{
							cbData = 0;
							// This is a two-call pattern. The first call, with a null buffer,
							// reports the needed size in cbData; the second fills a pinned buffer
							// of that size plus 1000 spare bytes.
							if (!CMSWin32.CryptMsgGetParam(hMsg, CMSG_RECIPIENT_INFO_PARAM, i_cert, IntPtr.Zero, ref cbData))
							{
								throw new Exception("CryptMsgGetParam error #" + Marshal.GetLastWin32Error(),
									new Win32Exception(Marshal.GetLastWin32Error()));
							}
							aWKHandle = GCHandle.Alloc(new byte[cbData + 1000], GCHandleType.Pinned);
							if (!CMSWin32.CryptMsgGetParam(hMsg, CMSG_RECIPIENT_INFO_PARAM, i_cert, 
							 aWKHandle.AddrOfPinnedObject(), ref cbData))
							{
								throw new Exception("CryptMsgGetParam error #" + Marshal.GetLastWin32Error(),
									new Win32Exception(Marshal.GetLastWin32Error()));
							}
							// The returned recipient data has a CERT_INFO layout whose Issuer and
							// SerialNumber identify that recipient's certificate. A match on both
							// selects its index for decryption.
							CMSWin32.CERT_INFO other_cert_Info = (CMSWin32.CERT_INFO)Marshal.PtrToStructure(aWKHandle.AddrOfPinnedObject(),typeof(CMSWin32.CERT_INFO));
							if(compare_cp_api_blobs(other_cert_Info.Issuer, cpCertInfo.Issuer) &&
							   compare_cp_i_blobs(other_cert_Info.SerialNumber, cpCertInfo.SerialNumber)
                                   )
							{
								// The handle is freed on both paths of each iteration, so the next
								// Alloc never overwrites a still-pinned handle. finally only frees
								// one left over by an exception.
								aWKHandle.Free();
                                                                decr_para.dwRecipientIndex = (uint)i_cert;
								cert_was_found = true;
								break;
							}
                            aWKHandle.Free();
							
						}
						// No recipient entry matches the certificate, so its key cannot open this
						// message.
						if(!cert_was_found){
							throw new Exception("Сообщение зашифровано на других получателей!");
						}
						if (issuer_handle.IsAllocated)
							issuer_handle.Free();

						is_params_configured = true;
						
                    	// CryptMsgControl takes the decrypt parameters by pointer, so the struct
                    	// is copied to unmanaged memory that stays allocated until finally. After
                    	// this call, later updates deliver plaintext through StreamOutputCallback.
                    	pKeyInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(CMSWin32.CMSG_CTRL_DECRYPT_PARA)));
						Marshal.StructureToPtr(decr_para, pKeyInfo, true);
                        if (!CMSWin32.CryptMsgControl(hMsg, 0, CMSWin32.CMSG_CTRL_DECRYPT, pKeyInfo))
                        {
                            throw new Exception("CryptMsgControl error #" + Marshal.GetLastWin32Error(),
                                new Win32Exception(Marshal.GetLastWin32Error()));
                        }
					}				
				}   
            }
            finally{
				// Releases every pin, unmanaged block and the message handle in any outcome.
				// GC.KeepAlive runs last so the callback delegate outlives CryptMsgClose.
				if (!object.Equals(pKeyInfo, IntPtr.Zero))
					Marshal.FreeHGlobal(pKeyInfo);
				if (issuer_handle.IsAllocated)
					issuer_handle.Free();
				if (hBufferHandle.IsAllocated)
					hBufferHandle.Free();
				if (aWKHandle.IsAllocated)
					aWKHandle.Free();
                if(br != null)
                    br.Close();
                if (!hMsg.Equals(IntPtr.Zero))
                    CMSWin32.CryptMsgClose(hMsg);
                GC.KeepAlive(callback);
            }
        }
        /// <summary>
        /// Builds one CMS enveloped message addressed to every certificate in certs2Encode. Content
        /// is encrypted with the algorithm whose OID is st_alg_id, with empty algorithm parameters,
        /// and the encoded output is streamed to outFile through the callback.
        /// </summary>
        internal void Encrypt(X509Certificate2Collection certs2Encode, FileStream inFile, FileStream outFile, string st_alg_id)
        {
            CMSWin32.CMSG_ENVELOPED_ENCODE_INFO envelop_encode_info;
            CMSWin32.CMSG_STREAM_INFO struct_stream_info;
            CMSWin32.CERT_CONTEXT[] in_certs = null;
            IntPtr pvData = IntPtr.Zero;
			GCHandle pvDataHandle = new GCHandle(); 
            IntPtr hMsg = IntPtr.Zero;
            IntPtr pbEncoded = IntPtr.Zero;
            CMSWin32.StreamOutputCallbackDelegate callback = null;
            try
            {
                long length = inFile.Length;
                var hBuffer = new byte[BlockSize];
                m_callbackFile = outFile;
                envelop_encode_info = new CMSWin32.CMSG_ENVELOPED_ENCODE_INFO(Marshal.SizeOf(typeof(CMSWin32.CMSG_ENVELOPED_ENCODE_INFO)));
				envelop_encode_info.ContentEncryptionAlgorithm.pszObjId = st_alg_id;
                envelop_encode_info.ContentEncryptionAlgorithm.Parameters.cbData = 0;
                envelop_encode_info.ContentEncryptionAlgorithm.Parameters.pbData = IntPtr.Zero;
                envelop_encode_info.cRecipients = (uint)certs2Encode.Count;
				// rgpRecipients needs an unmanaged array of CERT_INFO pointers, with one
				// pointer-sized slot per certificate. The pointers refer to each certificate's own
				// native CERT_INFO, which is not copied.
				pbEncoded = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(System.IntPtr))*certs2Encode.Count);
                in_certs = new CMSWin32.CERT_CONTEXT[certs2Encode.Count];
				for(int i=0; i<certs2Encode.Count; i++)
				{
                  in_certs[i] = (CMSWin32.CERT_CONTEXT)Marshal.PtrToStructure(certs2Encode[i].Handle,typeof(CMSWin32.CERT_CONTEXT));
					Marshal.WriteIntPtr(pbEncoded, IntPtr.Size * i, in_certs[i].pCertInfo);
				}
                envelop_encode_info.rgpRecipients = pbEncoded;
				
                struct_stream_info = new CMSWin32.CMSG_STREAM_INFO();
                // -1 is CMSG_INDEFINITE_LENGTH, so the message is encoded without knowing the
                // content length in advance; the final flag on CryptMsgUpdate ends it.
                struct_stream_info.cbContent = -1;
				callback = new CMSWin32.StreamOutputCallbackDelegate(this.StreamOutputCallback);
				struct_stream_info.pfnStreamOutput = callback;
                int flags = 0;
                hMsg = CMSWin32.CryptMsgOpenToEncode(CMSWin32.MY_HEADERS_PKCS_7_ASN_ENCODING, flags, CMSG_ENVELOPED, ref envelop_encode_info, null, ref struct_stream_info);
                if (hMsg.Equals(IntPtr.Zero))
                {
                    throw new CryptographicException("CryptMsgOpenToEncode error #" + Marshal.GetLastWin32Error(),
                        new Win32Exception(Marshal.GetLastWin32Error()));
                }
                pvDataHandle = GCHandle.Alloc(hBuffer, GCHandleType.Pinned);
                pvData = pvDataHandle.AddrOfPinnedObject();

				// lBytesAsRead counts the bytes still to feed, and lBytesRead is the next chunk
				// size: the smaller of the remaining bytes and 1 MiB. With 2621440 bytes the
				// chunks are 1048576, 1048576 and 524288, and the last has endFlag set because
				// 524288 <= 524288.
				long lBytesAsRead = length;
				int lBytesRead;
				if (length < BlockSize)
					lBytesRead = (int) length;
				else
					lBytesRead = BlockSize;
				// A do-loop always runs at least once, so an empty input still makes one final
				// zero-length update and yields a complete message with empty content.
				do {
					inFile.Read(hBuffer, 0, lBytesRead);
                    bool endFlag = lBytesAsRead <= lBytesRead;

                    if (!CMSWin32.CryptMsgUpdate(hMsg, pvData, lBytesRead, endFlag))
                    {
                        throw new CryptographicException("CryptMsgUpdate error #" + Marshal.GetLastWin32Error(),
                            new Win32Exception(Marshal.GetLastWin32Error()));
                    }
                    lBytesAsRead -= lBytesRead;
                    // The chunk shrinks only when fewer bytes remain than one chunk, so the final
                    // read takes exactly the remainder.
                    if (lBytesAsRead < lBytesRead)
                        lBytesRead = (int)lBytesAsRead;
                }while (lBytesAsRead > 0 ) ;
            }
            finally
            {
                if (pvDataHandle.IsAllocated)
                    pvDataHandle.Free();
				if (IntPtr.Zero != pbEncoded)
					Marshal.FreeHGlobal(pbEncoded);
                if (IntPtr.Zero != hMsg)
                    CMSWin32.CryptMsgClose(hMsg);
                GC.KeepAlive(callback);
            }
        }

        /// <summary>
        /// CryptoAPI calls this with each block of encoded or decrypted output. The bytes are
        /// copied from native memory and appended to m_callbackFile in arrival order. Empty blocks
        /// are skipped, pvArg is not used, and returning true lets processing continue.
        /// </summary>
        private bool StreamOutputCallback(IntPtr pvArg, IntPtr pbData, int cbData, bool fFinal)
        {
            if (cbData == 0)
                return true;
            
            byte[] pbDataBytes = new byte[cbData];
            Marshal.Copy(pbData, pbDataBytes, 0, cbData);
            m_callbackFile.Write(pbDataBytes, 0, cbData);
            return true;
        }
    }
}
