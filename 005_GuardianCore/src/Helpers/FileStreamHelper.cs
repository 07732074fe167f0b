/*
 * Writes a stream's whole content to a named file, creating the folder first when it is missing
 * and overwriting any file already there.
 */
using System.IO;

namespace Guardian.Core.Helpers
{
    public static class FileStreamHelper
    {
        public static void SaveStreamToFile(Stream inputStream, string fileName, string folderLocation)
        {
            var directory = new DirectoryInfo(folderLocation);
            if (!directory.Exists)
            {
                directory.Create();
            }

            using var fileStream = new FileStream(System.IO.Path.Combine(folderLocation, fileName), FileMode.Create);

            // Rewinds first, so a stream that has already been read still copies from its start; a
            // stream that cannot seek throws here.
            inputStream.Position = 0;
            inputStream.CopyTo(fileStream);
        }
    }
}
