using System;
using System.Collections.Generic;
using CompanionLib;
using System.IO;
using System.Collections;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading;

namespace SentinelSystemControl.File
{
    class Image : ApiObject
    {
        private static Object m_lock = new Object();
        delegate string ExpandStringConvertDelegate(string conversion);
        const string ARGS_SEPARATOR = "☺";
        const char ENV_SEPARATOR = '%';

        public Image(CompanionClass companion, string ownerName)
            : base(companion.Client, "Image", ownerName)
        {
            TryToAddMethod("GetPngOfDimensions", new Method(PngOfDimensions));
        }

        private void PngOfDimensions(ref DataDictionary data)
		{
			object obj;
			if (data.TryGetValue("name", out obj))
			{
				data["originalName"] = obj;

				string targetFile = ExpandEnvironmentVars(obj as string);

                targetFile = targetFile.Trim(new char[]{'"'});
                if (targetFile.Contains(ARGS_SEPARATOR)) {
                    targetFile = targetFile.Substring(0, targetFile.IndexOf(ARGS_SEPARATOR));
                }

                data["name"] = targetFile;

				if (targetFile.StartsWith("@") || System.IO.File.Exists(targetFile))
				{
					ParameterizedThreadStart startInfo = new ParameterizedThreadStart(Thread_GetFileBitmap);

					Thread thread = new Thread(startInfo);
					thread.Start(data);
					return;
				}
			}
				
			data.Clear();
		}

		private void IconAsPng(ref DataDictionary data)
		{
			object obj;
			if (data.TryGetValue("name", out obj))
			{
				string fileName = obj.ToString();
				if (System.IO.File.Exists(fileName))
				{
					MemoryStream memStream = new MemoryStream();
					Icon icon = new Icon(fileName);
					System.Drawing.Image image = icon.ToBitmap();
					image.Save(memStream, System.Drawing.Imaging.ImageFormat.Png);

					byte[] pngBuf = memStream.GetBuffer();

					data.Add("mime", "image/png");
					data.Add("charset", "utf-8");
					data.Add("data", pngBuf);
				}
			}
		}


        public static void ResizeImage(System.Drawing.Image inImage, out System.Drawing.Image outImage, int width, int height)
        {
            lock (m_lock)
            {
                outImage = new Bitmap(width, height);

                using (Graphics gr = Graphics.FromImage(outImage))
                {
                    gr.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                    gr.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    gr.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                    gr.DrawImage(inImage, 0, 0, outImage.Width, outImage.Height);
                }
            }
        }

        void Thread_GetFileBitmap(object obj)
        {
			DataDictionary data = obj as DataDictionary;
			string name = data["name"] as string;
			string originalName = data["originalName"] as string;

            Thread.CurrentThread.Name = "Thread: " + name;
            ThreadSync.Instance.ThreadWait.WaitOne();

            // A request that fails (no width, say) gets no reply, and the next one still runs.
            try
            {
                if (!String.IsNullOrEmpty(name))
                {
					int width = (int)((long)data["width"]);
					int height = (int)((long)data["height"]);

                    Bitmap png = FileIcon.GetFileBitmap(name, new System.Drawing.Size(width, height));

                    if (png != null)
                    {
						MemoryStream stream = new MemoryStream();
						StreamWriter writer = new StreamWriter(stream);
                        writer.AutoFlush = true;

                        writer.Write("IMG");
                        stream.WriteByte(0);
						writer.Write(originalName);
						stream.WriteByte(0);
						writer.Write(png.Width);
                        stream.WriteByte(0);
                        writer.Write(png.Height);
                        stream.WriteByte(0);

                        png.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                        png.Dispose();
					
						ushort appId = (ushort)data["appId"];
						m_Client.Write(appId, stream.ToArray());
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                ThreadSync.Instance.ThreadWait.Set();
            }
        }

        private string ExpandEnvironmentVars(string input)
        {
            return ExpandString(input, ENV_SEPARATOR, EnvironmentVarLookup);
        }

        private string EnvironmentVarLookup(string input)
        {
            string retVal = input;
            IDictionary variables = Environment.GetEnvironmentVariables();
            foreach (DictionaryEntry variable in variables)
            {
                if (String.Equals(input, (string)variable.Key, StringComparison.InvariantCultureIgnoreCase))
                {
                    retVal = (string)variable.Value;
                    break;
                }
            }

            return retVal;
        }

        private string ExpandString(string input, char separator, ExpandStringConvertDelegate converter)
        {
            char st = separator;
            string ss = separator.ToString();

            if (input.Contains(ss))
            {
                int start = -1;
                int end = -1;
                int currpos = 0;

                while (input.Length >= currpos && input.Substring(currpos).Contains(ss))
                {
                    start = input.IndexOf(st, currpos);
                    currpos = start = start + 1; // Advance past separator
                    end = input.IndexOf(st, currpos);
                    currpos = end + 1; // Advance currentPos past the current separator

                    if ((start == -1) || (end == -1))
                    {
                        break;
                    }

                    if (start < end)
                    {
                        string token = input.Substring(start, end - start);
                        string converted = converter(token.Trim(new char[] { st }));

                        if (String.Compare(token, converted) != 0)
                        {
                            input = input.Replace(ss + token + ss, converted);
                            // The scan goes on after the value, in the new string.
                            currpos = start - 1 + converted.Length;
                        }
                    }
                }
            }
           
            return input;
        }

        

    }
}
