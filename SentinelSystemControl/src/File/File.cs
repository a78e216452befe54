using System;
using System.Collections.Generic;
using CompanionLib;
using System.Drawing;
using System.IO;
using System.Drawing.Imaging;

namespace SentinelSystemControl.File
{
    class File : ApiSubjectObject
    {
        public File(CompanionClass companion, string ownerName)
            : base(companion.Client, "File", ownerName)
        {

            TryToAddMethod("AssociatedIcon", new ApiObject.Method(this.AssociatedIcon));
            TryToAddMethod("Download", new ApiObject.Method(this.Download));
            TryToAddMethod("DownloadAsGzip", new ApiObject.Method(this.DownloadAsGzip));
            
        }

        protected File(CompanionClass companion, string name, string ownerName)
            : base(companion.Client, name, ownerName)
        {

            TryToAddMethod("AssociatedIcon", new ApiObject.Method(this.AssociatedIcon));
            TryToAddMethod("Download", new ApiObject.Method(this.Download));
            TryToAddMethod("DownloadAsGzip", new ApiObject.Method(this.DownloadAsGzip));
            
        }

        protected static string GetFilename(ref DataDictionary data)
        {
            string filename = string.Empty;
            if (data.ContainsKey("name"))
            {
                object obj;
                data.TryGetValue("name", out obj);

                if (obj is string)
                {
                    filename = obj as string;
                }
            }

            return filename;
        }

        private void Download(ref DataDictionary data)
        {
            string filename = GetFilename(ref data);

            if (System.IO.File.Exists(filename))
            {
                using (FileStream stream = new FileStream(filename, FileMode.Open, FileAccess.Read))
                {
                    byte[] bytes = new byte[stream.Length];

                    stream.Read(bytes, 0, (int)stream.Length);
                    data.Add("filedata", bytes);
                    data.Add("mime", "bytes/plain");
                    data.Add("charset", "utf-8");
                    data["name"] = filename;
                }
            }
        }

        private void DownloadAsGzip(ref DataDictionary data)
        {
            string filename = GetFilename(ref data);

            if (System.IO.File.Exists(filename))
            {
                using (FileStream stream = new FileStream(filename, FileMode.Open, FileAccess.Read))
                using (MemoryStream memStream = new MemoryStream())
                {
                    using (System.IO.Compression.GZipStream compStream = new System.IO.Compression.GZipStream(memStream, System.IO.Compression.CompressionMode.Compress, true))
                    {
                        stream.CopyTo(compStream);
                    }

                    byte[] bytes = memStream.ToArray();

                    data.Add("filedata", bytes);
                    data.Add("mime", "bytes/gz");
                    data.Add("charset", "utf-8");
                    data["name"] = filename;
                }
            }
        }

        private void AssociatedIcon(ref DataDictionary data)
        {
            string filename = GetFilename(ref data);

            if (System.IO.File.Exists(filename))
            {
                MemoryStream memStream = new MemoryStream();
                Icon icon = System.Drawing.Icon.ExtractAssociatedIcon(filename);
                System.Drawing.Image image = icon.ToBitmap();
                image.Save(memStream, System.Drawing.Imaging.ImageFormat.Png);
                image.Dispose();
                icon.Dispose();
                byte[] bytes = memStream.ToArray();

                data.Add("mime", "image/png");
                data.Add("charset", "utf-8");
                data.Add("data", bytes);
            }
        }

    }
}
