/*
 * Path settings kept as static fields that are not readonly: a development root folder and two
 * folder names.
 */
namespace KePubReaderControl
{
    public static class Settings
    {
        public static string DEVELOPMENT_APPLICATION_ROOT = @"C:\Development\Components\KePubReaderControl";
        public static string BOOK_PAGE_ROOT = "reader";
        public static string BOOK_TEMP_DIRECTORY = "books";
    }
}
