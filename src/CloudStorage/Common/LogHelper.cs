/*
 * Writes, reads and removes rows of a per-document log table through SqlHelper, either on a
 * connection opened from a connection string or inside a transaction the caller owns. Each query
 * method builds its WHERE tail from a Filter with GetFilterString and appends it after a NUM_DOC
 * condition, where a positive NUM_DOC marks a live row and a negated one marks a logically deleted
 * row. Each constructor sets exactly one of the two connection fields, and every method tests
 * _transaction to choose the matching SqlHelper overload. Register inserts through numbered
 * parameters, while GetSavedFilter maps the first matching row back into a Filter via
 * GetFilterObject.
 */
using NorlaTix.Entities;
using System;
using System.Data.SqlClient;

namespace NorlaTix.Common
{
    internal class LogHelper
    {
        /// <summary>
        /// Set only by the string constructor; it stays null when the transaction constructor is
        /// used.
        /// </summary>
        private readonly string _connectionString;
        /// <summary>
        /// Null unless the transaction constructor was used; every method branches on this field.
        /// </summary>
        private readonly SqlTransaction _transaction;

        /// <summary>
        /// Column names read by GetFilterObject; each is checked with Columns.Contains first, so a
        /// table without one of them just leaves that Filter property at its default.
        /// </summary>
        private const string _fileNameColumnName = "FileName";
        private const string _containerNameColumnName = "ContainerName";
        private const string _savedFileNameColumnName = "SavedFileName";
        private const string _numericIdColumnName = "NumericId";
        private const string _stringIdColumnName = "StringId";

        internal LogHelper(string connectionString)
        {
            _connectionString = connectionString;
        }

        internal LogHelper(SqlTransaction transaction)
        {
            _transaction = transaction;
        }

        /// <summary>
        /// Elimina un archivo o registro del log.
        /// </summary>
        /// <param name="filter">Filtro del archivo.</param>
        internal void Delete(Filter filter)
        {
            var filterString = GetFilterString(filter);
            // The NUM_DOC<>0 condition matches both live rows and logically deleted (negative)
            // rows, so this physically removes every matching row, not just the first.
            var query = $"DELETE {filter.LogTableName} WHERE NUM_DOC<>0 {filterString}";

            if (_transaction is null)
                SqlHelper.ExecuteNonQuery(query, _connectionString);
            else
                SqlHelper.ExecuteNonQuery(query, _transaction);
        }

        /// <summary>
        /// Elimina logicamente un archivo o registro del log.
        /// </summary>
        /// <param name="filter">Filtro del archivo.</param>
        internal void DeleteLogic(Filter filter)
        {
            var filterString = GetFilterString(filter);
            // Negates the key, so 42 becomes -42 and drops out of every NUM_DOC>0 query while its
            // magnitude is kept; the >0 guard stops a repeated call from flipping it back to 42.
            var query = $"UPDATE {filter.LogTableName} SET NUM_DOC=NUM_DOC*-1 WHERE NUM_DOC>0 {filterString}";

            if (_transaction is null)
                SqlHelper.ExecuteNonQuery(query, _connectionString);
            else
                SqlHelper.ExecuteNonQuery(query, _transaction);
        }

        /// <summary>
        /// Registra un nuevo documento en el log.
        /// </summary>
        /// <param name="document">Documento a registrar.</param>
        /// <param name="connection">Almacenamiento a utilizar.</param>
        internal void Register(Document document, DocumentConnection connection)
        {
            // The log table name is formatted into the resource text, and the loop below binds @p1
            // to @p14 in array order, so this order must line up with that resource's
            // placeholders.
            var insertCommand = new SqlCommand(string.Format(Properties.Resources.InsertStorageFile, document.LogTableName));
            // UserName appears twice, filling @p1 and @p10; the storage connection string is
            // stored only in AESHelper-encrypted form.
            var values = new object[]
                {
                    document.UserName,
                    document.FileName,
                    document.BookId,
                    document.FieldName,
                    document.DocumentId,
                    document.FileSize,
                    document.FileExtension,
                    connection.Type.ToString(),
                    AESHelper.Encrypt(connection.ConnectionString),
                    document.UserName,
                    document.BookSection,
                    document.FolderOrTable,
                    document.NumericId,
                    document.StringId
                };

            // Null values are sent as an empty string rather than DBNull.
            for (var i = 0; i < values.Length; i++)
                insertCommand.Parameters.AddWithValue("@p" + (i + 1), values[i] ?? string.Empty);

            // The scalar result is ignored; ExecuteScalar simply executes the insert.
            if (_transaction is null)
                SqlHelper.ExecuteScalar(insertCommand, _connectionString);
            else
                SqlHelper.ExecuteScalar(insertCommand, _transaction);
        }

        /// <summary>
        /// Obtiene un filtro del archivo guardado en el log.
        /// </summary>
        /// <param name="filterObj">Filtro de busqueda.</param>
        /// <returns>Filtro del archivo.</returns>
        internal Filter GetSavedFilter(Filter filterObj)
        {
            var filterString = GetFilterString(filterObj);
            var query = $"SELECT TOP 1 * FROM {filterObj.LogTableName} where NUM_DOC>0 {filterString}";

            var table = _transaction is null ? SqlHelper.ExecuteDataTable(query, _connectionString)
                : SqlHelper.ExecuteDataTable(query, _transaction);

            // When nothing matches, this returns a new empty Filter, not null.
            return GetFilterObject(table);
        }

        /// <summary>
        /// Obtiene el usuario al que pertenece el documento por medio del filtro del mismo.
        /// </summary>
        /// <param name="filter">Filtro del documento.</param>
        /// <returns>Usuario que subio el documento.</returns>
        internal string GetDocumentOwnerByFilter(Filter filter)
        {
            var filterString = GetFilterString(filter);
            // ExecuteScalar yields the first column of the first row, and with no matching row it
            // returns null, which the cast below passes through as null.
            var query = $"SELECT USUARIO FROM {filter.LogTableName} WHERE NUM_DOC>0 {filterString}";

            if (_transaction is null)
                return (string)SqlHelper.ExecuteScalar(query, _connectionString);

            return (string)SqlHelper.ExecuteScalar(query, _transaction);
        }

        /// <summary>
        /// Construye el objeto Filter a partir de un DataTable.
        /// </summary>
        /// <param name="table">DataTable.</param>
        /// <returns>Filtro.</returns>
        private Filter GetFilterObject(System.Data.DataTable table)
        {
            var filterObj = new Filter();

            // A null table or null Rows makes the comparison null > 0, which is false, so an empty
            // Filter is returned.
            if (table?.Rows?.Count > 0)
            {
                var row = table.Rows[0];

                if (table.Columns.Contains(_fileNameColumnName))
                {
                    if (row[_fileNameColumnName] != DBNull.Value && row[_fileNameColumnName] != null)
                        filterObj.FileName = row[_fileNameColumnName].ToString();
                }

                if (table.Columns.Contains(_containerNameColumnName))
                {
                    if (row[_containerNameColumnName] != DBNull.Value && row[_containerNameColumnName] != null)
                        filterObj.FolderOrTable = row[_containerNameColumnName].ToString();
                }

                if (table.Columns.Contains(_numericIdColumnName))
                {
                    if (row[_numericIdColumnName] != DBNull.Value && row[_numericIdColumnName] != null)
                        filterObj.NumericId = Convert.ToInt32(row[_numericIdColumnName].ToString());
                }

                if (table.Columns.Contains(_stringIdColumnName))
                {
                    if (row[_stringIdColumnName] != DBNull.Value && row[_stringIdColumnName] != null)
                        filterObj.StringId = row[_stringIdColumnName].ToString();
                }
            }

            return filterObj;
        }

        /// <summary>
        /// Returns true only when a live row matches; with no row numDoc is null, TryParse fails
        /// and leaves 0, so the result is false.
        /// </summary>
        internal bool Exists(Filter filter)
        {
            var query =
                $"SELECT TOP 1 NUM_DOC FROM {filter.LogTableName} where NUM_DOC>0 {GetFilterString(filter)}";

            var numDoc =
                _transaction is null
                ? SqlHelper.ExecuteScalar(query, _connectionString)
                : SqlHelper.ExecuteScalar(query, _transaction);

            int.TryParse(numDoc?.ToString(), out var numDocValue);

            return numDocValue > 0;
        }

        /// <summary>
        /// Construye un string de filtro a partir de un filtro de busqueda.
        /// </summary>
        /// <param name="filter">Filtro de busqueda.</param>
        /// <returns>String de filtro.</returns>
        private string GetFilterString(Filter filter)
        {
            var filterString = string.Empty;

            // BookId and FieldName are always part of the filter, so a Filter carrying only a file
            // name still narrows by them. Each fragment begins with " AND" so it can follow the
            // caller's NUM_DOC condition.
            filterString += $" AND BookId = {filter.BookId}";
            // A null FieldName escapes to null, which interpolates as nothing, giving FieldName =
            // ''.
            filterString += $" AND FieldName = '{EscapeSqlValue(filter.FieldName)}'";

            // A DocumentId of zero or less widens the match to every document of that book and
            // field.
            if (filter.DocumentId > 0)
                filterString += $" AND DocumentId = {filter.DocumentId}";

            if (!string.IsNullOrEmpty(filter.FileName))
                filterString += $" AND [FileName] = '{EscapeSqlValue(filter.FileName)}'";

            return filterString;
        }

        /// <summary>
        /// Escapa las comillas simples de un valor de texto para SQL.
        /// </summary>
        /// <param name="value">Valor.</param>
        /// <returns>Valor escapado.</returns>
        private static string EscapeSqlValue(string value)
        {
            // Doubles each single quote so the value stays one T-SQL literal, for example O'Neil
            // becomes O''Neil; null returns null.
            return value?.Replace("'", "''");
        }
    }
}
