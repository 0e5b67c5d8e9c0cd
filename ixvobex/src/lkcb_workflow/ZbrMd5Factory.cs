using System;
using System.IO;
using System.Security.Cryptography;
using ixvobex;


namespace lkcb_workflow
{
    /// <summary>
    /// реализация алгоритма формирования маркера и криптошлюза формате "ZBR.md5" - определено в регламенте!
    /// </summary>
    public class ZbrMd5Factory
    {
        /// <summary>
        /// Название процедуры сессии по описанному алгоритму - для информации
        /// </summary>
        /// <param name="op_type"></param>
        /// <returns></returns>
        public static string get_flow_name(CbZbrMd5Context.EZBRMd5OpType op_type)
        {
            // Any value other than decrypt-check is named as the encrypt-and-sign flow.
            if (op_type == CbZbrMd5Context.EZBRMd5OpType.ZBR_MD5_DECR)
                return "ZBR.md5 - расшифровка (входящие)";
            else
                return "ZBR.md5 - шифрование и подпись (на отправку)";
        }

        /// <summary>
        /// извлекает чистое имя файла валидации без расширения .md5
        /// </summary>
        /// <param name="f_path"></param>
        /// <returns></returns>
        public static string get_base_short_fname_from_fpath(string f_path)
        {
            string tmp = Path.GetFileNameWithoutExtension(f_path);
            // Cuts at the first dot left after the extension is removed. Example: "a.b.xml.md5"
            // gives "a".
            int r = tmp.IndexOf('.');
            if (r > 0)
            {
                return tmp.Substring(0, r);
            }

            return tmp;
        }

        public static bool check_md5(string full_es_path, string full_es_md_path)
        {
            try
            {
                FileInfo f2 = new FileInfo(full_es_md_path);
                // The md5 file must hold exactly 32 hex characters, with no newline. Any exception
                // returns false.
                if (f2.Length != 32L)
                    throw new Exception("Размер md5-файла c хешем - должен быть ровно 32 байта!");

                // вычисляем по месту MD5 от исходного файла
                string md5_hexval1 = get_hex_st_md5_from_file(full_es_path).ToLower();

                // считтываем содержимое md5 - файла
                string md5_hexval2 = File.ReadAllText(full_es_md_path).ToLower();

                // сравниваем вычисленное с тем, что в файле
                if (md5_hexval1 != md5_hexval2)
                    return false;

                return true;
            }
            catch (Exception ex)
            {
                new REvent(ex).log();
                return false;
            }
        }

        /// <summary>
        /// Вычисляет хеш MD5 от файла источника
        /// Возвращает: хеш md5 на файл источник в формате HEX STRING!
        /// </summary>
        /// <param name="source_file"></param>
        /// <returns></returns>
        protected static string get_hex_st_md5_from_file(string source_file)
        {
            string md5_hex_res = "";

            FileInfo f = new FileInfo(source_file);

            // An empty source raises an error instead of producing a hash.
            if (f.Length == 0)
                throw new Exception("Невозможно вычислить md5 от файла нулевого размера!");

            using (FileStream stream = f.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                stream.Position = 0;
                MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();

                Byte[] bt_hash_buffer = md5.ComputeHash(stream);

                for (int i = 0; i < bt_hash_buffer.Length; i++)
                {
                    // Lower-case hex, 2 characters per byte: 32 characters for MD5.
                    md5_hex_res = md5_hex_res + bt_hash_buffer[i].ToString("X2").ToLower();
                }

                if (bt_hash_buffer == null)
                    throw new Exception("Ошибка вычисления md5!");
                if (bt_hash_buffer.Length == 0)
                    throw new Exception("Ошибка вычисления md5!");

            }

            return md5_hex_res;
        }

        /// <summary>
        /// В ссуществующий файл дописывает от него вычисленный хеш md5
        /// </summary>
        /// <param name="source_file"></param>
        public static string add_md5_to_file(string source_file, string out_f_name="")
        {
            string out_name = source_file + ".md5";
            if (out_f_name != "")
            {
                out_name = out_f_name;
            }
            // Any old hash file is removed before the new one is written. File.Delete does nothing
            // if the file is missing.
            File.Delete(out_name);

            string md5_hex = get_hex_st_md5_from_file(source_file);

            // Written without a newline so that it passes the 32-byte check in check_md5.
            File.WriteAllText(out_name, md5_hex);

            return out_name;
        }

    }
}
