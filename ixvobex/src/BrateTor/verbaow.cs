/*
 * Wraps the exported functions of a native cryptographic library in instance methods that return
 * its integer status codes unchanged, with 0 meaning success. Most methods pass their arguments
 * straight through. DeCryptFile and EnCryptFileEx first fetch key material through other native
 * calls into fixed-size unmanaged buffers, pass those buffers on, and free them on every return
 * path. SignFileSeparate adds one status of its own, 9001. VerbaErrText turns any status into a
 * display string.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace BrateTor
{
	public class VerbaOw
	{ 
		/// <summary>
		/// Every import uses ExactSpelling, so the entry point is found by the exact given name
		/// with no A or W suffix added. CharSet.Ansi makes .NET strings cross as single-byte
		/// null-terminated strings. The A ending on the managed names keeps them apart from the
		/// public wrappers of the same name below.
		/// </summary>
		[DllImport("wbotho.dll", EntryPoint = "InitKey", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
		extern private static int InitKeyA(string keyDev, string keyId);
		[DllImport("wbotho.dll", EntryPoint = "CryptoInit", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
		extern private static int CryptoInitA(string pathToSecret, string pathToBase);
		[DllImport("wbotho.dll", EntryPoint = "SignInit", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
		extern private static int SignInitA(string pathToSecret, string pathToBase);
		[DllImport("wbotho.dll", EntryPoint = "CryptoDone", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
		extern private static int CryptoDoneA();
		[DllImport("wbotho.dll", EntryPoint = "SignDone", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
		extern private static int SignDoneA();
		[DllImport("wbotho.dll", EntryPoint = "ResetKeyEx", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
		extern private static int ResetKeyExA(string id, bool flag);
		[DllImport("wbotho.dll", EntryPoint = "GetFileSenderID", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
		extern static int GetFileSenderIDA(string path, IntPtr sender_id);
		[DllImport("wbotho.dll", EntryPoint = "DeCryptFile", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
        extern private static int DeCryptFileA(string fileIn, string fileOut, Int16 abonent);
		[DllImport("wbotho.dll", EntryPoint = "EnCryptFile", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
        extern private static int EnCryptFileA(string fileIn, string fileOut, UInt16 nodeFrom, UInt16[] nodeTo, string ser);
		[DllImport("wbotho.dll", EntryPoint = "EnCryptFileEx", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
        extern private static int EnCryptFileExA(string fileIn, string fileOut, string nodeFrom, IntPtr[] ptr, UInt16 keyq, UInt32 flags);
		[DllImport("wbotho.dll", EntryPoint = "DeCryptFileEx", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
		extern private static int DeCryptFileExA(string fileIn, string fileOut, string To, IntPtr pub_key);
		[DllImport("wbotho.dll", EntryPoint = "ExtractKey", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
		extern private static int ExtractKeyA(string base_dir, string open_key, IntPtr ptr);
		[DllImport("wbotho.dll", EntryPoint = "SignFile", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
        extern private static int SignFileA(string fileIn, string fileOut, char[] abonent);
		[DllImport("wbotho.dll", EntryPoint = "SignFileSeparate", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
        extern private static int SignFileSeparateA(string fileIn, char[]  abonent, string fileOut);
		[DllImport("wbotho.dll", EntryPoint = "DelSign", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
        extern private static int DelSignA(string fileName, int count);
		[DllImport("wbotho.dll", EntryPoint = "check_file_sign")]
		extern private static short checkFileCA(string fileIn,
					out byte count, out IntPtr stat_array);
		/// <summary>
		/// The class has no fields, so instances hold no state of their own and any instance can be
		/// used for any call.
		/// </summary>
		public VerbaOw()
		{
		}
		public int InitKey(string keyDev, string keyId)
		{
			return InitKeyA(keyDev, keyId);
		}
		public int CryptoInit(string pathToSecret, string pathToBase)
		{
			return CryptoInitA(pathToSecret, pathToBase);
		}
		public int SignInit(string pathToSecret, string pathToBase)
		{
			return SignInitA(pathToSecret, pathToBase);
		}
		public int SignDone()
		{
			return SignDoneA();
		}
		public int CryptoDone()
		{
			return CryptoDoneA();
		}
		public int ResetKeyEx(string id, bool flag)
		{
			return ResetKeyExA(id, flag);
		}
		/// <summary>
		/// Runs three native steps and sets phaze_code to the step last started, so a caller with a
		/// nonzero result can tell where it failed: 1 while reading fileIn's sender ID, 2 while
		/// extracting that sender's key from crypt_spr_dir, 3 during decryption. For example, a
		/// sender with no key in the directory returns ExtractKey's code with phaze_code 2. On
		/// success the result is 0 and phaze_code is 3.
		/// </summary>
		public int DeCryptFile(string fileIn, string fileOut, string full_key_to, string crypt_spr_dir, out int phaze_code)
		{
			phaze_code = 1;
			// GetFileSenderID writes the ID into this 11-byte unmanaged buffer, and
			// PtrToStringAnsi reads it back up to the first zero byte.
			IntPtr ptr = Marshal.AllocHGlobal(11);
			int rv = GetFileSenderIDA(fileIn, ptr);
			if(rv != 0){
				// Each early return frees exactly the buffers allocated so far, because nothing
				// else releases this unmanaged memory.
				Marshal.FreeHGlobal(ptr);
				return rv;
			}
			string sender_id = Marshal.PtrToStringAnsi(ptr);
			phaze_code = 2;
			// The extracted key lands in a 310-byte unmanaged block that goes as-is to
			// DeCryptFileEx, so it must stay allocated until that call returns.
			IntPtr ptr1 = Marshal.AllocHGlobal(310);
			rv = ExtractKeyA(crypt_spr_dir, sender_id, ptr1);
			if(rv != 0){
				Marshal.FreeHGlobal(ptr);
				Marshal.FreeHGlobal(ptr1);
				return rv;
			}
			phaze_code = 3;

			// full_key_to passes through unchanged, and both buffers are freed whether or not
			// decryption succeeds.
			rv = DeCryptFileExA(fileIn, fileOut, full_key_to, ptr1);
			Marshal.FreeHGlobal(ptr);
			Marshal.FreeHGlobal(ptr1);
	   		return rv;
		}
		public int EnCryptFile(string fileIn, string fileOut, UInt16 nodeFrom, UInt16 nodeTo, string ser)
		{
			// The single recipient goes out as a two-element array: nodeTo followed by a 0 entry.
			return EnCryptFileA(fileIn, fileOut, nodeFrom, new UInt16[]{nodeTo, 0}, ser);
		}
		/// <summary>
		/// Sets is_extract_error only when looking up ToFull's key in crypt_spr_dir fails. This
		/// lets the caller tell a key-directory failure from an encryption failure, although both
		/// return raw library codes.
		/// </summary>
		public int EnCryptFileEx(string fileIn, string fileOut, string FromFull,  string ToFull, string crypt_spr_dir, out bool is_extract_error)
		{
			is_extract_error = false;
			IntPtr ptr = Marshal.AllocHGlobal(310);
			int rv = ExtractKeyA(crypt_spr_dir, ToFull, ptr);
			if(rv != 0){
				Marshal.FreeHGlobal(ptr);
				is_extract_error = true;
				return rv;
			}
			// Each path and the sender name get an explicit zero character at the end before
			// marshalling, on top of the terminator the ANSI marshaller adds.
			fileIn += "\0";
			fileOut += "\0";
			FromFull += "\0";
			// key_q is the number of entries in the key pointer array, which holds the one
			// extracted key; no flags are set.
			UInt16 key_q=1;
			UInt32 flags = 0;
			rv = EnCryptFileExA(fileIn, fileOut, FromFull, new IntPtr[]{ptr}, key_q, flags);
			Marshal.FreeHGlobal(ptr);
	   		return rv;
		}
		    
		public int SignFile(string fileIn, string fileOut, char[] abonent)
		{
	   		return SignFileA(fileIn, fileOut, abonent);
		}
		
		/// <summary>
		/// Writes a detached signature to fileIn with ".ca" appended, so signing report.xml
		/// produces report.xml.ca.
		/// </summary>
		public int SignFileSeparate(string fileIn, char[]  abonent)
		{
			string fileOut = fileIn + ".ca";
			// Any existing signature file is removed first. File.Delete does nothing when the file
			// is absent, so only a real failure, such as a locked file or denied access, reaches
			// the catch.
			try{
				System.IO.File.Delete(fileOut);
			}catch(SystemException ){
				// 9001 comes from this method rather than from the native call, and VerbaErrText
				// has a matching case for it.
				return 9001;
			}
	   		return SignFileSeparateA(fileIn, abonent, fileOut);
		}
		    
		public int DelSign(string fileName, int count)
		{
	   		return DelSignA(fileName, count);
		}

		/// <summary>
		/// Builds a message that always starts with the number: "Ошибка 7 : " followed by the text
		/// for 7. Code 0 yields only that prefix. Any code without a case, such as 5 or 200, falls
		/// through to the default text.
		/// </summary>
		public string VerbaErrText(int errcode)
		{
			string rv="Ошибка "+errcode+" : ";
			switch(errcode){
				case 0:
					rv += ""; break;
				case 1:
					rv += "Не хватает динамической памяти"; break;
				case 2:
					rv += "Сбой криптографической функции или искажение тела библиотеки"; break;
				case 3:
					rv += "Ошибка датчика случайных чисел"; break;
				case 4:
					rv += "Не совпадает имитовставка - файл (блок памяти) искажён"; break;
				case 6:
					rv += "Ключ не найден (или искажён)"; break;
				case 7:
					rv += "Ошибка параметра обращения к функции"; break;
				case 8:
					rv += "Ошибка инициализации"; break;
				case 10:
					rv += "Содержимое данных не соответствует заданному"; break;
				case 21:
					rv += "Ошибка открытия входного файла"; break;
				case 22:
					rv += "Ошибка открытия выходного файла"; break;
				case 23:
					rv += "Ошибка записи файла"; break;
				case 25:
					rv += "Ошибка переименования файла"; break;
				case 26:
					rv += "Неверная (например, нулевая) длина файла"; break;
				case 27:
					rv += "Несовпадение контрольной суммы зашифрованных данных"; break;
				case 29:
					rv += "Попытка расшифровать незашифрованные данные"; break;
				case 30:
					rv += "Попытка проверить КА на данных, не содержащих КА"; break;
				case 31:
					rv += "Ошибка смещения файлового указателя"; break;
				case 32:
					rv += "Ошибка закрытия файла"; break;
				case 33:
					rv += "Ошибка удаления файла"; break;
				case 34:
					rv += "Ошибка при чтении GK"; break;
				case 35:
					rv += "Ошибка при чтении KC"; break;
				case 36:
					rv += "Ошибка при обращении к сменному ключевому устройству"; break;
				case 37:
					rv += "Попытка перезаписи ключа в драйвер ASYNCR"; break;
				case 38:
					rv += "В драйвере ASYNCR нет свободных слотов"; break;
				case 39:
					rv += "Ошибка при загрузке ключа в драйвер ASYNCR"; break;
				case 101:
					rv += "Номер ключа NUM или NUMP не соответствует считанному из датчика случайных чисел"; break;
				case 102:
					rv += "Значение хэш-функции не совпало"; break;
				case 103:
					rv += "Ошибка при открытии файла со справочником открытых ключей"; break;
				case 104:
					rv += "Ошибка при открытии файла с имитовставками"; break;
				case 105:
					rv += "Ошибка чтения UZ"; break;
				case 106:
					rv += "Ошибка чтения CKD или CKDI"; break;
				case 107:
					rv += "Длина файла со справочником не соответствует длине файла с имитовставками"; break;
				case 108:
					rv += "Ошибка чтения файла со справочником открытых ключей"; break;
				case 110:
					rv += "Ошибка чтения файла с имитовставками"; break;
				case 111:
					rv += "Имитовставка неверна"; break;
				case 112:
					rv += "Открытый ключ скомпрометирован"; break;
				case 113:
					rv += "Ошибка при создании каталога"; break;
				case 114:
					rv += "Ошибка при создании файла *.imm, *.imp, или *.spr"; break;
				case 115:
					rv += "В заданном каталоге уже существует файл *.spr"; break;
				case 116:
					rv += "Ошибка записи в файл имитовставок"; break;
				case 117:
					rv += "Указанный открытый ключ отсутствует в справочнике"; break;
				case 118:
					rv += "Неверная длина файла *.imm, *.imp, или *.spr"; break;
				case 119:
					rv += "Ошибка открытия временного файла"; break;
				case 120:
					rv += "Справочник открытых ключей пуст"; break;
				case 121:
					rv += "Заголовок открытого ключа искажён"; break;
				case 122:
					rv += "Справочник открытых ключей не найден"; break;
				case 123:
					rv += "Открытый ключ не является резервным"; break;
				case 124:
					rv += "Заголовок файла с имитовставками искажён"; break;
				case 126:
					rv += "Нет имитовставки на открытый ключ"; break;
				case 400:
					rv += "Ошибка при загрузке библиотеки wbotho.dll"; break;
				case 401:
					rv += "Не удалось получить номер ключа получателя."; break;
				case 402:
					rv += "Должна быть указана операция над файлом."; break;
				case 403:
					rv += "Должен быть указан файл."; break;
				case 1006:
					rv += "КА неверен."; break;
				case 4097:
					rv += "Устройство не подключено или занято"; break;
				case 9001: //Внешняя
					rv += "При создании внешнего файла подписи не удаётся удалить предыдущий файл."; break;
				// Case order has no effect in a switch, so 127 matches normally even though it is
				// listed after 9001.
				case 127:
					rv += "Ошибка при обращении к гибкому диску"; break;
				default:
					rv += "Ошибки при операции. Смотрите протокол."; break;
			}
			return rv;
		}
	}
}
