CREATE TABLE BID_FILE (
    BID nvarchar(13) NOT NULL,
    MobileNumber nvarchar(20) NOT NULL,
    BName nvarchar(50),
    FilePath nvarchar(260),
    UpdateDate datetime NOT NULL
);
