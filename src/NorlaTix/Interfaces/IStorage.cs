using NorlaTix.Entities;

namespace NorlaTix.Interfaces
{
    /// <summary>
    /// Read, delete and bulk-download operations on stored documents, each chosen by a Filter or a
    /// Download. Saving is declared separately in IStorageSave.
    /// </summary>
    public interface IStorage
    {
        /// <summary>
        /// Obtiene el documento almacenado en Storage según lo establecido en el Filter.
        /// </summary>
        /// <param name="filter">Filtro que establece que documento se desea obtener.</param>
        /// <returns>Documento encontrado.</returns>
        Document GetDocument(Filter filter);

        /// <summary>
        /// Elimina un documento almacenado en Storage según lo establecido en el Filter.
        /// </summary>
        /// <param name="filter">Filtro que establece que documento se desea eliminar.</param>
        void DeleteDocument(Filter filter);

        /// <summary>
        /// Descarga un grupo de documentos desde el almacenamiento o de manera local
        /// </summary>
        /// <param name="download">Objeto Download que contiene la información para ser descargado</param>
        void DownloadFiles(Download download);
    }
}
