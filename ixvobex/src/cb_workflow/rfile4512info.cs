/*
 * Describes one file by its full path, short name, upper-case extension, upper-case key name and
 * size. It sorts such files so that those sharing a key sit together with the .ARJ file first.
 * Fields are public; recreate refills an instance and the copy constructor duplicates one.
 */
using System;
using System.IO;

namespace cb_workflow
{
    public class RFile4512Info : IComparable
    {
        public string f_name_full = "";

        public string f_name_short = "";

        public string f_name_short_UK = "";

        public string f_extension = "";

        public Int64 f_size = 0;
        public string f_name_full_cached = "";
        public Int64 _f_id = 0;
        public string related_arch_short_name = "";


        public RFile4512Info(string _bvs_full_name, Int64 _f_size = 0)
        {
            f_name_full = _bvs_full_name;
            f_name_short = Path.GetFileName(f_name_full);
            f_extension = Path.GetExtension(f_name_short).ToUpper();

            // The key drops the last extension and, when a dot remains past index 1, one more.
            // Example: abc.xml.arj gives ABC.XML and then ABC, while a.b.arj keeps A.B because its
            // dot is at index 1.
            f_name_short_UK = Path.GetFileNameWithoutExtension(f_name_short).ToUpper();
            if (f_name_short_UK.IndexOf('.') > 1)
            {
                f_name_short_UK =
                    Path.GetFileNameWithoutExtension(f_name_short_UK).ToUpper();
            }


            // A size of 0 is read from the file on disk, so the path must then name an existing
            // file; a genuinely empty file is also read this way.
            if (_f_size == 0)
            {
                f_size = (new FileInfo(_bvs_full_name)).Length;
            }
            else
            {
                f_size = _f_size;
            }

        }


        /// <summary>
        /// Does the same as the constructor and also records the path in f_name_full_cached, which
        /// the constructor leaves empty. _f_id and related_arch_short_name keep their values.
        /// </summary>
        public void recreate(string _bvs_full_name, Int64 _f_size = 0)
        {
            f_name_full = _bvs_full_name;
            f_name_short = Path.GetFileName(f_name_full);
            f_extension = Path.GetExtension(f_name_short).ToUpper();

            
            f_name_short_UK = Path.GetFileNameWithoutExtension(f_name_short).ToUpper();
            if (f_name_short_UK.IndexOf('.') > 1)
            {
                f_name_short_UK =
                    Path.GetFileNameWithoutExtension(f_name_short_UK).ToUpper();
            }
            

            if (_f_size == 0)
            {
                f_size = (new FileInfo(_bvs_full_name)).Length;
            }
            else
            {
                f_size = _f_size;
            }
            f_name_full_cached = _bvs_full_name;

        }

        //++++++++++++++++
        public bool is_sign_file()
        {
            if (f_extension == ".SIG" || f_extension == ".SIGN")
                return true;

            return false;
        }

        public bool is_doc_file()
        {
            if (f_extension == ".PDF" || f_extension == ".TIFF" || f_extension == ".TIF")
                return true;

            return false;
        }

        /// <summary>
        /// True only for key names starting with DC that are larger than 5242880 bytes (5 × 1024 ×
        /// 1024).
        /// </summary>
        public bool is_have_size_margin()
        {
            // DC - may have _a.pdf    more 5MB
            if (f_size > 5242880 && f_name_short_UK.StartsWith("DC"))
            {
                return true;
            }
            return false;
        }


        public RFile4512Info(RFile4512Info other)
        {
            f_name_full = other.f_name_full;
            f_name_short = other.f_name_short;
            f_name_short_UK = other.f_name_short_UK;
            f_extension = other.f_extension;
            f_size = other.f_size;
            f_name_full_cached = other.f_name_full_cached;
            _f_id = other._f_id;
            related_arch_short_name = other.related_arch_short_name;
        }


        #region IComparable Members

        /// <summary>
        /// Null sorts before any instance. Keys compare first; within one key an .ARJ file precedes
        /// any other extension, and then short names compare upper-cased. Example: X.XML and X.ARJ
        /// share key X, so X.ARJ comes first. Any other object type throws ArgumentException.
        /// </summary>
        public int CompareTo(object obj)
        {

            if (obj == null)
            {
                return 1;
            }

            RFile4512Info otherArjFile = obj as RFile4512Info;
            if (otherArjFile != null)
            {
                if (otherArjFile.f_name_short_UK != this.f_name_short_UK)
                {
                    return this.f_name_short_UK.CompareTo(otherArjFile.f_name_short_UK);
                }
                else //сравниваем расшифровки - чтобы поискать XML вместе
                {
                    //если какой-то файл ARJ - то ставим первым
                    if ((this.f_extension == ".ARJ") || (otherArjFile.f_extension == ".ARJ"))
                    {
                        if (this.f_extension != otherArjFile.f_extension)
                        {
                            if (this.f_extension == ".ARJ")
                            {
                                return -1;
                            }
                            else if (otherArjFile.f_extension == ".ARJ")
                            {
                                return 1;
                            }

                        }
                    }


                    return this.f_name_short.ToUpper().CompareTo(otherArjFile.f_name_short.ToUpper());
                }
            }

            throw new ArgumentException("Object is not a RFile4512Info");
        }

        #endregion
        //--------------------------

    }
}
