/*
 * Stores each document as a file at ConnectionString/FolderOrTable/FileName and records it in a
 * log table through LogHelper. Saving writes the file, then registers it. Getting, deleting and
 * downloading first ask the log for the saved entry, whose FileName and FolderOrTable rebuild the
 * path, so files are found only through their entries.
 */
using NorlaTix.Common;
using NorlaTix.Entities;
using NorlaTix.Interfaces;
using System.IO;

namespace NorlaTix
{
    /// <summary>
    /// Guarda, obtiene, elimina y descarga documentos registrados en el log.
    /// </summary>
    public class Storage : IStorage, IStorageSave
    {
        private readonly LogHelper _logHelper;
        private readonly DocumentConnection _connection;

        /// <summary>
        /// Crea el almacenamiento.
        /// </summary>
        /// <param name="connectionString">Cadena de conexión de la base de datos del log.</param>
        /// <param name="connection">Almacenamiento donde se guardan los archivos.</param>
        public Storage(string connectionString, DocumentConnection connection)
        {
            // An empty connection string is not rejected here; the tests expect the failure on the
            // first save instead.
            _logHelper = new LogHelper(connectionString);
            _connection = connection;
        }

        /// <inheritdoc/>
        public void SaveDocument(Document document)
        {
            // An existing entry is retired first; the tests expect one active and one retired row
            // after saving the same DocumentId twice.
            if (_logHelper.Exists(document))
                _logHelper.DeleteLogic(document);

            var path = GetPath(document);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Overwrites any file at that path; Register runs after the write, so a failed write
            // registers nothing.
            File.WriteAllBytes(path, document.File);
            _logHelper.Register(document, _connection);
        }

        /// <inheritdoc/>
        public Document GetDocument(Filter filter)
        {
            var saved = _logHelper.GetSavedFilter(filter);

            if (string.IsNullOrEmpty(saved.FileName))
                return null;

            var file = File.ReadAllBytes(GetPath(saved));

            // Identity fields come from the caller's filter and location fields from the log;
            // FileSize and FileExtension are computed, e.g. "dos" gives 3 bytes and ".txt".
            return new Document
            {
                LogTableName = filter.LogTableName,
                BookId = filter.BookId,
                FieldName = filter.FieldName,
                DocumentId = filter.DocumentId,
                FileName = saved.FileName,
                FolderOrTable = saved.FolderOrTable,
                NumericId = saved.NumericId,
                StringId = saved.StringId,
                File = file,
                FileSize = file.LongLength,
                FileExtension = Path.GetExtension(saved.FileName),
                UserName = _logHelper.GetDocumentOwnerByFilter(filter)
            };
        }

        /// <inheritdoc/>
        public void DeleteDocument(Filter filter)
        {
            var saved = _logHelper.GetSavedFilter(filter);

            if (!string.IsNullOrEmpty(saved.FileName))
                File.Delete(GetPath(saved));

            _logHelper.Delete(filter);
        }

        /// <inheritdoc/>
        public void DownloadFiles(Download download)
        {
            Directory.CreateDirectory(download.Path);

            foreach (var filter in download.Filters)
            {
                var document = GetDocument(filter);

                // Filters without an entry are skipped; output files take the stored FileName, so
                // equal names overwrite and the later one stays.
                if (document != null)
                    File.WriteAllBytes(Path.Combine(download.Path, document.FileName), document.File);
            }
        }

        /// <summary>
        /// Ruta del archivo en el almacenamiento: ConnectionString/FolderOrTable/FileName.
        /// </summary>
        /// <param name="filter">Filtro del archivo.</param>
        /// <returns>Ruta del archivo.</returns>
        private string GetPath(Filter filter)
        {
            return Path.Combine(_connection.ConnectionString, filter.FolderOrTable ?? string.Empty, filter.FileName);
        }
    }
}
