using System.IO;

namespace Deploy
{
    /// <summary>
    /// One piece of a package: Name is its path relative to the package root
    /// </summary>
    public class Parcel
    {
        public string Name { get; set; }

        public byte[] FileContents { get; set; }
    }

    /// <summary>
    /// A parcel that holds the contents of a file
    /// </summary>
    public class FileParcel : Parcel
    {
        /// <summary>
        /// Reads the file at path at once, so a file that can't be read throws here
        /// </summary>
        public FileParcel(string name, string path) : this(name, File.ReadAllBytes(path))
        {
        }

        internal FileParcel(string name, byte[] contents)
        {
            Name = name;
            FileContents = contents;
        }

        /// <summary>
        /// The CRC-32 (the polynomial of zip files) of the contents, as 8 hex digits
        /// </summary>
        public string GetFileCRC()
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in FileContents)
            {
                crc ^= b;
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            return (~crc).ToString("X8");
        }
    }
}
