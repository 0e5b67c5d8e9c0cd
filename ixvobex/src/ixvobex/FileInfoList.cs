/*
 * Collects notes about received 550-P temporary files and formats receipt descriptions.
 * FileInfoList stores FileAdditionalInfo entries, each tying a file to a text and a category, and
 * returns them filtered by file, by category or by both. Unfiltered results are ordered by
 * category. NoteCb550Uv builds receipt text from the document requisites attached to a file.
 */
using cb_workflow;
using lkcb_workflow;
using System;
using System.Collections.Generic;
using System.Linq;


namespace ixvobex
{
    public class FileAdditionalInfo
    {
        /// <summary>
        /// ANY serves as the no-filter value in GetList, and the declaration order here is the sort
        /// order used there.
        /// </summary>
        public enum InfoType
        {
            UV, DUB, UV_ERROR, ANY
        }
        public RCFns550TempFile file { get; set; }
        public string info { get; set; }
        public InfoType infoType { get; set; }

        public FileAdditionalInfo(RCFns550TempFile _file, string _info, InfoType _infoType)
        {
            this.file = _file;
            this.info = _info;
            this.infoType = _infoType;
        }
    }

    public class FileInfoList
    {
        List<FileAdditionalInfo> fileInfoList = new List<FileAdditionalInfo>();
        public void Add(FileAdditionalInfo fileInfo)
        {
            // Skips only the very same object: FileAdditionalInfo does not override Equals, so two
            // entries with equal fields are both kept.
            if (!fileInfoList.Contains(fileInfo))
                fileInfoList.Add(fileInfo);
        }
        public void Add(RCFns550TempFile _file, string _info, FileAdditionalInfo.InfoType _infoType)
        {
            // Appends a new entry with no duplicate check.
            fileInfoList.Add(new FileAdditionalInfo(_file, _info, _infoType));
        }

        public List<FileAdditionalInfo> GetList(FileAdditionalInfo.InfoType infoType)
        {
            // Filters by category only; passing ANY returns every entry sorted by category.
            return GetList(null, infoType);
        }
        /// <param name="infoType">если передали file null, то сортируются по infoType</param>
        public List<FileAdditionalInfo> GetList(RCFns550TempFile file = null, FileAdditionalInfo.InfoType infoType = FileAdditionalInfo.InfoType.ANY)
        {
            // With no filter, returns all entries sorted by category. OrderBy is stable, so
            // entries of one category keep their insertion order. A file filter is matched with
            // Equals on each stored file.
            if (file == null && infoType == FileAdditionalInfo.InfoType.ANY)
                return fileInfoList.OrderBy(fi => fi.infoType).ToList();
            if (file == null)
                return fileInfoList.Where(fi => fi.infoType == infoType).ToList();
            if (infoType == FileAdditionalInfo.InfoType.ANY)
                return fileInfoList.Where(fi => fi.file.Equals(file)).OrderBy(fi => fi.infoType).ToList();
            return fileInfoList.Where(fi => fi.file.Equals(file) && fi.infoType == infoType).ToList();
        }

    }

    public class NoteCb550Uv
    {
        public RCFns550TempFile uvFile;
        public bool isPositive;
        /// <summary>
        /// Wraps one receipt file and records whether it is positive, meaning its doc_status equals
        /// 1.
        /// </summary>
        public NoteCb550Uv(RCFns550TempFile sourceFile)
        {
            uvFile = sourceFile;
            isPositive = sourceFile._rt_db_reqs.doc_status == 1;
        }
        public string getNoteText()
        {
            return getNoteText(uvFile);
        }
        public static string getNoteText(RCFns550TempFile sourceFile)
        {
            // Receipt file name and date, then the reporting date and name of the outgoing
            // document it answers, then the processing result. Dates use the current culture's
            // short date format.
            return "Получена квитанция " + sourceFile._rt_db_reqs.short_file_name + " от "
                + sourceFile._rt_db_reqs.doc_date_time.Date.ToShortDateString()
                + " на исх.документ с отчетной датой " + sourceFile._rt_db_reqs.root_doc_date.Date.ToShortDateString()
                + " и именем " + sourceFile._rt_db_reqs.root_doc_name + ", результат: " + sourceFile._rt_db_reqs.str_proc_res;
        }
        public static string getNoteTextShort(RCFns550TempFile sourceFile)
        {
            // Same text as above, without the receipt file name.
            return "Квитанция от " + sourceFile._rt_db_reqs.doc_date_time.Date.ToShortDateString()
                + " на исх.документ с отчетной датой " + sourceFile._rt_db_reqs.root_doc_date.Date.ToShortDateString()
                + " и именем " + sourceFile._rt_db_reqs.root_doc_name + ", результат: " + sourceFile._rt_db_reqs.str_proc_res;
        }
    }
}
