/*
 * Stores one object of type T as gzip-compressed XML through XmlSerializer. Load returns
 * default(T) for a missing or empty file, or for any error other than an IOException. An
 * IOException is retried every 500 ms until a different outcome occurs. Save overwrites the file
 * and retries each IOException every 500 ms without limit. A missing directory, or any other
 * exception, reaches the caller.
 */
#region using programs

using System;
using System.IO;
using System.IO.Compression;
using System.Xml.Serialization;

#endregion using programs

namespace Sage.Utilities
{
    public class FileSerialize<T>
    {
        public T Load(string filename)
        {
            bool retry = true;
            while (retry)
            {
                retry = false;
                try
                {
                    if (File.Exists(filename))
                    {
                        long fileLength = 0;
                        using (FileStream fileStream = File.OpenRead(filename))
                            fileLength = fileStream.Seek(0, SeekOrigin.End);

                        if (fileLength > 0)
                        {
                            using (FileStream stream = new FileStream(filename, FileMode.Open,
                                FileAccess.Read))
                            {
                                using (GZipStream zStream = new GZipStream(stream, CompressionMode.Decompress))
                                {
                                    XmlSerializer serializer = new XmlSerializer(typeof(T));

                                    object o = serializer.Deserialize(zStream);
                                    T settings = (T)o;

                                    return settings;
                                }
                            }
                        }
                    }
                }
                catch (UnauthorizedAccessException)
                {
                }
                catch (IOException)
                {
                    // For example a sharing violation while another process holds the file; there
                    // is no retry limit.
                    retry = true;
                }
                catch (Exception)
                {
                }

                if (!retry)
                    break;
                System.Threading.Thread.Sleep(500);
            }

            return default(T);
        }

        public void Save(T o, string filename)
        {
            while (true)
            {
                try
                {
                    using (FileStream stream = new FileStream(filename,
                        FileMode.Create, FileAccess.Write))
                    {
                        // Disposing the GZipStream before its FileStream writes the gzip trailer
                        // while the file is still open.
                        using (GZipStream zStream = new GZipStream(stream,
                            CompressionMode.Compress))
                        {
                            XmlSerializer serializer = new XmlSerializer(typeof(T));
                            serializer.Serialize(zStream, o);
                        }
                    }

                    return;
                }
                catch (DirectoryNotFoundException)
                {
                    // DirectoryNotFoundException derives from IOException, so it must be caught
                    // first or the retry clause would loop forever.
                    throw;
                }
                catch (IOException)
                {
                    System.Threading.Thread.Sleep(500);
                }
            }
        }
   }
}
