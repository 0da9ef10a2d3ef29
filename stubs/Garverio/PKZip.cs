// Stand-in for the maker's shared library Garverio.Core.Compression, which no registry serves;
// the zip work is handed on to SharpCompress.
using SharpCompress.Archives;
using SharpCompress.Archives.Zip;
using SharpCompress.Common;
using System.Collections.Generic;
using System.IO;

namespace Garverio.Core.Compression
{
    public static class PKZip
    {
        /// <summary>Zips the files, each entry named by its file name alone.</summary>
        public static void CompressFiles(string zipFile, IEnumerable<string> files)
        {
            using (var archive = ZipArchive.Create())
            {
                foreach (var file in files)
                {
                    archive.AddEntry(Path.GetFileName(file), new FileInfo(file));
                }
                archive.SaveTo(zipFile, CompressionType.Deflate);
            }
        }

        public static void ExtractAllFilesToDirectory(string zipFile, string directory)
        {
            using (var archive = ArchiveFactory.Open(zipFile))
            {
                archive.WriteToDirectory(directory, new ExtractionOptions { ExtractFullPath = true, Overwrite = true });
            }
        }
    }
}
