using System;
using System.IO;

namespace ixvobex
{
    public class RCFileTuple
    {
        public string source = "";
        public string dest = "";

        public RCFileTuple(string _source)
        {
            source = _source;
        }
        public RCFileTuple(string _source, string _dest)
        {
            source = _source;
            dest = _dest;
        }
    }
    /// <summary>
    /// базовый класс для любых парсеров имен и путей файлов - класс - нестетический
    /// </summary>
    public abstract class RCFileEnumerator
    {
        /// <summary>
        /// Set by derived classes; reset clears it before the next round of calls.
        /// </summary>
        protected bool was_called;
        public bool is_first_iteration;

        /// <summary>
        /// функция проверяет - можно ли задавать поведение классов-наследников в плане УВЕЛИЧЕНИЯ задержки при перебоях со связью
        /// </summary>
        public virtual bool is_delay_supported() { return true; }

        /// <summary>
        /// функция перебирает все файлы по заданной маске 
        /// </summary>
        public abstract bool enum_files_by_mask(out string[] f_mas, string mask, string[] exclude_files, bool inv_flag);

        /// <summary>
        /// сбросить признак битовый признак вызова ФФ библиотеки
        /// </summary>
        public virtual void reset()
        {
            was_called = false;
        }

        /// <summary>
        /// получить признак статуса был ли ранее произведен вызов
        /// </summary>
        public bool get_was_called_status()
        {
            return was_called;
        }
    }

    /// <summary>
    /// класс - обертка для хранения полной и краткой инфы о файле - без статических функций
    /// </summary>
    public class RCFileInfo : IComparable
    {
        public string f_name_short = "";
        public string f_name_full = "";
        /// <summary>
        /// The upper-cased name without extension is the sort key, so "a.xml" and "A.txt" compare
        /// equal.
        /// </summary>
        public string _f_name_short_UK = "";

        public RCFileInfo(string _full_f_path)
        {
            f_name_full = _full_f_path;
            f_name_short = System.IO.Path.GetFileName(_full_f_path);
            _f_name_short_UK = System.IO.Path.GetFileNameWithoutExtension(_full_f_path).ToUpper();
        }

        #region ===================  IComparable interface member implementation  ======================

        public int CompareTo(Object obj)
        {
            // Null sorts before any instance, as IComparable requires.
            if (obj == null) { return 1; }
            RCFileInfo temp = obj as RCFileInfo;
            if (temp != null)
            {
                // String.CompareTo uses the current culture, so the order may differ between
                // machines.
                return (this._f_name_short_UK.CompareTo(temp._f_name_short_UK));
            }
            else
            {
                // Comparing with any other type throws instead of ordering it.
                throw new ArgumentException("Object is not matched in compare");
            }
        }
        #endregion
    }

}
