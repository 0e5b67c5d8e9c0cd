/*
 * Describes one file uploaded for batch processing: its original full path, its zero-based order
 * number and the oid of its stored content, read from a database row.
 */
using Npgsql;
using System.IO;

namespace ixvobex
{
	// файл, закаченный для пакетной обработки и сохраненный
	public class RCMpsoBackupFile
	{
		protected string source_full_name = "";
		private int ord_num = 0;
		private uint oid = 0;

		public RCMpsoBackupFile(RCMpsoBackupFile _other)
		{
			source_full_name = _other.source_full_name;
			oid = _other.oid;
			ord_num = _other.ord_num;
		}

		public RCMpsoBackupFile(NpgsqlDataReader reader)
		{
			source_full_name = reader["full_path"] as string;
			// ord_num is unboxed as short, so the column must hold a 16-bit integer or the cast
			// throws.
			ord_num = (short)reader["ord_num"];
			oid = (uint)reader["file_data"];
		}

		public string get_ord_st()
		{
			// Shown one-based: an ord_num of 0 gives "1".
			return (ord_num + 1).ToString();
		}

		public string get_short_fname()
		{
			return Path.GetFileName(source_full_name);
		}

		public uint get_oid()
		{
			return oid;
		}

		public string get_full_fname()
		{
			return source_full_name;
		}
	}
}
