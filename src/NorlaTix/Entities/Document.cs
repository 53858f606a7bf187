namespace NorlaTix.Entities
{
    /// <summary>
    /// Documento almacenado, con su contenido.
    /// </summary>
    public class Document : Filter
    {
        public string UserName { get; set; }

        /// <summary>
        /// Set by the caller when saving. GetDocument fills it from the bytes actually read.
        /// </summary>
        public long FileSize { get; set; }

        public string FileExtension { get; set; }

        public string BookSection { get; set; }

        /// <summary>
        /// Contenido del archivo.
        /// </summary>
        public byte[] File { get; set; }
    }
}
