/*
 * Runs Storage against an in-process TDS server backed by in-memory SQLite, seeded from
 * StorageLog.sql, with files under a fresh temporary root. The server, connection string and root
 * are static, so every test shares one database and one folder, and each test therefore uses its
 * own DocumentId. CountRows queries the log table directly so tests can count rows with NUM_DOC
 * above or below zero.
 */
using NorlaTix;
using NorlaTix.Entities;
using SqlServer;
using System.Data.SqlClient;
using System.Text;
using Xunit;

namespace CloudStorage.Tests
{
    public class StorageTests
    {
        /// <summary>
        /// Static initializers run in textual order, so the server starts before _connectionString
        /// reads its port.
        /// </summary>
        private static readonly TdsListener _server = StartServer();
        /// <summary>
        /// Encrypt=false keeps the client from requiring encryption, which the server does not
        /// offer.
        /// </summary>
        private static readonly string _connectionString = $"Data Source=127.0.0.1,{_server.Port};User ID=sa;Password=x;Encrypt=false";
        private static readonly string _root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        /// <summary>
        /// Each test instance gets a new Storage, and all of them point at the shared server and
        /// root.
        /// </summary>
        private readonly Storage _storage = new Storage(_connectionString, new DocumentConnection { Type = StorageType.FileSystem, ConnectionString = _root });

        private static TdsListener StartServer()
        {
            // Port 0 takes a free port; Run never returns, so it runs on a background thread that
            // does not keep the test process alive.
            var server = new TdsListener(0, Path.Combine(AppContext.BaseDirectory, "StorageLog.sql"));
            new Thread(server.Run) { IsBackground = true }.Start();
            return server;
        }

        private static Document NewDocument(int documentId, string content)
        {
            return new Document
            {
                LogTableName = "StorageLog", BookId = 7, FieldName = "Adjuntos", DocumentId = documentId,
                FileName = $"doc{documentId}.txt", FolderOrTable = "libro7", NumericId = 3, StringId = "A-3",
                UserName = "ana", FileExtension = ".txt", File = Encoding.UTF8.GetBytes(content)
            };
        }

        private static Filter FilterOf(int documentId)
        {
            return new Filter { LogTableName = "StorageLog", BookId = 7, FieldName = "Adjuntos", DocumentId = documentId };
        }

        /// <summary>
        /// The server sends every value as text, so ExecuteScalar returns a string such as "1" and
        /// Convert.ToInt32 parses it.
        /// </summary>
        private static int CountRows(string where)
        {
            using var connection = new SqlConnection(_connectionString);
            connection.Open();
            return Convert.ToInt32(new SqlCommand($"SELECT COUNT(*) FROM StorageLog WHERE {where}", connection).ExecuteScalar());
        }

        [Fact]
        public void SaveDocument_WritesFileAndRegistersIt()
        {
            _storage.SaveDocument(NewDocument(1, "uno"));

            Assert.Equal("uno", File.ReadAllText(Path.Combine(_root, "libro7", "doc1.txt")));
            Assert.Equal(1, CountRows("NUM_DOC>0 AND DocumentId=1 AND USUARIO='ana' AND ContainerName='libro7'"));

            var quoted = NewDocument(9, "nueve");
            // A file name containing a single quote must be stored and read back unchanged.
            quoted.FileName = "l'acta.txt";
            _storage.SaveDocument(quoted);

            Assert.Equal("l'acta.txt", _storage.GetDocument(FilterOf(9)).FileName);
        }

        [Fact]
        public void GetDocument_ReturnsContentLocationAndOwner()
        {
            _storage.SaveDocument(NewDocument(2, "dos"));

            var document = _storage.GetDocument(FilterOf(2));

            Assert.Equal("dos", Encoding.UTF8.GetString(document.File));
            // FileSize 3 is the byte count of "dos", and DocumentId comes from the filter, not
            // from the log.
            Assert.Equal(("doc2.txt", "libro7", 3, "A-3", 3L, ".txt", "ana", 2),
                (document.FileName, document.FolderOrTable, document.NumericId, document.StringId, document.FileSize, document.FileExtension, document.UserName, document.DocumentId));
        }

        [Fact]
        public void DeleteDocument_RemovesFileAndEntry()
        {
            _storage.SaveDocument(NewDocument(3, "tres"));

            _storage.DeleteDocument(FilterOf(3));

            Assert.False(File.Exists(Path.Combine(_root, "libro7", "doc3.txt")));
            Assert.Null(_storage.GetDocument(FilterOf(3)));
        }

        [Fact]
        public void DownloadFiles_WritesEachDocumentIntoFolder()
        {
            _storage.SaveDocument(NewDocument(4, "cuatro"));
            _storage.SaveDocument(NewDocument(5, "cinco"));
            var folder = Path.Combine(_root, "descargas");

            _storage.DownloadFiles(new Download { Filters = new List<Filter> { FilterOf(4), FilterOf(5) }, Path = folder });

            Assert.Equal("cuatro", File.ReadAllText(Path.Combine(folder, "doc4.txt")));
            Assert.Equal("cinco", File.ReadAllText(Path.Combine(folder, "doc5.txt")));
        }

        [Fact]
        public void SavingTwice_KeepsOneActiveEntry_AndDeleteRemovesBothRows()
        {
            _storage.SaveDocument(NewDocument(6, "antes"));
            // Both saves use the same path, doc6.txt, so the second one overwrites the file; the
            // log must then hold one active and one retired row, and deleting removes both.
            _storage.SaveDocument(NewDocument(6, "después"));

            Assert.Equal(1, CountRows("NUM_DOC>0 AND DocumentId=6"));
            Assert.Equal(1, CountRows("NUM_DOC<0 AND DocumentId=6"));
            Assert.Equal("después", Encoding.UTF8.GetString(_storage.GetDocument(FilterOf(6)).File));

            _storage.DeleteDocument(FilterOf(6));

            Assert.Equal(0, CountRows("DocumentId=6"));
        }

        [Fact]
        public void GetDocument_WithoutEntry_ReturnsNull()
        {
            Assert.Null(_storage.GetDocument(FilterOf(99)));
        }

        [Fact]
        public void EmptyConnectionString_FailsWithIncompleteParameters()
        {
            // The constructor accepts the empty string; the error appears when saving first
            // touches the log.
            var storage = new Storage("", new DocumentConnection { ConnectionString = _root });

            var error = Assert.Throws<Exception>(() => storage.SaveDocument(NewDocument(8, "ocho")));

            Assert.Contains("No recibí los parámetros completos.", error.Message);
        }

        [Fact]
        public void MissingLogTable_FailsWithSqlHelperMessage()
        {
            var filter = FilterOf(1);
            filter.LogTableName = "NoExiste";

            // The query begins with SELECT TOP 1, which the server rewrites for SQLite; the SQLite
            // error text and the query must both appear in the exception message.
            var error = Assert.Throws<Exception>(() => _storage.GetDocument(filter));

            Assert.StartsWith("Error: SQLite Error 1: 'no such table: NoExiste'", error.Message);
            Assert.Contains("Al intentar ejecutar el siguiente query: SELECT TOP 1 * FROM NoExiste", error.Message);
        }
    }
}
