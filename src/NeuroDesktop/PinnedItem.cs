/*
 * Describes a pinned file or folder by name and path, sorts it into a type group and produces its
 * artwork. Only Name and Path are serialized; Group and Icon are computed on access. Icon tries
 * three sources in turn: a direct decode of common image files, a shell thumbnail through
 * IShellItemImageFactory, then the shell's large file icon from SHGetFileInfo. Each result passes
 * through NormalizeArtwork, which crops transparent borders and freezes the bitmap.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace NeuroDesktop;

public sealed class PinnedItem
{
    private ImageSource? _icon;

    public PinnedItem(string name, string path)
    {
        Name = name;
        Path = path;
    }

    public string Name { get; set; }
    public string Path { get; set; }

    [JsonIgnore]
    public string Group
    {
        get
        {
            // Checks the file system on every read, so a folder that no longer exists is
            // classified by its extension, usually as "Other".
            if (Directory.Exists(Path))
            {
                return "Folders";
            }

            // Lower-casing lets "Report.PDF" match ".pdf" and land in Documents; a path with no
            // extension gives "" and falls to "Other".
            var extension = System.IO.Path.GetExtension(Path).ToLowerInvariant();
            return extension switch
            {
                ".exe" or ".lnk" or ".url" or ".msi" or ".msix" or ".appx" => "Apps",
                ".png" or ".jpg" or ".gif" or ".bmp" or ".svg" or ".jpeg" or ".webp" or ".heic" => "Images",
                ".doc" or ".pdf" or ".ppt" or ".txt" or ".rtf" or ".odt" or ".xls" or ".csv" or ".docx" or ".xlsx" or ".pptx" => "Documents",
                ".mp3" or ".mp4" or ".wav" or ".m4a" or ".mov" or ".mkv" or ".avi" or ".flac" or ".webm" => "Media",
                ".zip" or ".7z" or ".rar" or ".tar" or ".gz" => "Archives",
                _ => "Other",
            };
        }
    }

    /// <summary>
    /// The ??= caches only a non-null result, so a path whose artwork failed to load is tried again
    /// on the next read.
    /// </summary>
    [JsonIgnore]
    public ImageSource Icon => _icon ??= LoadIcon(Path);

    private static ImageSource? LoadIcon(string path)
    {
        var imagePreview = LoadImagePreview(path);
        if (imagePreview is not null)
        {
            return imagePreview;
        }

        const uint SHGFI_ICON = 0x000000100;
        const uint SHGFI_LARGEICON = 0x000000000;
        const uint SIIGBF_BIGGERSIZEOK = 0x00000001;
        const uint SIIGBF_ICONONLY = 0x00000004;
        const uint SIIGBF_SCALEUP = 0x00000100;
        var extension = System.IO.Path.GetExtension(path).ToLowerInvariant();
        // Folders, executables, shortcuts and URL files ask for the type icon only instead of a
        // content thumbnail.
        bool typeOnly = Directory.Exists(path) || extension is ".exe" or ".lnk" or ".url";
        // BIGGERSIZEOK lets the shell return a larger image than requested, and SCALEUP lets it
        // enlarge a smaller one.
        var flags = SIIGBF_BIGGERSIZEOK | SIIGBF_SCALEUP | (typeOnly ? SIIGBF_ICONONLY : 0);

        IShellItemImageFactory? imageFactory = null;
        var bitmapHandle = IntPtr.Zero;
        try
        {
            var factoryIid = typeof(IShellItemImageFactory).GUID;
            // With PreserveSig false, a failing HRESULT throws, and the catch falls through to
            // SHGetFileInfo.
            SHCreateItemFromParsingName(path, IntPtr.Zero, ref factoryIid, out imageFactory);
            // Requests 160 by 160 pixels; only a zero HRESULT with a real handle counts as
            // success.
            if (imageFactory.GetImage(new NativeSize { Width = 160, Height = 160 }, flags, out bitmapHandle) == 0
                && bitmapHandle != IntPtr.Zero)
            {
                return NormalizeArtwork(Imaging.CreateBitmapSourceFromHBitmap(
                    bitmapHandle,
                    IntPtr.Zero,
                    Int32Rect.Empty,
                    BitmapSizeOptions.FromEmptyOptions()));
            }
        }
        catch
        {
            // Fall back to the shell icon below.
        }
        finally
        {
            // This finally also runs after the return above, once the bitmap source has been built
            // from the handle, so the GDI bitmap is freed on every path.
            if (bitmapHandle != IntPtr.Zero)
            {
                DeleteObject(bitmapHandle);
            }

            if (imageFactory is not null && Marshal.IsComObject(imageFactory))
            {
                Marshal.ReleaseComObject(imageFactory);
            }
        }

        var fileInfo = new ShellFileInfo();
        try
        {
            var result = SHGetFileInfo(path, 0, out fileInfo,
                (uint)Marshal.SizeOf<ShellFileInfo>(), SHGFI_ICON | SHGFI_LARGEICON);
            // A zero return or a missing icon handle means the shell has nothing for this path, so
            // the caller gets null.
            if (result == IntPtr.Zero || fileInfo.IconHandle == IntPtr.Zero)
            {
                return null;
            }

            return NormalizeArtwork(Imaging.CreateBitmapSourceFromHIcon(
                fileInfo.IconHandle,
                Int32Rect.Empty,
                BitmapSizeOptions.FromEmptyOptions()));
        }
        catch
        {
            return null;
        }
        finally
        {
            if (fileInfo.IconHandle != IntPtr.Zero)
            {
                DestroyIcon(fileInfo.IconHandle);
            }
        }
    }

    private static ImageSource? LoadImagePreview(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        var extension = System.IO.Path.GetExtension(path).ToLowerInvariant();
        // Only these raster formats are decoded directly; everything else, and any path that is
        // not an existing file, goes to the shell.
        if (extension is not (".png" or ".jpg" or ".gif" or ".bmp" or ".tif" or ".jpeg" or ".tiff"))
        {
            return null;
        }

        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the whole file during EndInit so the file is not held open, and
            // IgnoreImageCache rereads it instead of reusing a cached copy.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            // Setting only the width keeps the aspect ratio: a 4000 by 3000 photo decodes to 192
            // by 144.
            bitmap.DecodePixelWidth = 192;
            bitmap.UriSource = new Uri(path, UriKind.Absolute);
            bitmap.EndInit();
            return NormalizeArtwork(bitmap);
        }
        catch
        {
            return null;
        }
    }

    private static BitmapSource NormalizeArtwork(BitmapSource source)
    {
        try
        {
            // Converting to Bgra32 puts alpha in byte 3 of every 4-byte pixel, which the scan
            // below relies on; pixels with alpha of 10 or less count as transparent.
            var converted = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
            var width = converted.PixelWidth;
            var height = converted.PixelHeight;
            if (width <= 1 || height <= 1)
            {
                source.Freeze();
                return source;
            }

            var stride = width * 4;
            var pixels = new byte[stride * height];
            converted.CopyPixels(pixels, stride, 0);
            // Bounds start inverted so that, if no pixel is visible, right stays below left and
            // the check further down returns the source.
            var left = width;
            var top = height;
            var right = -1;
            var bottom = -1;
            for (var y = 0; y < height; y++)
            {
                var row = y * stride;
                for (var x = 0; x < width; x++)
                {
                    if (pixels[row + x * 4 + 3] <= 10)
                    {
                        continue;
                    }

                    left = Math.Min(left, x);
                    top = Math.Min(top, y);
                    right = Math.Max(right, x);
                    bottom = Math.Max(bottom, y);
                }
            }

            if (right < left || bottom < top)
            {
                source.Freeze();
                return source;
            }

            var contentWidth = right - left + 1;
            var contentHeight = bottom - top + 1;
            // The margin is 6% of the larger content side, at least 2 pixels: content 100 by 80
            // gives 6, content 20 by 20 gives 2. Clamping keeps the rectangle inside the image, so
            // fully opaque art crops to its own size.
            var margin = Math.Max(2, (int)Math.Round(Math.Max(contentWidth, contentHeight) * 0.06));
            left = Math.Max(0, left - margin);
            top = Math.Max(0, top - margin);
            right = Math.Min(width - 1, right + margin);
            bottom = Math.Min(height - 1, bottom + margin);
            var cropped = new CroppedBitmap(converted, new Int32Rect(left, top, right - left + 1, bottom - top + 1));
            // Freezing makes the bitmap immutable and usable from other threads; the fallback
            // paths freeze the source instead.
            cropped.Freeze();
            return cropped;
        }
        catch
        {
            source.Freeze();
            return source;
        }
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
    private static extern void SHCreateItemFromParsingName(
        string path,
        IntPtr bindContext,
        ref Guid interfaceId,
        [MarshalAs(UnmanagedType.Interface)] out IShellItemImageFactory imageFactory);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr objectHandle);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SHGetFileInfo(
        string path,
        uint fileAttributes,
        out ShellFileInfo fileInfo,
        uint fileInfoSize,
        uint flags);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DestroyIcon(IntPtr iconHandle);

    /// <summary>
    /// The GUID must match the shell interface, because typeof(IShellItemImageFactory).GUID is
    /// passed as the requested interface id.
    /// </summary>
    [ComImport]
    [Guid("BCC18B79-BA16-442F-80C4-8A59C30C463B")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItemImageFactory
    {
        [PreserveSig]
        int GetImage(NativeSize size, uint flags, out IntPtr bitmapHandle);
    }

    private struct NativeSize
    {
        public int Width;
        public int Height;
    }

    /// <summary>
    /// Unicode sequential layout with fixed 260 and 80 character buffers gives Marshal.SizeOf the
    /// size passed to SHGetFileInfo.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ShellFileInfo
    {
        public IntPtr IconHandle;
        public int IconIndex;
        public uint Attributes;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string DisplayName;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
        public string TypeName;
    }
}
