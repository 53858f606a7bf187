namespace NorlaTix.Entities
{
    /// <summary>
    /// Tipos de almacenamiento.
    /// </summary>
    public enum StorageType
    {
        /// <summary>
        /// As the first member, with value 0, it is what an unset Type holds.
        /// </summary>
        FileSystem
    }
}
