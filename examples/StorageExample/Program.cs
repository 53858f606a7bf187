/*
 * Exercises the storage library from the command line: args[0] is the log database connection
 * string, args[1] the root folder for files, and each further argument a file to store under the
 * folder "ejemplo". The first stored document is then read back, all of them are downloaded into a
 * sibling "descargas" folder, and the first is deleted and looked up again.
 */
using NorlaTix;
using NorlaTix.Entities;

namespace StorageExample
{
    /// <summary>
    /// Uso: StorageExample "cadena de conexión" carpeta-de-almacenamiento archivo...
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            var storage = new Storage(args[0], new DocumentConnection { Type = StorageType.FileSystem, ConnectionString = args[1] });
            var filters = new List<Filter>();

            // DocumentId is i - 1, so args[2] gets 1 and args[3] gets 2; repeated runs reuse these
            // ids.
            for (var i = 2; i < args.Length; i++)
            {
                var file = File.ReadAllBytes(args[i]);
                var document = new Document
                {
                    LogTableName = "StorageLog", BookId = 1, FieldName = "Adjuntos", DocumentId = i - 1,
                    FileName = Path.GetFileName(args[i]), FolderOrTable = "ejemplo", UserName = Environment.UserName,
                    FileSize = file.LongLength, FileExtension = Path.GetExtension(args[i]), File = file
                };
                storage.SaveDocument(document);
                filters.Add(new Filter { LogTableName = "StorageLog", BookId = 1, FieldName = "Adjuntos", DocumentId = i - 1 });
                Console.WriteLine($"Guardado: {document.FileName} en {Path.Combine(args[1], "ejemplo")}");
            }

            // Needs at least one file argument; with none, filters[0] throws
            // ArgumentOutOfRangeException.
            var first = storage.GetDocument(filters[0]);
            Console.WriteLine($"Obtenido: {first.FileName}, de {first.UserName}, {first.FileSize} bytes");

            var folder = Path.GetFullPath(Path.Combine(args[1], "..", "descargas"));
            storage.DownloadFiles(new Download { Filters = filters, Path = folder });
            Console.WriteLine($"Descargados {filters.Count} documentos en: {folder}");

            storage.DeleteDocument(filters[0]);
            Console.WriteLine($"Eliminado: {first.FileName}; obtenerlo de nuevo da: {storage.GetDocument(filters[0])?.FileName ?? "null"}");
        }
    }
}
