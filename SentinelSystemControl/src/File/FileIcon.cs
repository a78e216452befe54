using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;



namespace SentinelSystemControl.File
{

    class FileIcon
    {
        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        private static extern uint ExtractIconEx(string libName, int iconIndex, IntPtr[] largeIcon, IntPtr[] smallIcon, int nIcons);

        #region Win32 Types

        class Win32
        {
            public const int S_OK = 0x0;

            public const uint SHGFI_ICON = 0x000000100;     // get icon
            public const uint SHGFI_ICONLOCATION = 0x000001000;     // get icon location
            public const uint SHGFI_LARGEICON = 0x000000000;     // get large icon
            public const uint SHGFI_SMALLICON = 0x000000001;     // get small icon

            public const uint SHIL_EXTRALARGE = 0x2;
            public const uint SHIL_JUMBO = 0x4;
            public static System.Guid ImageListGuid = new Guid("46EB5926-582E-4017-9FDF-E8998DAA0950");
            public const int ILD_TRANSPARENT = 0x00000001;

            [DllImport("shell32.dll", EntryPoint = "SHGetFileInfo")]
            public static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbSizeFileInfo, uint uFlags);

            [DllImport("shell32.dll", EntryPoint = "#727")]
            public static extern int SHGetImageList(uint iImageList, ref Guid riid, out IImageList ppv);

            [DllImport("shell32.dll", EntryPoint = "ExtractIcon")]
            public static extern IntPtr ExtractIcon(IntPtr hInst, string lpszExeFileName, int nIconIndex);

            [DllImport("user32.dll", EntryPoint = "DestroyIcon")]
            public static extern bool DestroyIcon(IntPtr hIcon);

            [ComImport]
            [Guid("46EB5926-582E-4017-9FDF-E8998DAA0950")]
            [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
            public interface IImageList
            {
                [PreserveSig]
                int Add(
                IntPtr hbmImage,
                IntPtr hbmMask,
                ref int pi);
                [PreserveSig]
                int ReplaceIcon(
                int i,
                IntPtr hicon,
                ref int pi);
                [PreserveSig]
                int SetOverlayImage(
                int iImage,
                int iOverlay);
                [PreserveSig]
                int Replace(
                int i,
                IntPtr hbmImage,
                IntPtr hbmMask);
                [PreserveSig]
                int AddMasked(
                IntPtr hbmImage,
                int crMask,
                ref int pi);
                [PreserveSig]
                int Draw(
                ref IMAGELISTDRAWPARAMS pimldp);
                [PreserveSig]
                int Remove(
                int i);
                [PreserveSig]
                int GetIcon(
                int i,
                int flags,
                ref IntPtr picon);
                [PreserveSig]
                int GetImageInfo(
                int i,
                ref IMAGEINFO pImageInfo);
                [PreserveSig]
                int Copy(
                int iDst,
                IImageList punkSrc,
                int iSrc,
                int uFlags);
                [PreserveSig]
                int Merge(
                int i1,
                IImageList punk2,
                int i2,
                int dx,
                int dy,
                ref Guid riid,
                ref IntPtr ppv);
                [PreserveSig]
                int Clone(
                ref Guid riid,
                ref IntPtr ppv);
                [PreserveSig]
                int GetImageRect(
                int i,
                ref RECT prc);
                [PreserveSig]
                int GetIconSize(
                ref int cx,
                ref int cy);
                [PreserveSig]
                int SetIconSize(
                int cx,
                int cy);
                [PreserveSig]
                int GetImageCount(
                ref int pi);
                [PreserveSig]
                int SetImageCount(
                int uNewCount);
                [PreserveSig]
                int SetBkColor(
                int clrBk,
                ref int pclr);
                [PreserveSig]
                int GetBkColor(
                ref int pclr);
                [PreserveSig]
                int BeginDrag(
                int iTrack,
                int dxHotspot,
                int dyHotspot);
                [PreserveSig]
                int EndDrag();
                [PreserveSig]
                int DragEnter(
                IntPtr hwndLock,
                int x,
                int y);
                [PreserveSig]
                int DragLeave(
                IntPtr hwndLock);
                [PreserveSig]
                int DragMove(
                int x,
                int y);
                [PreserveSig]
                int SetDragCursorImage(
                ref IImageList punk,
                int iDrag,
                int dxHotspot,
                int dyHotspot);
                [PreserveSig]
                int DragShowNolock(
                int fShow);
                [PreserveSig]
                int GetDragImage(
                ref POINT ppt,
                ref POINT pptHotspot,
                ref Guid riid,
                ref IntPtr ppv);
                [PreserveSig]
                int GetItemFlags(
                int i,
                ref int dwFlags);
                [PreserveSig]
                int GetOverlayImage(
                int iOverlay,
                ref int piIndex);
            };

            public struct IMAGEINFO
            {
                public IntPtr hbmImage;
                public IntPtr hbmMask;
                public int Unused1;
                public int Unused2;
                public RECT rcImage;
            }

            public struct IMAGELISTDRAWPARAMS
            {
                public int cbSize;
                public IntPtr himl;
                public int i;
                public IntPtr hdcDst;
                public int x;
                public int y;
                public int cx;
                public int cy;
                public int xBitmap;
                public int yBitmap;
                public int rgbBk;
                public int rgbFg;
                public int fStyle;
                public int dwRop;
                public int fState;
                public int Frame;
                public int crEffect;
            }

            public struct POINT
            {
                private Int64 x;
                private Int64 y;
            }

            public struct RECT
            {
                private Int64 left;
                private Int64 top;
                private Int64 right;
                private Int64 bottom;
            }
        }

        #endregion

        #region Definitions

        public struct SHFILEINFO
        {
            public IntPtr hIcon;
            public int iIcon;
            public uint dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string szTypeName;
        };

        #endregion

        #region Functions

        public static Icon GetFileIcon(string fileName, System.Drawing.Size size)
        {
            Icon icon = null;

            if (fileName[0] == '@')
            {
                string[] res = fileName.Split(',');

                IntPtr[] largeIcons = new IntPtr[1];
                IntPtr[] smallIcons = new IntPtr[1];
                string file = res[0].Substring(1);
                int index = int.Parse(res[1]);
                ExtractIconEx(file, index, largeIcons, smallIcons, 1);
                // Only the large icon is used.
                Win32.DestroyIcon(smallIcons[0]);

                icon = Icon.FromHandle(largeIcons[0]);
            }
            else 
            {
                IntPtr hImgJumbo = IntPtr.Zero;

                Win32.IImageList iml;
                SHFILEINFO shinfo = new SHFILEINFO();
                Win32.SHGetFileInfo(fileName, 0, ref shinfo, (uint)Marshal.SizeOf(shinfo), Win32.SHGFI_ICON);
                // Only the index is needed: the jumbo icon comes from the image list.
                Win32.DestroyIcon(shinfo.hIcon);
                if (Win32.SHGetImageList(Win32.SHIL_JUMBO, ref Win32.ImageListGuid, out iml) != Win32.S_OK)
                    return icon;

                if (iml.GetIcon(shinfo.iIcon, Win32.ILD_TRANSPARENT, ref hImgJumbo) != Win32.S_OK)
                    return icon;

                try
                {
                    icon = Icon.FromHandle(hImgJumbo);
                }
                catch (System.Exception e) { }
            }
            return icon;
        }

        public static Bitmap GetFileBitmap(string fileName, System.Drawing.Size size)
        {
            Icon icon = GetFileIcon(fileName, size);
            Bitmap bitmap = null;

            string extension = System.IO.Path.GetExtension(fileName).ToLower();
            if (extension == ".jpg" || extension == ".jpeg" || extension == ".jpe" || extension == ".jfif" ||
                extension == ".bmp" || extension == ".gif" || extension == ".png" || extension == ".tif" || extension == ".tiff")
            {
                try
                {
                    // A copy of the loaded image, so the file is not held open.
                    using (System.Drawing.Image image = System.Drawing.Image.FromFile(fileName))
                    {
                        bitmap = new Bitmap(image);
                    }
                }
                catch (System.Exception e) { }
                DestroyIcon(icon);
            }
            else if (icon != null)
            {
                bitmap = icon.ToBitmap();
                Win32.DestroyIcon(icon.Handle);
            }


            if ((bitmap != null) && (size.Width != 0))
            {
                float ratio = (bitmap.Width > bitmap.Height) ? ((float)size.Width / (float)bitmap.Width) : ((float)size.Height / (float)bitmap.Height);

                size.Width = (int)(bitmap.Width * ratio);
                size.Height = (int)(bitmap.Height * ratio);

                using (Bitmap original = bitmap)
                {
                    bitmap = new Bitmap(original, size);
                }
            }

            return bitmap;
        }

        public static void DestroyIcon(Icon icon)
        {
            if (icon != null)
            {
                Win32.DestroyIcon(icon.Handle);
            }
        }

        public static Icon GetIconFromFile(string Filename)
        {
            return GetIconFromFile(Filename, 0);
        }

        public static Icon GetIconFromFile(string Filename, int index)
        {
            IntPtr handle = Win32.ExtractIcon(IntPtr.Zero, Filename, index);

            Icon ico = null;
            if ((int)handle > 1)
            {
                ico = Icon.FromHandle(handle);
            }

            return ico;
        }

        #endregion
    }
}
