/*
 * Tracks how full the current output archive is and decides whether the next file still fits under
 * a size limit given in MB. The caller asks check_size_limit before adding a file and gets the
 * file's size back through the out parameter. After adding the file it calls
 * register_new_file_at_end, which keeps the file count, the uncompressed total and the BVS/BVD
 * flag current. Usually the decision compares summed uncompressed sizes with the limit. When the
 * sorting mode and config flags select zip, it instead builds a trial zip in a temp file and
 * compares that file's real size.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;

namespace cb_workflow
{
  class Cb440OutArchGenContext
  {
    private bool   use_zip_archives;

    /// <summary>
    /// These three flags come from the config and only matter in the zip-selection branches of
    /// check_size_limit.
    /// </summary>
    private bool   adaptive_zip_for_6952_bvd_bvd;
    private bool   adaptive_zip_for_6952_other;
    private bool   adaptive_zip_for_ens_403;

    /// <summary>
    /// The limit is in bytes and is inclusive, so a total equal to it still fits.
    /// </summary>
    private int    size_limit;
    private int    max_f_count;

    private ixvobex.EFns440OptOutEsSorting out_es_sorting = ixvobex.EFns440OptOutEsSorting.FNS_OUT_440_SEL;

    /// <summary>
    /// These counters start at zero in a new instance, and nothing in this class resets them.
    /// </summary>
    public long    uncompressed_size_bytes;
    public int     file_count;
    /// <summary>
    /// Once set by a BVS/BVD file, nothing in this class clears this flag.
    /// </summary>
    protected bool was_curr_arch_bvs_bvd;


    public Cb440OutArchGenContext( ixvobex.RCFnsConfig fns_conf,
                                   bool use_zip_arch,
                                   ixvobex.EFns440OptOutEsSorting _out_es_sorting,
                                   int  max_size_arch_mb,
                                   int  max_f_cnt
                                 )
    {
      this.use_zip_archives = use_zip_arch;
      this.out_es_sorting   = _out_es_sorting;

      this.adaptive_zip_for_6952_bvd_bvd = fns_conf.ex_sett_6952_optimize_bvs_bvd_zip;
      this.adaptive_zip_for_6952_other   = fns_conf.ex_sett_6952_optimize_other_es;
      this.adaptive_zip_for_ens_403      = fns_conf.ex_sett_ens403_optimize_zip;

      // For limits of 5 MB and up, 100000 bytes are held back, so 10 MB gives 10485760 - 100000 =
      // 10385760 bytes. A limit of 4 MB gives exactly 4194304 bytes.
      if ( max_size_arch_mb >= 5 )  this.size_limit = max_size_arch_mb*1024*1024 - 100000;
      else                          this.size_limit = max_size_arch_mb*1024*1024;

      this.max_f_count = max_f_cnt;
    }


    // Обновление контекста данными об очередном добавленном в zip-архив файле
    public void register_new_file_at_end( string full_f_name, long f_size )
    {
      string f_name = Path.GetFileName( full_f_name );

           // The name is checked only for an upper-case or lower-case prefix, so a mixed-case name
           // like "Bvs..." does not set the flag.
           if ( f_name.StartsWith("BVS") || f_name.StartsWith("BVD") || f_name.StartsWith("bvs") || f_name.StartsWith("bvd") ) this.was_curr_arch_bvs_bvd = true;

      ++this.file_count;
      this.uncompressed_size_bytes += f_size;
    }


    // Проверка, что возможно добавление файла в текущий архив с учетом ограничения на его макс. размер (по n-Mb )
    // По границе не считаем.
    //
    public bool check_size_limit( out long f_size, string curr_file_path, List<string> pref_cached_files )
    {
      f_size =  new FileInfo(curr_file_path).Length;

      // This fast path accepts the file when the archive is non-empty and the summed sizes stay
      // within the limit. For example, 10000000 + 300000 fits under 10385760.
      if (  this.uncompressed_size_bytes > 0 && f_size + this.uncompressed_size_bytes <= this.size_limit )
        return true;


      if ( this.use_zip_archives == false )
      {
        // The first file is always accepted even if it alone exceeds the limit. Otherwise 10000000
        // + 400000 > 10385760 rejects the file.
        if ( f_size + this.uncompressed_size_bytes > this.size_limit && this.uncompressed_size_bytes > 0 )   return false;
        else                                                                                                return true;
      }


      //-------------------
      string f_name = Path.GetFileName(curr_file_path);

      bool u_zip = false; // использовать ли zip по умолчанию

      // For sorting modes other than these two, u_zip stays false and plain size comparison is
      // used.
      if ( this.out_es_sorting == ixvobex.EFns440OptOutEsSorting.FNS_OUT_SMEV_SEL_403 )
      {
        if (  f_name.StartsWith("PB1") || f_name.StartsWith("PB2") || f_name.StartsWith("BUV") || f_name.StartsWith("pb1")
           || f_name.StartsWith("pb2") || f_name.StartsWith("buv")  )                                 u_zip = false;
        else                                                                                          u_zip = this.adaptive_zip_for_ens_403;
      }
      else if ( this.out_es_sorting == ixvobex.EFns440OptOutEsSorting.FNS_OUT_SMEV_6952_ONLY )
      {
        if (  f_name.StartsWith("PB1") || f_name.StartsWith("PB2") || f_name.StartsWith("BUV") || f_name.StartsWith("pb1")
           || f_name.StartsWith("pb2") || f_name.StartsWith("buv")  )                                 u_zip = false;
        else if ( f_name.StartsWith("BVS") || f_name.StartsWith("BVD") || f_name.StartsWith("bvs") || f_name.StartsWith("bvd") )
        {
          if ( this.adaptive_zip_for_6952_bvd_bvd == true  )    u_zip = true;
          else                                                  u_zip = false;
        }
        else if ( f_name.StartsWith("BDS") || f_name.StartsWith("BDD") || f_name.StartsWith("bds") || f_name.StartsWith("bdd") )
        {
          if ( this.adaptive_zip_for_6952_bvd_bvd == true && this.was_curr_arch_bvs_bvd == true )    u_zip = true;
          else                                                                                      u_zip = false;
        }
        else
        {
          // If adaptive zip is off for other files, such a file is refused once the archive
          // already holds BVS/BVD content under adaptive zip. This starts a new archive instead of
          // mixing them.
          if ( this.adaptive_zip_for_6952_other == false )
          {
            if ( this.adaptive_zip_for_6952_bvd_bvd == true && this.was_curr_arch_bvs_bvd == true && this.uncompressed_size_bytes > 0 )
              return false;
          }
          else  u_zip = true;
        }
      }

      // Non-zip sizing uses the same rule as the branch for use_zip_archives == false.
      if ( u_zip == false )
      {
        if ( f_size + this.uncompressed_size_bytes > this.size_limit && this.uncompressed_size_bytes > 0 )   return false;
        else                                                                                                return true;
      }


      //------------------------
      // Если мы сюда добрались, то в текущем архиве используем zip. Подбираем, по тихонечку.
      if( pref_cached_files.Count == 0 ) return true;
      // This zip path measures the real compressed size of the queued files plus the new one.
      if ( this.get_zip_file_size( pref_cached_files, curr_file_path ) <= this.size_limit ) return true;
      else return false;
    }


    // Получаем размер архива, если бы его добавили в архивируемые файлы - files
    // Формат - zip.
    protected long get_zip_file_size( List<string> files, string new_file )
    {
      long size = 0;

      try
      {
        string tmp_file = Path.GetTempFileName();
        // Any failure in writing, reading or measuring is rethrown as a SystemException that
        // carries the original message.
        FileStream tmp_file_data_stream = new FileStream( tmp_file, FileMode.Create,  FileAccess.Write, FileShare.Read );
        ZipOutputStream zip_strm = new ZipOutputStream( tmp_file_data_stream );
        // Zip64 is turned off so the trial archive is built in the same format as the real one
        // would be.
        zip_strm.UseZip64   = UseZip64.Off;

        // В архиве есть уже pref_cached_files
        for ( int pos=0; pos<files.Count; ++pos )
        {
          byte[] data  = File.ReadAllBytes( files[pos] );
          ZipEntry file_entry = new ZipEntry( Path.GetFileName( files[pos] ) );
          zip_strm.PutNextEntry( file_entry );
          zip_strm.Write( data, 0, data.Length );
          zip_strm.CloseEntry();
        }

        byte[] data_n  = File.ReadAllBytes( new_file );
        ZipEntry file_entry_n = new ZipEntry( Path.GetFileName( new_file ) );
        zip_strm.PutNextEntry( file_entry_n );
        zip_strm.Write( data_n, 0, data_n.Length );
        zip_strm.CloseEntry();

        tmp_file_data_stream.Flush();
        // The stream is closed before the length is read, so the zip's closing data is included in
        // the measured size.
        zip_strm.Close();

        size = new FileInfo(tmp_file).Length;

        File.Delete( tmp_file );
      }
      catch ( Exception exc )
      {
        throw new SystemException( "Ошибка упакавки в zip: " + exc.Message );
      }

      return size;
    }

    /// <summary>
    /// This class does not enforce the file count limit; the value is only exposed here.
    /// </summary>
    public int get_max_f_count { get { return this.max_f_count; } }
  }
}
