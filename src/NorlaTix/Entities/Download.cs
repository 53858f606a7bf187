using System.Collections.Generic;

namespace NorlaTix.Entities
{
    /// <summary>
    /// Grupo de documentos a descargar en una carpeta local.
    /// </summary>
    public class Download
    {
        /// <summary>
        /// Entries without a log record are skipped. Equal file names overwrite each other.
        /// </summary>
        public List<Filter> Filters { get; set; }

        /// <summary>
        /// Carpeta local donde se escriben los documentos.
        /// </summary>
        public string Path { get; set; }
    }
}
