using System;

namespace EsodHttpClient
{
    /// <summary>
    /// Attachment descriptor within a message or receipt.
    /// </summary>
    public class Files
    {
        /// <summary>
        /// Unique file identifier
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// File name without path. Length is up to 1024 symbols
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// File description, user defined text. Length is up to 30 symbols
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Insecure/confidential file flag.
        /// </summary>
        public bool Encrypted { get; set; }

        /// <summary>
        /// Digital signature in format CADeS-T.
        /// Digital signature matching master-files of CB RF must be certified 
        /// by CA issuer certificate recorded on e-KEY. 
        /// Digital signatures for other files can be certified locally by SOD issuer certificates
        /// </summary>
        public string SignedFile { get; set; }

        /// <summary>
        /// File size
        /// </summary>
        public int Size { get; set; }

        /// <summary>
        /// Additional information about the file in the storage. for internal use only.
        /// </summary>
        public Object RepositoryInfo { get; set; }

        /// <summary>
        /// Only the free-text fields are defaulted; Id and Name may remain null.
        /// </summary>
        public void normalize()
        {
            Description = Utils.normalizeStr(Description);
            SignedFile = Utils.normalizeStr(SignedFile);
        }
    }
}
