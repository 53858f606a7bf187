CREATE TABLE StorageLog (
    NUM_DOC INT NOT NULL,
    USUARIO NVARCHAR(100),
    FileName NVARCHAR(260),
    BookId INT,
    FieldName NVARCHAR(100),
    DocumentId INT,
    FileSize BIGINT,
    FileExtension NVARCHAR(20),
    StorageType NVARCHAR(20),
    ConnectionString NVARCHAR(1000),
    UserName NVARCHAR(100),
    BookSection NVARCHAR(100),
    ContainerName NVARCHAR(260),
    NumericId INT,
    StringId NVARCHAR(100)
);
