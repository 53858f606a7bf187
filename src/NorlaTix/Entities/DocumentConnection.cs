namespace NorlaTix.Entities
{
    /// <summary>
    /// Almacenamiento donde se guardan los archivos.
    /// </summary>
    public class DocumentConnection
    {
        /// <summary>
        /// Left unset, this is FileSystem, the enum's zero value.
        /// </summary>
        public StorageType Type { get; set; }

        /// <summary>
        /// Para FileSystem, la carpeta raíz del almacenamiento.
        /// </summary>
        public string ConnectionString { get; set; }
    }
}
