using NorlaTix.Entities;

namespace NorlaTix.Interfaces
{
    /// <summary>
    /// Declared apart from IStorage, so a type can implement saving without the read and delete
    /// members.
    /// </summary>
    public interface IStorageSave
    {
        /// <summary>
        /// Registra un documento en Storage y lo guarda según la configuración establecida en el Document.
        /// </summary>
        /// <param name="document">Documento que se va a registrar y guardar.</param>
        void SaveDocument(Document document);
    }
}
