using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Zenvorix.Helpers;

/// <summary>
/// Thumbnails of the shell icons (Explorer) for the startup entries: the bytes
/// are read once and cached; the ImageSource is rebuilt per call from the
/// bytes (an ImageSource belongs to the UI thread).
/// </summary>
public static class IconCache
{
    /// <summary>
    /// Key holds size and path, so the same file at two sizes is cached twice; never evicted, and
    /// not locked, so callers are expected on one thread.
    /// </summary>
    private static readonly Dictionary<string, byte[]> Cache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Icon of a file or a folder (identified by its path). Null if none is found.</summary>
    public static async Task<ImageSource?> GetAsync(string? path, uint size = 32)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        // Example key: "32|C:\App\tool.exe"; path case is ignored by the comparer.
        var key = size + "|" + path;
        if (!Cache.TryGetValue(key, out var bytes))
        {
            bytes = await ReadThumbnailAsync(path, size);
            // Storing null means a failed lookup is not retried for the life of the process.
            Cache[key] = bytes!; // Cached even if null ("none found").
        }

        // A new ImageSource per call, since a cached one could not be shared across threads.
        return bytes is null ? null : await ToImageAsync(bytes);
    }

    private static async Task<byte[]?> ReadThumbnailAsync(string path, uint size)
    {
        try
        {
            // A file or a folder; any other path yields null.
            var isFile = File.Exists(path);
            if (!isFile && !Directory.Exists(path))
            {
                return null;
            }

            IStorageItemProperties item = isFile
                ? await StorageFile.GetFileFromPathAsync(path)
                : await StorageFolder.GetFolderFromPathAsync(path);
            using var thumbnail = await item.GetThumbnailAsync(
                Windows.Storage.FileProperties.ThumbnailMode.SingleItem,
                size,
                Windows.Storage.FileProperties.ThumbnailOptions.UseCurrentScale);
            // Size is 64-bit; the casts below assume the thumbnail fits in uint and an array.
            if (thumbnail is null || thumbnail.Size == 0)
            {
                return null;
            }

            var bytes = new byte[thumbnail.Size];
            using var reader = new DataReader(thumbnail.GetInputStreamAt(0));
            await reader.LoadAsync((uint)thumbnail.Size);
            reader.ReadBytes(bytes);
            return bytes;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                        or ArgumentException or COMException)
        {
            // File blocked or gone between enumeration and read: no icon.
            return null;
        }
    }

    private static async Task<ImageSource?> ToImageAsync(byte[] bytes)
    {
        try
        {
            using var stream = new InMemoryRandomAccessStream();
            // Writer disposed explicitly before the seek so its data is stored into the stream
            // first.
            var writer = new DataWriter(stream.GetOutputStreamAt(0));
            try
            {
                writer.WriteBytes(bytes);
                await writer.StoreAsync();
                await writer.FlushAsync();
            }
            finally
            {
                writer.Dispose();
            }

            // SetSourceAsync reads from the current position, so rewind after writing.
            stream.Seek(0);
            var image = new BitmapImage();
            await image.SetSourceAsync(stream);
            return image;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or COMException)
        {
            return null;
        }
    }
}
