/*
 * Builds and reads the XML envelope files exchanged with a SMEV service adapter. The outgoing
 * request builders write a ClientMessage with itSystem and a RequestMessage that holds clientId
 * metadata and a service-specific request element naming a prepared archive. Unless the request is
 * in test mode, they also write an AttachmentHeader whose filePath points to that archive,
 * optionally under a configured directory alias, and then return the path of the written file. The
 * response and acknowledgement builders write a ResponseMessage to a path the caller supplies,
 * carrying replyToClientId and a result code. The extract methods load an incoming envelope and
 * pull out the request id, the client id, the SMEV sending time and the message id, wrapping any
 * failure in one exception. The methods share no state; only the two constants tie test request
 * ids together across builders.
 */
using ixvobex;
using System;
using System.Xml;
using System.IO;

namespace cb_workflow
    {
        /// <summary>
        /// Holds only static methods and constants, so calls need no instance and keep nothing
        /// between them; each writer method opens, fills and closes its own file.
        /// </summary>
        public class SmevCbaFactory
    {
		/// <summary>
		/// Request id that marks a test run. create_cba_out_envelope_ens_403,
		/// create_cba_out_envelope_6952 (also through the shorthand "1") and
		/// create_cba_out_envelope_smev_fns311 switch to emulation when they see it, and
		/// create_ack_msg_out answers it with code "0" instead of "1".
		/// </summary>
		public const string FNS_SVSCH86_ETALON_ZAPROS_ID = "00000000-0000-0000-0000-000000000001";

        /// <summary>
        /// Request id that switches create_cba_out_envelope_smev_sfr311 into emulation; no other
        /// method compares against it.
        /// </summary>
        public const string SFR_KO_SEND_REQUEST_ETALON_ZAPROS_ID = "10b1cdfb-46c9-11f0-9211-1b5b382c3f4c";

		/// <summary>
		/// Writes the request envelope into tmp_dir under the archive's base name with ".xml" and
		/// returns that full path. Unlike the later variants it has no test mode, so the attachment
		/// header and filePath are always written. Example: zip_out_f_path "C:\out\r1.zip" gives
		/// the file tmp_dir\r1.xml, ИмяФайла "r1.arj" and ИмяАрхива "r1.zip".
		/// </summary>
		public static string create_cba_out_envelope(string tmp_dir, string zip_out_f_path, string st_client_id, string st_id_request,RCFnsConfig fns_conf)
		{
			string tns_ns1="";
			string tns_ns_fns="";
			string fns_typ_ns_fns = "";            
			string zip_file_name;
			string req_file_name;
			// Both ids come from the config object: sys_id goes into itSystem and receiver_id into
			// the КодМаршПост attribute.
			string sys_id=fns_conf.smev_sys_id;
			string receiver_id=fns_conf.smev_fns_receiver_id;
		
			
			// The declared file name keeps the archive's base name but always gets the ".arj"
			// extension, whatever extension zip_out_f_path has; ИмяАрхива below still reports the
			// real file name.
			zip_file_name = Path.GetFileNameWithoutExtension( zip_out_f_path ) + ".arj";
			req_file_name = Path.GetFileNameWithoutExtension( zip_out_f_path ) + ".xml"; ;
			string out_full_f_path=Path.Combine( tmp_dir,req_file_name );
			// A request file left by an earlier call for the same archive name is removed, so the
			// new envelope starts from an empty file.
			if ( File.Exists( out_full_f_path ) )
				File.Delete( out_full_f_path );

			XmlWriterSettings ws=new XmlWriterSettings();
			// UTF-8 without a byte order mark. CloseOutput makes the Close call at the end release
			// the file that XmlWriter.Create opens.
			ws.Encoding=new System.Text.UTF8Encoding( false );
			ws.CloseOutput=true;
			ws.Indent=true;                  
			// The file is opened here, so a missing tmp_dir makes the call throw before anything
			// is written.
			XmlWriter out_xml_file=XmlWriter.Create(out_full_f_path,ws );
			tns_ns1="urn://x-artefacts-smev-gov-ru/services/service-adapter/types";
			tns_ns_fns="urn://x-artefacts-fns-docvzbank/root/313-21/4.0.2";
			fns_typ_ns_fns = "urn://x-artefacts-fns-docvzbank/types/313-21/4.0.2";
			out_xml_file.WriteStartDocument();
			// Root element. The tns and xsi prefixes are declared on it so every nested adapter
			// element reuses them.
			out_xml_file.WriteStartElement( "tns","ClientMessage",tns_ns1 );
			out_xml_file.WriteAttributeString( "xmlns","n1",null,"http://www.altova.com/samplexml/other-namespace");
			out_xml_file.WriteAttributeString( "xmlns","xsi",null,"http://www.w3.org/2001/XMLSchema-instance");
			out_xml_file.WriteAttributeString( "xsi","schemaLocation",null,"urn://x-artefacts-smev-gov-ru/services/service-adapter/types smev-service-adapter-types.xsd" );
            out_xml_file.WriteAttributeString( "xmlns", "tns", null, tns_ns1 );
            // itSystem is written inside ClientMessage before RequestMessage, its sibling.
            out_xml_file.WriteElementString( "tns", "itSystem",tns_ns1, sys_id);
            out_xml_file.WriteStartElement( "tns", "RequestMessage", tns_ns1 );
                out_xml_file.WriteStartElement( "tns", "RequestMetadata", tns_ns1 );
                    out_xml_file.WriteElementString( "tns", "clientId", tns_ns1,st_client_id);
                out_xml_file.WriteEndElement();
                out_xml_file.WriteStartElement( "tns", "RequestContent", tns_ns1 );
                    out_xml_file.WriteStartElement( "tns", "content", tns_ns1 );
                        out_xml_file.WriteStartElement( "tns", "MessagePrimaryContent", tns_ns1 );
                            // The request element is in the docvzbank root namespace, while its
                            // inner Вложение and that element's children use the types namespace
                            // declared on it as fnst.
                            out_xml_file.WriteStartElement( "nst","DOCVZBANKRequest",tns_ns_fns );
								out_xml_file.WriteAttributeString("xmlns", "nst", null, tns_ns_fns);
								out_xml_file.WriteAttributeString("xmlns", "fnst", null, fns_typ_ns_fns);
                                	// The request id and the route code are plain attributes with
                                	// no namespace.
                                	out_xml_file.WriteAttributeString("ИдЗапрос",st_id_request);
                                	out_xml_file.WriteAttributeString("КодМаршПост",receiver_id);
                            		out_xml_file.WriteStartElement( "nst", "Вложение", tns_ns_fns );
                                		out_xml_file.WriteStartElement( "fnst", "Вложение", fns_typ_ns_fns );
											out_xml_file.WriteElementString( "fnst", "ИмяФайла", fns_typ_ns_fns, zip_file_name);
											out_xml_file.WriteElementString( "fnst", "ВидФайла", fns_typ_ns_fns,"ДОКУМ_БАНК");
											out_xml_file.WriteElementString( "fnst", "ТипФайла", fns_typ_ns_fns,"ARJ");
											out_xml_file.WriteElementString( "fnst", "ФорматФайла", fns_typ_ns_fns,"fns-docvzbank-ru-root");
											out_xml_file.WriteElementString( "fnst", "ИмяАрхива", fns_typ_ns_fns,Path.GetFileName( zip_out_f_path ) );
                                		// These four ends close fnst:Вложение, nst:Вложение, the
                                		// request element and MessagePrimaryContent, so
                                		// AttachmentHeaderList becomes a sibling of
                                		// MessagePrimaryContent inside content.
                                		out_xml_file.WriteEndElement();
                            		out_xml_file.WriteEndElement();
                        		out_xml_file.WriteEndElement();
                    		out_xml_file.WriteEndElement();
                    		out_xml_file.WriteStartElement( "tns", "AttachmentHeaderList", tns_ns1 );
                        		out_xml_file.WriteStartElement( "tns", "AttachmentHeader", tns_ns1 );

								//надо вставить алиас дирректории куда кладут файл, типа Y:\\ или сетевой путь
								if (fns_conf.smev_cba_out_zip_alias!="")
									zip_out_f_path=file_utils.get_normalized_wnd_unix_dir_prefix(fns_conf.smev_cba_out_zip_alias,true)+Path.GetFileName(zip_out_f_path);

                                // Written after the alias swap. filePath therefore holds either
                                // the normalized alias prefix plus the archive file name or, when
                                // the alias is empty, the original full local path.
                                out_xml_file.WriteElementString( "tns", "filePath", tns_ns1,zip_out_f_path);
                        		out_xml_file.WriteEndElement();
                    		out_xml_file.WriteEndElement();
                		// Closes content, RequestContent, RequestMessage and ClientMessage in that
                		// order; one more end call would throw because no element is left open.
                		out_xml_file.WriteEndElement();
            		out_xml_file.WriteEndElement();

					out_xml_file.WriteEndElement();
        	out_xml_file.WriteEndElement();
			// Flush and then Close push out buffered output and, because CloseOutput is set, close
			// the file before its path is returned.
			out_xml_file.Flush();
			out_xml_file.Close();

            return out_full_f_path;
        }

        /// <summary>
        /// Variant for the docvzbank namespace ending in 4.0.3. The archive is declared only
        /// through an ИмяАрхива attribute on Вложение. Test mode changes the output file name, adds
        /// testMessage and drops the attachment header.
        /// </summary>
        public static string create_cba_out_envelope_ens_403(string tmp_dir, string zip_out_f_path, string st_client_id, string st_id_request, RCFnsConfig fns_conf)
        {
            bool emul_set = false;

            // An empty id or the test id selects emulation, and the empty id is replaced by the
            // test id so ИдЗапрос is never empty. Example: "" becomes FNS_SVSCH86_ETALON_ZAPROS_ID
            // with emul_set true.
            if (st_id_request == "" || st_id_request == FNS_SVSCH86_ETALON_ZAPROS_ID)
            {
                st_id_request = FNS_SVSCH86_ETALON_ZAPROS_ID;
                emul_set = true;
            }


            // This variant reads its own system id setting but uses the same receiver id setting
            // as create_cba_out_envelope.
            string sys_id = fns_conf.smev_ens403_sys_id;
            string receiver_id = fns_conf.smev_fns_receiver_id;




            // The full file name, extension included, goes into ИмяАрхива; no ".arj" renaming
            // happens here.
            string zip_file_name = Path.GetFileName(zip_out_f_path);
            string req_file_name = Path.GetFileNameWithoutExtension(zip_out_f_path) + ".xml";

            // Test envelopes get an "emul_" prefix: "r1.zip" yields "emul_r1.xml", so a test never
            // overwrites a real request for the same archive.
            if (emul_set == true)
                req_file_name = "emul_" + req_file_name;

            string out_full_f_path = Path.Combine(tmp_dir, req_file_name);

            if (File.Exists(out_full_f_path))
                File.Delete(out_full_f_path);

            XmlWriterSettings ws = new XmlWriterSettings();
            ws.Encoding = new System.Text.UTF8Encoding(false);
            ws.CloseOutput = true;
            ws.Indent = true;
            XmlWriter out_xml_file = XmlWriter.Create(out_full_f_path, ws);

            string tns_ns1 = "urn://x-artefacts-smev-gov-ru/services/service-adapter/types";
            string tns_ns_fns = "urn://x-artefacts-fns-docvzbank/root/313-21/4.0.3";

            out_xml_file.WriteStartDocument();
            out_xml_file.WriteStartElement("tns", "ClientMessage", tns_ns1);
            out_xml_file.WriteAttributeString("xmlns", "n1", null, "http://www.altova.com/samplexml/other-namespace");
            out_xml_file.WriteAttributeString("xmlns", "xsi", null, "http://www.w3.org/2001/XMLSchema-instance");
            out_xml_file.WriteAttributeString("xsi", "schemaLocation", null, "urn://x-artefacts-smev-gov-ru/services/service-adapter/types smev-service-adapter-types.xsd");
            out_xml_file.WriteAttributeString("xmlns", "tns", null, tns_ns1);
            out_xml_file.WriteElementString("tns", "itSystem", tns_ns1, sys_id);
            out_xml_file.WriteStartElement("tns", "RequestMessage", tns_ns1);
            out_xml_file.WriteStartElement("tns", "RequestMetadata", tns_ns1);
            out_xml_file.WriteElementString("tns", "clientId", tns_ns1, st_client_id);
            // testMessage goes inside RequestMetadata right after clientId and is written only in
            // test mode.
            if (emul_set == true)
                out_xml_file.WriteElementString("tns", "testMessage", tns_ns1, "true");
            out_xml_file.WriteEndElement();
            out_xml_file.WriteStartElement("tns", "RequestContent", tns_ns1);
            out_xml_file.WriteStartElement("tns", "content", tns_ns1);
            out_xml_file.WriteStartElement("tns", "MessagePrimaryContent", tns_ns1);
            out_xml_file.WriteStartElement("nst", "DOCVZBANKRequest", tns_ns_fns);
            out_xml_file.WriteAttributeString("xmlns", "nst", null, tns_ns_fns);
            out_xml_file.WriteAttributeString("ИдЗапрос", st_id_request);
            out_xml_file.WriteAttributeString("КодМаршПост", receiver_id);
            out_xml_file.WriteStartElement("nst", "Вложение", tns_ns_fns);
            // This Вложение has no child elements; the archive name is an attribute and the
            // element is closed right after it.
            out_xml_file.WriteAttributeString("ИмяАрхива", zip_file_name);            
            // Closes Вложение, the request element and MessagePrimaryContent, which leaves content
            // open for the optional header list.
            out_xml_file.WriteEndElement();
            out_xml_file.WriteEndElement();
            out_xml_file.WriteEndElement();
            // In test mode no AttachmentHeaderList is written, so the envelope names the archive
            // but gives the adapter no file path, and the alias is never applied.
            if (emul_set == false)
            {
                out_xml_file.WriteStartElement("tns", "AttachmentHeaderList", tns_ns1);
                out_xml_file.WriteStartElement("tns", "AttachmentHeader", tns_ns1);

                //надо вставить алиас дирректории куда кладут файл, типа Y:\\ или сетевой путь
                if (fns_conf.smev_ens403_cba_out_zip_alias != "")
                    zip_out_f_path = file_utils.get_normalized_wnd_unix_dir_prefix(fns_conf.smev_ens403_cba_out_zip_alias, true) + Path.GetFileName(zip_out_f_path);

                // filePath uses the 403-specific alias setting, so this exchange can point to a
                // different directory than create_cba_out_envelope.
                out_xml_file.WriteElementString("tns", "filePath", tns_ns1, zip_out_f_path);
                out_xml_file.WriteEndElement();
                out_xml_file.WriteEndElement();
            }
            // Closes content and RequestContent, and the next two calls close RequestMessage and
            // ClientMessage. The count is the same with or without the header branch, because that
            // branch balances its own two starts.
            out_xml_file.WriteEndElement();
            out_xml_file.WriteEndElement();

            out_xml_file.WriteEndElement();
            out_xml_file.WriteEndElement();
            out_xml_file.Flush();
            out_xml_file.Close();

            return out_full_f_path;
        }

        /// <summary>
        /// Variant for the docbnk440p exchange, with its own system id, receiver id and alias
        /// getters. The layout matches create_cba_out_envelope_ens_403 apart from the request
        /// element's name and namespace.
        /// </summary>
        public static string create_cba_out_envelope_6952(string tmp_dir, string zip_out_f_path, string st_client_id, string st_id_request, RCFnsConfig fns_conf)
        {
            bool emul_set = false;

            // Four ids select emulation: the shorthands "1" and "2" and the two full test ids. Any
            // other id, including an empty one, is sent as a real request.
            if (st_id_request == "1" || st_id_request == "2" ||
                st_id_request == FNS_SVSCH86_ETALON_ZAPROS_ID || st_id_request == "00000000-0000-0000-0000-000000000002")
            {
                // The shorthands are expanded before use: "1" is written as
                // FNS_SVSCH86_ETALON_ZAPROS_ID and "2" as the id ending in 2.
                // create_ack_msg_out_6952 answers the second one with code "05".
                if (st_id_request == "1")
                    st_id_request = FNS_SVSCH86_ETALON_ZAPROS_ID;
                if (st_id_request == "2")
                    st_id_request = "00000000-0000-0000-0000-000000000002";

                emul_set = true;
            }


            string sys_id = fns_conf.get_smev_6952_sys_id;
            string receiver_id = fns_conf.get_smev_6952_recv_id;




            string zip_file_name = Path.GetFileName(zip_out_f_path);
            string req_file_name = Path.GetFileNameWithoutExtension(zip_out_f_path) + ".xml";

            // As in the 403 variant, test envelopes get the "emul_" prefix so they keep a separate
            // output path.
            if (emul_set == true)
                req_file_name = "emul_" + req_file_name;

            string out_full_f_path = Path.Combine(tmp_dir, req_file_name);

            if (File.Exists(out_full_f_path))
                File.Delete(out_full_f_path);

            XmlWriterSettings ws = new XmlWriterSettings();
            ws.Encoding = new System.Text.UTF8Encoding(false);
            ws.CloseOutput = true;
            ws.Indent = true;
            XmlWriter out_xml_file = XmlWriter.Create(out_full_f_path, ws);

            string tns_ns1 = "urn://x-artefacts-smev-gov-ru/services/service-adapter/types";
            string tns_ns_fns = "urn://x-artefacts-fns-docbnk440p/root/314-09/4.0.1";

            out_xml_file.WriteStartDocument();
            out_xml_file.WriteStartElement("tns", "ClientMessage", tns_ns1);
            out_xml_file.WriteAttributeString("xmlns", "n1", null, "http://www.altova.com/samplexml/other-namespace");
            out_xml_file.WriteAttributeString("xmlns", "xsi", null, "http://www.w3.org/2001/XMLSchema-instance");
            out_xml_file.WriteAttributeString("xsi", "schemaLocation", null, "urn://x-artefacts-smev-gov-ru/services/service-adapter/types smev-service-adapter-types.xsd");
            out_xml_file.WriteAttributeString("xmlns", "tns", null, tns_ns1);
            out_xml_file.WriteElementString("tns", "itSystem", tns_ns1, sys_id);
            out_xml_file.WriteStartElement("tns", "RequestMessage", tns_ns1);
            out_xml_file.WriteStartElement("tns", "RequestMetadata", tns_ns1);
            out_xml_file.WriteElementString("tns", "clientId", tns_ns1, st_client_id);
            if (emul_set == true)
                out_xml_file.WriteElementString("tns", "testMessage", tns_ns1, "true");
            out_xml_file.WriteEndElement();
            out_xml_file.WriteStartElement("tns", "RequestContent", tns_ns1);
            out_xml_file.WriteStartElement("tns", "content", tns_ns1);
            out_xml_file.WriteStartElement("tns", "MessagePrimaryContent", tns_ns1);
            out_xml_file.WriteStartElement("nst", "DOCBNK440PRequest", tns_ns_fns);
            out_xml_file.WriteAttributeString("xmlns", "nst", null, tns_ns_fns);
            out_xml_file.WriteAttributeString("ИдЗапрос", st_id_request);
            out_xml_file.WriteAttributeString("КодМаршПост", receiver_id);
            out_xml_file.WriteStartElement("nst", "Вложение", tns_ns_fns);
            // The full archive file name is an attribute of Вложение, with no child elements.
            out_xml_file.WriteAttributeString("ИмяАрхива", zip_file_name);

            out_xml_file.WriteEndElement();
            out_xml_file.WriteEndElement();
            out_xml_file.WriteEndElement();
            // Test mode again leaves out the header list and filePath.
            if (emul_set == false)
            {
                out_xml_file.WriteStartElement("tns", "AttachmentHeaderList", tns_ns1);
                out_xml_file.WriteStartElement("tns", "AttachmentHeader", tns_ns1);

                //надо вставить алиас дирректории куда кладут файл, типа Y:\\ или сетевой путь
                if (fns_conf.get_smev_6952_cba_out_zip_alias != "")
                    zip_out_f_path = file_utils.get_normalized_wnd_unix_dir_prefix(fns_conf.get_smev_6952_cba_out_zip_alias, true) + Path.GetFileName(zip_out_f_path);

                // Holds the alias prefix, normalized through file_utils, plus the file name, or
                // the original local path when the 6952 alias is empty.
                out_xml_file.WriteElementString("tns", "filePath", tns_ns1, zip_out_f_path);
                out_xml_file.WriteEndElement();
                out_xml_file.WriteEndElement();
            }
            out_xml_file.WriteEndElement();
            out_xml_file.WriteEndElement();

            out_xml_file.WriteEndElement();
            out_xml_file.WriteEndElement();
            out_xml_file.Flush();
            out_xml_file.Close();

            return out_full_f_path;
        }

        /// <summary>
        /// Builds a request for the account-information-receiving exchange from the 311 config. The
        /// request element carries ИдЗапроса and the sender's ИНН instead of a route code. Test
        /// mode is chosen only by SFR_KO_SEND_REQUEST_ETALON_ZAPROS_ID and, unlike the 403 and 6952
        /// variants, does not rename the output file.
        /// </summary>
        public static string create_cba_out_envelope_smev_sfr311(string tmp_dir, string zip_out_f_path, string st_client_id, string st_id_request, RCSmev311Config fns_conf)
        {
            bool emul_set = false;

            if (st_id_request == SFR_KO_SEND_REQUEST_ETALON_ZAPROS_ID)
            {
                emul_set = true;
            }


            string sys_id = fns_conf.get_sfr_sys_id;
            // ko_inn is written as the ИНН attribute of the request element.
            string ko_inn = fns_conf.get_sfr_sender_ko_id;


            string req_file_name;
            // There is no "emul_" prefix here, so a test request and a real request for the same
            // archive share one output path, and the older file is deleted below.
            req_file_name = Path.GetFileNameWithoutExtension(zip_out_f_path) + ".xml";            

            string out_full_f_path = Path.Combine(tmp_dir, req_file_name);

            if (File.Exists(out_full_f_path))
                File.Delete(out_full_f_path);

            XmlWriterSettings ws = new XmlWriterSettings();
            ws.Encoding = new System.Text.UTF8Encoding(false);
            ws.CloseOutput = true;
            ws.Indent = true;
            XmlWriter out_xml_file = XmlWriter.Create(out_full_f_path, ws);

            string tns_ns1 = "urn://x-artefacts-smev-gov-ru/services/service-adapter/types";
            string fns_root_ns = "urn://iis.ecp.ru/account-information-receiving/1.0.2";
            string fns_ns = "nst";
            string fns_type_ns = "urn://iis.ecp.ru/account-information-receiving/types/1.0.2";
            // Prefix of the types namespace; the inner Вложение and its children are written with
            // it, while "nst" marks the root namespace.
            string fns_type_prefix = "iis";
            out_xml_file.WriteStartDocument();
            out_xml_file.WriteStartElement("tns", "ClientMessage", tns_ns1);
            out_xml_file.WriteAttributeString("xmlns", "n1", null, "http://www.altova.com/samplexml/other-namespace");
            out_xml_file.WriteAttributeString("xmlns", "xsi", null, "http://www.w3.org/2001/XMLSchema-instance");
            out_xml_file.WriteAttributeString("xsi", "schemaLocation", null, "urn://x-artefacts-smev-gov-ru/services/service-adapter/types smev-service-adapter-types.xsd");
            out_xml_file.WriteAttributeString("xmlns", "tns", null, tns_ns1);
            out_xml_file.WriteElementString("tns", "itSystem", tns_ns1, sys_id);
            out_xml_file.WriteStartElement("tns", "RequestMessage", tns_ns1);
            out_xml_file.WriteStartElement("tns", "RequestMetadata", tns_ns1);
            out_xml_file.WriteElementString("tns", "clientId", tns_ns1, st_client_id);
            if (emul_set == true)
                out_xml_file.WriteElementString("tns", "testMessage", tns_ns1, "true");
            out_xml_file.WriteEndElement();
            out_xml_file.WriteStartElement("tns", "RequestContent", tns_ns1);
            out_xml_file.WriteStartElement("tns", "content", tns_ns1);
            out_xml_file.WriteStartElement("tns", "MessagePrimaryContent", tns_ns1);
            // fns_ns is the prefix and fns_root_ns the namespace of the request element; the next
            // lines declare both namespaces on that element.
            out_xml_file.WriteStartElement(fns_ns, "Request", fns_root_ns);
            out_xml_file.WriteAttributeString("xmlns", fns_ns, null, fns_root_ns);
            out_xml_file.WriteAttributeString("xmlns", fns_type_prefix, null, fns_type_ns);
            out_xml_file.WriteAttributeString("xmlns", "xsi", null, "http://www.w3.org/2001/XMLSchema-instance");            
            // The attribute name here is ИдЗапроса, which extract_zapr_client_id_from_in_cba_xml
            // also accepts when ИдЗапрос is absent.
            out_xml_file.WriteAttributeString("ИдЗапроса", st_id_request);
            out_xml_file.WriteAttributeString("ИНН", ko_inn);

            out_xml_file.WriteStartElement(fns_ns, "Вложение", fns_root_ns);
            out_xml_file.WriteStartElement(fns_type_prefix, "Вложение", fns_type_ns);
            // Inside the types-level Вложение the archive name comes first, then a fixed ВидФайла
            // text. Both are child elements, not attributes.
            out_xml_file.WriteElementString(fns_type_prefix, "ИмяАрхива", fns_type_ns, Path.GetFileName(zip_out_f_path));            
            out_xml_file.WriteElementString(fns_type_prefix, "ВидФайла", fns_type_ns, "Док п.1.1 ст.22.2 125-ФЗ");

            // These four ends close iis:Вложение, nst:Вложение, Request and MessagePrimaryContent.
            out_xml_file.WriteEndElement();
            out_xml_file.WriteEndElement();
            out_xml_file.WriteEndElement();
            out_xml_file.WriteEndElement();
            // In test mode the header list and filePath are left out.
            if (emul_set == false)
            {
                out_xml_file.WriteStartElement("tns", "AttachmentHeaderList", tns_ns1);
                out_xml_file.WriteStartElement("tns", "AttachmentHeader", tns_ns1);

                //надо вставить алиас дирректории куда кладут файл, типа Y:\\ или сетевой путь
                if (fns_conf.get_sfr_cba_out_zip_alias() != "")
                    zip_out_f_path = fns_conf.get_sfr_cba_out_zip_alias_for_send() + Path.GetFileName(zip_out_f_path);
                

                // With a non-empty alias, filePath is the prefix from
                // get_sfr_cba_out_zip_alias_for_send followed directly by the file name, so any
                // separator between them has to come from that prefix. No file_utils normalization
                // is applied here.
                out_xml_file.WriteElementString("tns", "filePath", tns_ns1, zip_out_f_path);
                out_xml_file.WriteEndElement();
                out_xml_file.WriteEndElement();
            }
            out_xml_file.WriteEndElement();
            out_xml_file.WriteEndElement();

            out_xml_file.WriteEndElement();
            out_xml_file.WriteEndElement();
            out_xml_file.Flush();
            out_xml_file.Close();
             
            return out_full_f_path;
        }

        /// <summary>
        /// Builds a request for the svsch86 exchange from the 311 config. The request element
        /// carries its own schemaLocation and a КодМарш route code. Test mode, chosen by
        /// FNS_SVSCH86_ETALON_ZAPROS_ID, keeps the plain output file name.
        /// </summary>
        public static string create_cba_out_envelope_smev_fns311(string tmp_dir, string zip_out_f_path, string st_client_id, string st_id_request, RCSmev311Config fns_conf)
        {
            bool emul_set = false;

            if (st_id_request == FNS_SVSCH86_ETALON_ZAPROS_ID)
            {
                emul_set = true;
            }


            string sys_id = fns_conf.get_fns_sys_id;
            string receiver_id = fns_conf.get_fns_recv_id;


            string req_file_name;
            req_file_name = Path.GetFileNameWithoutExtension(zip_out_f_path) + ".xml";            

            string out_full_f_path = Path.Combine(tmp_dir, req_file_name);

            if (File.Exists(out_full_f_path))
                File.Delete(out_full_f_path);

            XmlWriterSettings ws = new XmlWriterSettings();
            ws.Encoding = new System.Text.UTF8Encoding(false);
            ws.CloseOutput = true;
            ws.Indent = true;
            XmlWriter out_xml_file = XmlWriter.Create(out_full_f_path, ws);

            string tns_ns1 = "urn://x-artefacts-smev-gov-ru/services/service-adapter/types";
            string fns_root_ns = "urn://x-artefacts-fns-svsch86/root/310-98/4.0.0";
            string fns_type_ns = "urn://x-artefacts-fns-svsch86/types/310-98/4.0.0";
            // Pairs the root namespace with its schema file, separated by a space, as the
            // xsi:schemaLocation value.
            string schema_loc = fns_root_ns + " fns-svsch86-ru-root.xsd";

            
            out_xml_file.WriteStartDocument();
            out_xml_file.WriteStartElement("tns", "ClientMessage", tns_ns1);
            out_xml_file.WriteAttributeString("xmlns", "n1", null, "http://www.altova.com/samplexml/other-namespace");
            out_xml_file.WriteAttributeString("xmlns", "xsi", null, "http://www.w3.org/2001/XMLSchema-instance");            
            out_xml_file.WriteAttributeString("xsi", "schemaLocation", null, "urn://x-artefacts-smev-gov-ru/services/service-adapter/types smev-service-adapter-types.xsd");
            out_xml_file.WriteAttributeString("xmlns", "tns", null, tns_ns1);
            out_xml_file.WriteElementString("tns", "itSystem", tns_ns1, sys_id);
            out_xml_file.WriteStartElement("tns", "RequestMessage", tns_ns1);
            out_xml_file.WriteStartElement("tns", "RequestMetadata", tns_ns1);
            out_xml_file.WriteElementString("tns", "clientId", tns_ns1, st_client_id);
            if (emul_set == true)
                out_xml_file.WriteElementString("tns", "testMessage", tns_ns1, "true");
            out_xml_file.WriteEndElement();
            out_xml_file.WriteStartElement("tns", "RequestContent", tns_ns1);
            out_xml_file.WriteStartElement("tns", "content", tns_ns1);
            out_xml_file.WriteStartElement("tns", "MessagePrimaryContent", tns_ns1);
            // The request element declares the xsi namespace again and adds its own
            // schemaLocation, nested inside the adapter-level one on ClientMessage.
            out_xml_file.WriteStartElement("nst", "SVSCH86Request", fns_root_ns);
            out_xml_file.WriteAttributeString("xmlns", "nst", null, fns_root_ns);
            out_xml_file.WriteAttributeString("xmlns", "fns", null, fns_type_ns);            
            out_xml_file.WriteAttributeString("xsi", "schemaLocation", null, schema_loc);
            out_xml_file.WriteAttributeString("xmlns", "xsi", null, "http://www.w3.org/2001/XMLSchema-instance");            
            out_xml_file.WriteAttributeString("ИдЗапрос", st_id_request);            
            // The route code attribute here is КодМарш, not КодМаршПост as in the docvzbank and
            // docbnk440p requests.
            out_xml_file.WriteAttributeString("КодМарш", receiver_id);
            out_xml_file.WriteStartElement("nst", "Вложение", fns_root_ns);
            out_xml_file.WriteStartElement("fns", "Вложение", fns_type_ns);            
            // The archive name is written first and the fixed ВидФайла text second, both as
            // children of fns:Вложение.
            out_xml_file.WriteElementString("fns", "ИмяАрхива", fns_type_ns, Path.GetFileName(zip_out_f_path));
            out_xml_file.WriteElementString("fns", "ВидФайла", fns_type_ns, "Док ст 86 п 1.1");            

            // Closes fns:Вложение, nst:Вложение, SVSCH86Request and MessagePrimaryContent.
            out_xml_file.WriteEndElement();
            out_xml_file.WriteEndElement();
            out_xml_file.WriteEndElement();
            out_xml_file.WriteEndElement();
            if (emul_set == false)
            {
                out_xml_file.WriteStartElement("tns", "AttachmentHeaderList", tns_ns1);
                out_xml_file.WriteStartElement("tns", "AttachmentHeader", tns_ns1);

                //надо вставить алиас дирректории куда кладут файл, типа Y:\\ или сетевой путь
                if (fns_conf.get_fns_cba_out_zip_alias() != "")                    
                    zip_out_f_path = fns_conf.get_fns_cba_out_zip_alias_for_send() + Path.GetFileName(zip_out_f_path);                
                

                // The alias prefix comes from get_fns_cba_out_zip_alias_for_send and is joined to
                // the file name as is; with no alias, the local path is kept.
                out_xml_file.WriteElementString("tns", "filePath", tns_ns1, zip_out_f_path);
                out_xml_file.WriteEndElement();
                out_xml_file.WriteEndElement();
            }
            out_xml_file.WriteEndElement();
            out_xml_file.WriteEndElement();

            out_xml_file.WriteEndElement();
            out_xml_file.WriteEndElement();
            out_xml_file.Flush();
            out_xml_file.Close();
              
            return out_full_f_path;
        }

        /// <summary>
        /// Writes a response envelope to out_full_f_path and returns nothing. foiv_mode picks
        /// between a REZSCH86Response element and a generic Response element. КодОбр is always "1",
        /// and no archive is referenced.
        /// </summary>
        public static void create_fns311_smev_Response(   EFns311OptInArchSorting foiv_mode, string rep_client_id, string client_id,string zapros_id, string out_full_f_path, string st_sys_id)
		{
			
			XmlWriterSettings ws=new XmlWriterSettings();
			ws.Encoding=new System.Text.UTF8Encoding( false );
			ws.CloseOutput=true;
			ws.Indent=true;                  
			XmlWriter out_xml_file=XmlWriter.Create(out_full_f_path,ws );
			// The element name and namespace start empty and are set only for
			// FNS_IN_SORT_311_SMEV_FNS and FNS_IN_SORT_311_SMEV_FSR, so callers pass one of these
			// two modes.
			string tns_ns1 = "", tns_ns_fns = "";
			string fns_elem_name = "";
			string schema_location = "";

            tns_ns1 = "urn://x-artefacts-smev-gov-ru/services/service-adapter/types";
            if (foiv_mode == EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FNS)
            {
                fns_elem_name = "REZSCH86Response";
                tns_ns_fns = "urn://x-artefacts-fns-rezsch86/root/310-99/4.0.0";
                schema_location = tns_ns_fns + " fns-rezsch86-ru-root.xsd";
            }
            if (foiv_mode == EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FSR)
            {
                fns_elem_name = "Response";
                tns_ns_fns = "urn://iis.ecp.ru/account-information-processing/1.0.2";
                // The FSR response gets no schemaLocation; the empty string makes the check below
                // skip that attribute.
                schema_location = "";
            }

            out_xml_file.WriteStartDocument();
                out_xml_file.WriteStartElement( "typ","ClientMessage",tns_ns1 );
                    out_xml_file.WriteAttributeString("xmlns", "ns2", null, "urn://x-artefacts-smev-gov-ru/services/service-adapter/types/faults");
                    out_xml_file.WriteAttributeString( "xmlns","typ",null,tns_ns1);                    
                    // st_sys_id is trimmed before writing, so spaces around the configured value
                    // do not reach itSystem.
                    out_xml_file.WriteElementString( "typ","itSystem",tns_ns1,st_sys_id.Trim() );
                    out_xml_file.WriteStartElement( "typ", "ResponseMessage", tns_ns1 );
                        out_xml_file.WriteStartElement( "typ","ResponseMetadata",tns_ns1 );
                            out_xml_file.WriteElementString( "typ","clientId",tns_ns1,client_id);
                            out_xml_file.WriteElementString( "typ","replyToClientId",tns_ns1,rep_client_id);
                        out_xml_file.WriteEndElement();
                        out_xml_file.WriteStartElement( "typ","ResponseContent",tns_ns1 );
                            out_xml_file.WriteStartElement( "typ","content",tns_ns1 );
                                out_xml_file.WriteStartElement( "typ","MessagePrimaryContent",tns_ns1 );
                                    out_xml_file.WriteStartElement("tns", fns_elem_name, tns_ns_fns );
                                        out_xml_file.WriteAttributeString("xmlns", "xsi", null, "http://www.w3.org/2001/XMLSchema-instance");
                                        out_xml_file.WriteAttributeString("xmlns","tns",null,tns_ns_fns);                                         
                                        if (schema_location!="")
                                            out_xml_file.WriteAttributeString("xsi", "schemaLocation", null, schema_location);
                                        // The iis namespace declaration is added only in FSR mode.
                                        if (foiv_mode == EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FSR)
                                             out_xml_file.WriteAttributeString("xmlns", "iis", null, "urn://iis.ecp.ru/account-information-processing/types/1.0.1");
                                         // The attribute name depends on the mode: ИдЗапрос for
                                         // FNS and ИдЗапроса for FSR, the same pair that the
                                         // extract method accepts.
                                         if (foiv_mode== EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FNS)
                                            out_xml_file.WriteAttributeString("ИдЗапрос",zapros_id);
                                        else if (foiv_mode == EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FSR)
                                            out_xml_file.WriteAttributeString("ИдЗапроса", zapros_id);
                                        out_xml_file.WriteAttributeString("КодОбр","1");
                                    // These five ends close the response element,
                                    // MessagePrimaryContent, content, ResponseContent and
                                    // ResponseMessage. ClientMessage is still open and is ended by
                                    // Close, which closes any open elements.
                                    out_xml_file.WriteEndElement();
                                out_xml_file.WriteEndElement();
                            out_xml_file.WriteEndElement();
                        out_xml_file.WriteEndElement();
                    out_xml_file.WriteEndElement();
            out_xml_file.Flush();
			out_xml_file.Close();
			
		}



		/// <summary>
		/// Writes the docvzkrorg acknowledgement with a receive time and a result code. The code is
		/// "1" normally and "0" when answering FNS_SVSCH86_ETALON_ZAPROS_ID.
		/// </summary>
		public static void create_ack_msg_out(string rep_client_id, string client_id,string zapros_id, string out_full_f_path, string st_sys_id)
		{
			string result_code="1";
			
			if (zapros_id == FNS_SVSCH86_ETALON_ZAPROS_ID)
			{
				result_code="0";
			}
			XmlWriterSettings ws=new XmlWriterSettings();
			ws.Encoding=new System.Text.UTF8Encoding( false );
			ws.CloseOutput=true;
			ws.Indent=true;			
			string zap_datetime;
			
			// The current local time is converted to UTC and formatted with literal "T" and "Z":
			// year-month-day, then T, then hours:minutes:seconds, then Z, with no fraction.
			DateTime zap_d=DateTime.Now;
			zap_d=zap_d.ToUniversalTime();
			zap_datetime=zap_d.ToString("yyyy-MM-ddTHH:mm:ssZ");
			
			XmlWriter out_xml_file=XmlWriter.Create(out_full_f_path,ws );
			string tns,tns_ns_fns;
			
			tns="urn://x-artefacts-smev-gov-ru/services/service-adapter/types";
			tns_ns_fns="urn://x-artefacts-fns-docvzkrorg/root/313-20/4.0.2";

			out_xml_file.WriteStartDocument();
				out_xml_file.WriteStartElement( "typ","ClientMessage",tns );
					out_xml_file.WriteAttributeString("xmlns", "ns2", null, "urn://x-artefacts-smev-gov-ru/services/service-adapter/types/faults");
				    out_xml_file.WriteAttributeString( "xmlns","typ",null,tns);
				out_xml_file.WriteElementString( "typ","itSystem",tns,st_sys_id.Trim() );
				out_xml_file.WriteStartElement( "typ", "ResponseMessage", tns );
					out_xml_file.WriteStartElement( "typ","ResponseMetadata",tns );
						out_xml_file.WriteElementString( "typ","clientId",tns,client_id);
						out_xml_file.WriteElementString( "typ","replyToClientId",tns,rep_client_id );
					out_xml_file.WriteEndElement();
					out_xml_file.WriteStartElement( "typ","ResponseContent",tns );
						out_xml_file.WriteStartElement( "typ","content",tns );
							out_xml_file.WriteStartElement( "typ","MessagePrimaryContent",tns );
								out_xml_file.WriteStartElement( "tns","DOCVZKRORGResponse",tns_ns_fns );
									out_xml_file.WriteAttributeString("xmlns","tns",null,tns_ns_fns);
									// Echoes the incoming request id unchanged, then writes the
									// UTC receive time and the result code.
									out_xml_file.WriteAttributeString("ИдЗапрос",zapros_id);
									out_xml_file.WriteAttributeString("ДатаВремяПолуч",zap_datetime);
									out_xml_file.WriteAttributeString("КодОбр",result_code);                                    
								out_xml_file.WriteEndElement();
							out_xml_file.WriteEndElement();
						out_xml_file.WriteEndElement();
					out_xml_file.WriteEndElement();
				// Closes down to ResponseMessage; Close ends the still-open ClientMessage.
				out_xml_file.WriteEndElement();
			
			out_xml_file.Flush();
			out_xml_file.Close();
		}


        /// <summary>
        /// Acknowledgement in the docvzkrorg namespace ending in 4.0.3; the caller may pass a
        /// result code and an error text. With neither, КодОбр is "00" and ТекстОшиб is left out.
        /// Example: st_kod_obr "" with st_kod_msg "x" gives КодОбр "00" plus ТекстОшиб "x".
        /// </summary>
        public static void create_ack_msg_out_403(string rep_client_id, string client_id, string zapros_id, string out_full_f_path, string st_sys_id, string st_kod_obr="",string st_kod_msg="")
        {
            XmlWriterSettings ws = new XmlWriterSettings();
            ws.Encoding = new System.Text.UTF8Encoding(false);
            ws.CloseOutput = true;
            ws.Indent = true;
            string zap_datetime;

            DateTime zap_d = DateTime.Now;
            zap_d = zap_d.ToUniversalTime();
            zap_datetime = zap_d.ToString("yyyy-MM-ddTHH:mm:ssZ");

            XmlWriter out_xml_file = XmlWriter.Create(out_full_f_path, ws);
            string tns, tns_ns_fns;

            tns = "urn://x-artefacts-smev-gov-ru/services/service-adapter/types";
            tns_ns_fns = "urn://x-artefacts-fns-docvzkrorg/root/313-20/4.0.3";

            out_xml_file.WriteStartDocument();
            out_xml_file.WriteStartElement("typ", "ClientMessage", tns);
            out_xml_file.WriteAttributeString("xmlns", "ns2", null, "urn://x-artefacts-smev-gov-ru/services/service-adapter/types/faults");
            out_xml_file.WriteAttributeString("xmlns", "typ", null, tns);
            out_xml_file.WriteElementString("typ", "itSystem", tns, st_sys_id.Trim());
            out_xml_file.WriteStartElement("typ", "ResponseMessage", tns);
            out_xml_file.WriteStartElement("typ", "ResponseMetadata", tns);
            out_xml_file.WriteElementString("typ", "clientId", tns, client_id);
            out_xml_file.WriteElementString("typ", "replyToClientId", tns, rep_client_id);
            out_xml_file.WriteEndElement();
            out_xml_file.WriteStartElement("typ", "ResponseContent", tns);
            out_xml_file.WriteStartElement("typ", "content", tns);
            out_xml_file.WriteStartElement("typ", "MessagePrimaryContent", tns);
            // This method uses the prefix ns1 for the response element while create_ack_msg_out
            // uses tns; only the namespace tells the two apart.
            out_xml_file.WriteStartElement("ns1", "DOCVZKRORGResponse", tns_ns_fns);
            out_xml_file.WriteAttributeString("xmlns", "ns1", null, tns_ns_fns);
            out_xml_file.WriteAttributeString("ИдЗапрос", zapros_id);
            out_xml_file.WriteAttributeString("ДатаВремяПолуч", zap_datetime);            
            // An empty code becomes "00"; any other string is written unchanged, without checks.
            if (st_kod_obr == "")
                out_xml_file.WriteAttributeString("КодОбр", "00");
            else
                out_xml_file.WriteAttributeString("КодОбр", st_kod_obr);

            // The error text does not depend on the code, so it can appear alongside "00" too.
            if(st_kod_msg !="")
                out_xml_file.WriteAttributeString("ТекстОшиб", st_kod_msg);

            out_xml_file.WriteEndElement();
            out_xml_file.WriteEndElement();
            out_xml_file.WriteEndElement();
            out_xml_file.WriteEndElement();
            out_xml_file.WriteEndElement();

            out_xml_file.Flush();
            out_xml_file.Close();
        }


        /// <summary>
        /// Acknowledgement for the docfns440p exchange. Unlike the other acknowledgements it writes
        /// no ДатаВремяПолуч attribute, and its result code follows the rules below.
        /// </summary>
        public static void create_ack_msg_out_6952(string rep_client_id, string client_id, string zapros_id, string out_full_f_path, string st_sys_id, string st_kod_obr = "", string st_kod_msg = "")
        {
            XmlWriterSettings ws = new XmlWriterSettings();
            ws.Encoding = new System.Text.UTF8Encoding(false);
            ws.CloseOutput = true;
            ws.Indent = true;
            string zap_datetime;

            DateTime zap_d = DateTime.Now;
            zap_d = zap_d.ToUniversalTime();
            zap_datetime = zap_d.ToString("yyyy-MM-ddTHH:mm:ssZ");

            XmlWriter out_xml_file = XmlWriter.Create(out_full_f_path, ws);
            string tns, tns_ns_fns;

            tns = "urn://x-artefacts-smev-gov-ru/services/service-adapter/types";
            tns_ns_fns = "urn://x-artefacts-fns-docfns440p/root/314-08/4.0.1";

            out_xml_file.WriteStartDocument();
            out_xml_file.WriteStartElement("typ", "ClientMessage", tns);
            out_xml_file.WriteAttributeString("xmlns", "ns2", null, "urn://x-artefacts-smev-gov-ru/services/service-adapter/types/faults");
            out_xml_file.WriteAttributeString("xmlns", "typ", null, tns);
            out_xml_file.WriteElementString("typ", "itSystem", tns, st_sys_id.Trim());
            out_xml_file.WriteStartElement("typ", "ResponseMessage", tns);
            out_xml_file.WriteStartElement("typ", "ResponseMetadata", tns);
            out_xml_file.WriteElementString("typ", "clientId", tns, client_id);
            out_xml_file.WriteElementString("typ", "replyToClientId", tns, rep_client_id);
            out_xml_file.WriteEndElement();
            out_xml_file.WriteStartElement("typ", "ResponseContent", tns);
            out_xml_file.WriteStartElement("typ", "content", tns);
            out_xml_file.WriteStartElement("typ", "MessagePrimaryContent", tns);
            out_xml_file.WriteStartElement("ns1", "DOCFNS440PResponse", tns_ns_fns);
            out_xml_file.WriteAttributeString("xmlns", "ns1", null, tns_ns_fns);
            out_xml_file.WriteAttributeString("ИдЗапрос", zapros_id);
            // A code from the caller takes priority, and ТекстОшиб is added only when a message is
            // also given. Example: ("03", "") writes only КодОбр "03".
            if (st_kod_obr != "")
            {
                out_xml_file.WriteAttributeString("КодОбр", st_kod_obr);
                if (st_kod_msg != "")
                    out_xml_file.WriteAttributeString("ТекстОшиб", st_kod_msg);
            }
            else
            {
                // Without a code, the message argument is ignored and the result depends on the
                // request id. The second test id, which create_cba_out_envelope_6952 produces from
                // "2", gets code "05" with a fixed error text; every other id gets "00".
                if (zapros_id == "00000000-0000-0000-0000-000000000002")
                {
                    out_xml_file.WriteAttributeString("КодОбр", "05");
                    out_xml_file.WriteAttributeString("ТекстОшиб", "неверное имя архива");
                }
                else
                    out_xml_file.WriteAttributeString("КодОбр", "00");
            }

            // Closes down to ResponseMessage; Close ends ClientMessage.
            out_xml_file.WriteEndElement();
            out_xml_file.WriteEndElement();
            out_xml_file.WriteEndElement();
            out_xml_file.WriteEndElement();
            out_xml_file.WriteEndElement();

            out_xml_file.Flush();
            out_xml_file.Close();
        }

        /// <summary>
        /// Shorter overload for callers that need only the request and client ids; the SMEV sending
        /// time and message id found by the full overload are dropped.
        /// </summary>
        public static void extract_zapr_client_id_from_in_cba_xml( string cba_full_path, out string zapr_id, out string client_id, string tag_name )
		 {
           
			string smev_msg_id = "";
            DateTime query_time= DateTime.MinValue;
            extract_zapr_client_id_from_in_cba_xml(cba_full_path, out zapr_id, out client_id, tag_name, out query_time,
                out smev_msg_id);
        }

        /// <summary>
        /// Loads an incoming adapter envelope and fills four outputs: SendingDate and MessageId
        /// from the first smevMetadata element, the first clientId anywhere in the file, and the
        /// request id attribute of the element named by tag_name.
        /// </summary>
        public static void extract_zapr_client_id_from_in_cba_xml(string cba_full_path, out string zapr_id, out string client_id, string tag_name, out DateTime smev_query_time, out string smev_msg_id)
        {
            // The outputs start as "" and MinValue, so a missing smevMetadata or clientId leaves
            // these defaults instead of failing; only the request-id element is required.
            smev_msg_id = "";
            smev_query_time = DateTime.MinValue;
            zapr_id="";
			client_id="";

			try
			{
                XmlDocument doc = new XmlDocument();
                doc.Load( cba_full_path);
                // The first search matches the local name in any namespace; if it finds nothing, a
                // second search matches the exact qualified name.
                XmlNodeList nodeList = doc.GetElementsByTagName("smevMetadata", "*");
                if (nodeList.Count==0)
                {
                    nodeList = doc.GetElementsByTagName("smevMetadata");

                }
                if (nodeList.Count > 0)
                {                    
                    
                    // Only the direct children of the first smevMetadata are scanned. Later
                    // smevMetadata elements and deeper descendants are ignored, and a repeated
                    // child overwrites the value taken from an earlier one.
                    XmlNodeList childNodeList= nodeList[0].ChildNodes;

                    foreach (XmlNode nNode in childNodeList)
                    {
                        // SendingDate is matched on the end of the qualified name, so any prefix
                        // works, while MessageId must match the local name exactly. The date text
                        // is parsed by xml_utils.read_date_time_xml_smev.
                        if (nNode.Name.EndsWith("SendingDate"))
                        {
                            
                            smev_query_time = xml_utils.read_date_time_xml_smev(nNode.InnerText);
                            
                        }
                        if (nNode.LocalName == "MessageId")
                        {
                            smev_msg_id = nNode.InnerText.Trim();
                        }
                    }

                }

                // clientId is taken from the first element with that local name, in any namespace
                // and in document order.
                nodeList = doc.GetElementsByTagName("clientId", "*");
				if (nodeList.Count>0)
				{					
					XmlNode node=nodeList[0];
					client_id = node.InnerText.Trim();
				}
                // A tag_name with a colon, such as "nst:DOCVZBANKRequest", is matched by exact
                // qualified name, so its prefix must match the file. A plain name matches that
                // local name in any namespace.
                if (tag_name.Contains(":") == false)
                    nodeList = doc.GetElementsByTagName(tag_name, "*");
                else
                    nodeList = doc.GetElementsByTagName(tag_name);
				
				// Exactly one element must match; none or several both lead to the "not found"
				// exception.
				if (nodeList.Count==1)
				{
					XmlNode node=nodeList[0];
					// ИдЗапрос is checked first and ИдЗапроса second, the two spellings the writer
					// methods use; the value found is trimmed.
					if(node.Attributes["ИдЗапрос"]!=null)
					{
						zapr_id=node.Attributes["ИдЗапрос"].Value.Trim();
					}
                    else if (node.Attributes["ИдЗапроса"] != null)
                    {
                        zapr_id = node.Attributes["ИдЗапроса"].Value.Trim();
                    }
                    else
                       throw new Exception("Не найден атрибут ИдЗапрос");
				}
				else
					throw new Exception("Не найден элемент "+tag_name);
                
            }
            catch (Exception e)
			{
				// Every failure, from loading the file through the missing-element checks, is
				// rethrown as one exception whose message joins a fixed prefix, the file name and
				// the original message. The original exception is not attached as an inner
				// exception.
				throw new Exception("Ошибка разбора файла конверта адаптера "+Path.GetFileName(cba_full_path )+": "+e.Message);
			}

		}
		
	}

    }
