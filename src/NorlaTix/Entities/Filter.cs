/*
 * Identifies a log entry by LogTableName, BookId, FieldName and DocumentId; FileName,
 * FolderOrTable, NumericId and StringId are what Storage reads back from the saved entry.
 */
namespace NorlaTix.Entities
{
    /// <summary>
    /// Filtro que identifica un documento del log.
    /// </summary>
    public class Filter
    {
        public string LogTableName { get; set; }

        public int BookId { get; set; }

        public string FieldName { get; set; }

        public int DocumentId { get; set; }

        public string FileName { get; set; }

        public string FolderOrTable { get; set; }

        public int NumericId { get; set; }

        public string StringId { get; set; }
    }
}
