using Akavache.Sqlite3;

namespace GarbyAndTidy
{
    [Preserve]
    public static class LinkerPreserve
    {
        /// <summary>
        /// Taking each typeof keeps these cache types referenced so trimming cannot drop them.
        /// </summary>
        static LinkerPreserve()
        {
            // Ensures that the Akavache Sqlite assembly is not
            // linked out by the IL linker because we only reference
            // it via the service locator.
            _ = typeof(SQLitePersistentBlobCache).FullName;
            _ = typeof(SqlRawPersistentBlobCache).FullName;
            _ = typeof(SQLiteEncryptedBlobCache).FullName;
        }
    }
}
