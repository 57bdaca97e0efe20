using System.Runtime.InteropServices;
using Diktiergeraet.Windows.Native;
using static Diktiergeraet.Windows.Native.NativeMethods;

namespace Diktiergeraet.Windows.Insertion;

/// <summary>
/// A full copy of the clipboard contents — every format, so that restoring it
/// is invisible to the user. Captured just before the dictation text is
/// offered and put back once the target has read it.
///
/// Every byte is a private copy owned by this object (including metafile
/// handles, which live in kernel memory and must be recreated rather than
/// reopened), so the snapshot stays valid after the clipboard moves on.
///
/// A clipboard holding owner-display or owner-bound formats is not captured:
/// they refer to the window that owns the clipboard and carry no data.
/// </summary>
internal sealed class ClipboardBackup
{
    /// <summary>
    /// Standard Win32 format IDs that need special handling below: the handle-based formats get
    /// their own copy path, and the DIB formats count as bitmap data.
    /// </summary>
    private const uint CF_BITMAP = 2;
    private const uint CF_METAFILEPICT = 3;
    private const uint CF_DIB = 8;
    private const uint CF_PALETTE = 9;
    private const uint CF_ENHMETAFILE = 14;
    private const uint CF_DIBV5 = 17;

    /// <summary>
    /// 0x80 to 0x8E are the owner-display formats; 0x200 to 0x3FF span the private and GDI-object
    /// ranges. Any of these aborts the capture.
    /// </summary>
    private const uint CF_OWNERDISPLAY = 0x80;
    private const uint CF_DSPENHMETAFILE = 0x8E;
    private const uint CF_PRIVATEFIRST = 0x200;
    private const uint CF_GDIOBJLAST = 0x3FF;

    private const uint IMAGE_BITMAP = 0;
    private const uint LR_CREATEDIBSECTION = 0x2000;

    /// <summary>A backup larger than this is not taken (no restore, no insert).</summary>
    private const long MaxBytes = 128L * 1024 * 1024;

    /// <summary>Enumerating huge bitmap images can be slow; the whole capture
    /// is bounded by wall-clock time instead of per-format heuristics.</summary>
    private static readonly TimeSpan MaxDuration = TimeSpan.FromSeconds(2);

    /// <summary>METAFILEPICT header before the embedded metafile bits.</summary>
    private const int PictureHeader = 12;

    /// <summary>
    /// CF_BITMAP is stored with an empty array; its data is the handle in _bitmap.
    /// </summary>
    private readonly List<(uint Format, byte[] Data)> _formats;
    /// <summary>
    /// Owned here until SetClipboardData accepts it or Clear deletes it. Zero means neither is
    /// pending.
    /// </summary>
    private nint _bitmap;

    private ClipboardBackup(List<(uint, byte[])> formats, nint bitmap)
    {
        _formats = formats;
        _bitmap = bitmap;
    }

    public int FormatCount => _formats.Count;

    /// <summary>
    /// Copies the current clipboard, every format, into memory.
    /// Returns null when not every format could be copied — a partial backup
    /// would restore a broken clipboard, which is worse than none at all.
    /// </summary>
    public static ClipboardBackup? TryCapture(nint owner)
    {
        // Fails while another window holds the clipboard open; nothing is captured then.
        if (!ClipboardAccess.Open(owner))
            return null;

        // Declared outside the try so the finally can delete a copied bitmap when the capture is
        // abandoned.
        nint bitmap = 0;
        var completed = false;
        try
        {
            var formats = new List<(uint, byte[])>();
            var watch = System.Diagnostics.Stopwatch.StartNew();
            long total = 0;
            var found = 0;
            var restorable = false; // a bitmap format was captured
            var palette = false;    // a color palette accompanies bitmaps
            uint format = 0;
            while ((format = EnumClipboardFormats(format)) != 0)
            {
                found++;
                // A single such format abandons the whole capture, because it could not be
                // restored.
                if (IsOwnerBound(format))
                    return null;

                byte[] data;
                switch (format)
                {
                    case CF_PALETTE:
                        palette = true;
                        continue; // travels with the bitmap, which restores the same data
                    case CF_BITMAP:
                        bitmap = CopyBitmap(out var bitmapBytes);
                        if (bitmap == 0)
                            return null;
                        // The bitmap's pixel bytes count toward MaxBytes; the empty placeholder
                        // below adds nothing.
                        total += bitmapBytes;
                        data = [];
                        break;
                    case CF_METAFILEPICT:
                        if ((data = CopyPicture()) is null)
                            return null;
                        break;
                    case CF_ENHMETAFILE:
                        if ((data = CopyVector()) is null)
                            return null;
                        break;
                    default:
                        // A format that cannot be read as a memory block is dropped instead of
                        // aborting the capture. That covers no data, zero size, too large, or not
                        // lockable.
                        if ((data = CopyMemory(format)) is null)
                            continue;
                        break;
                }

                total += data.Length;
                // Checked after every format, bitmap included. MaxBytes is 134,217,728 bytes, so a
                // 100 MiB DIB plus a 30 MiB text format already aborts.
                if (total > MaxBytes || watch.Elapsed > MaxDuration)
                    return null;

                // Any of the three bitmap formats keeps a palette seen before or after it.
                restorable |= format is CF_BITMAP or CF_DIB or CF_DIBV5;
                formats.Add((format, data));
            }

            // A clipboard that only renders on demand, or only holds a palette,
            // cannot be faithfully captured: restoring would lose data or leave
            // behind only the palette of what was copied.
            if (found > 0 && formats.Count == 0 || (palette && !restorable))
                return null;

            // From here on the bitmap handle belongs to the backup, so the finally must not delete
            // it.
            completed = true;
            return new ClipboardBackup(formats, bitmap);
        }
        finally
        {
            // Runs on every return after a successful Open, including the early null returns.
            CloseClipboard();

            if (!completed && bitmap != 0)
                DeleteObject(bitmap);
        }
    }

    private static byte[]? CopyMemory(uint format)
    {
        // A delayed-rendering owner may be asked to render here; 0 means this format has no data.
        var handle = GetClipboardData(format);
        var size = handle == 0 ? 0 : GlobalSize(handle);
        // This also keeps the int cast below in range, since MaxBytes is far below int.MaxValue.
        if (size == 0 || size > MaxBytes)
            return null;

        // Handles that are not global memory blocks fail to lock, so their format is skipped.
        var pointer = GlobalLock(handle);
        if (pointer == 0)
            return null;

        try
        {
            var data = new byte[(int)size];
            Marshal.Copy(pointer, data, 0, data.Length);
            return data;
        }
        finally
        {
            GlobalUnlock(handle);
        }
    }

    /// <summary>
    /// CF_BITMAP holds a GDI handle, not bits in a memory block. The copy is
    /// the whole deal: pixel data, palette and bit layout that DIB data does
    /// not always preserve. CF_DIB formats are captured as ordinary memory.
    /// </summary>
    private static nint CopyBitmap(out long bytes)
    {
        bytes = 0;
        var handle = GetClipboardData(CF_BITMAP);
        if (handle == 0 || GetObject(handle, Marshal.SizeOf<BITMAP>(), out var bitmap) == 0)
            return 0;

        // Height is negative for top-down bitmaps. At 1920 × 1080 and 32 bits this is 7,680 ×
        // 1,080 = 8,294,400 bytes; the long cast keeps the product from overflowing.
        bytes = (long)bitmap.bmWidthBytes * Math.Abs(bitmap.bmHeight);
        if (bytes > MaxBytes)
            return 0;

        // A bitmap with a bits pointer is a DIB section and is copied as one. Zero width and
        // height keep the original size.
        var flags = bitmap.bmBits != 0 ? LR_CREATEDIBSECTION : 0;
        return CopyImage(handle, IMAGE_BITMAP, 0, 0, flags);
    }

    /// <summary>The enhanced metafile is serialized to memory rather than
    /// copied: SetClipboardData needs its own handle to the same (owned)
    /// file, and the original owner may still be using the clipboard.</summary>
    private static byte[]? CopyVector()
    {
        var handle = GetClipboardData(CF_ENHMETAFILE);
        // The first call, with no buffer, returns the required size.
        var bytes = handle == 0 ? 0 : GetEnhMetaFileBits(handle, 0, null);
        if (bytes == 0 || bytes > MaxBytes)
            return null;

        var data = new byte[bytes];
        // A read of a different size makes this format abort the capture.
        return GetEnhMetaFileBits(handle, bytes, data) == bytes ? data : null;
    }

    private static byte[]? CopyPicture()
    {
        var handle = GetClipboardData(CF_METAFILEPICT);
        var pointer = handle == 0 ? 0 : GlobalLock(handle);
        if (pointer == 0)
            return null;

        try
        {
            // hMF stays owned by the clipboard; only its bits are copied out.
            var picture = Marshal.PtrToStructure<METAFILEPICT>(pointer);
            var bytes = GetMetaFileBitsEx(picture.hMF, 0, null);
            if (bytes == 0 || bytes > MaxBytes)
                return null;

            var metafile = new byte[bytes];

            if (GetMetaFileBitsEx(picture.hMF, bytes, metafile) != bytes)
                return null;

            // Layout: mm, xExt and yExt as Int32 at offsets 0, 4 and 8, then the metafile bits. A
            // 500-byte metafile gives 512 bytes. Every span has room, so each write succeeds.
            var data = new byte[PictureHeader + metafile.Length];
            BitConverter.TryWriteBytes(data.AsSpan(0), picture.mm);
            BitConverter.TryWriteBytes(data.AsSpan(4), picture.xExt);
            BitConverter.TryWriteBytes(data.AsSpan(8), picture.yExt);
            metafile.CopyTo(data, PictureHeader);
            return data;
        }
        finally
        {
            GlobalUnlock(handle);
        }
    }

    /// <summary>
    /// Puts the captured contents back and marks them as excluded from
    /// clipboard monitors. When this window no longer owns the clipboard,
    /// nothing is replaced and the capture is simply dropped.
    /// </summary>
    public bool Restore(nint owner)
    {
        if (!ClipboardAccess.Open(owner))
            return false;

        try
        {
            // Another program replaced the offer since; its contents are left alone.
            if (GetClipboardOwner() != owner)
                return true;

            // Emptying makes this window the owner again and discards the unread offer.
            EmptyClipboard();
            var excluded = false;
            // Formats go back in the order they were enumerated, which keeps their original order
            // on the clipboard.
            foreach (var (format, data) in _formats)
            {
                switch (format)
                {
                    // Only the first Restore can hand over the bitmap. If SetClipboardData fails,
                    // the handle stays owned here and Clear deletes it.
                    case CF_BITMAP when _bitmap != 0:
                        // The handle belongs to the clipboard once set.
                        if (SetClipboardData(format, _bitmap) != 0)
                            _bitmap = 0;
                        break;
                    case CF_ENHMETAFILE:
                        RestoreVector(data);
                        break;
                    case CF_METAFILEPICT:
                        RestorePicture(data);
                        break;
                    default:
                        ClipboardAccess.SetBytes(format, data);
                        // A captured exclusion marker is restored as it was and not added a second
                        // time.
                        excluded |= format == ClipboardAccess.ExcludeFromMonitors;
                        break;
                    // Reached only when _bitmap is zero, because the case above takes every live
                    // handle.
                    case CF_BITMAP: // the bitmap is gone
                        break;
                }
            }

            // Formats exist, but none opts out: opt out explicitly.
            if (_formats.Count > 0 && !excluded)
                ClipboardAccess.SetBytes(ClipboardAccess.ExcludeFromMonitors, [0, 0, 0, 0]);

            return true;
        }
        finally
        {
            CloseClipboard();
        }
    }

    private static void RestoreVector(byte[] data)
    {
        // The new metafile handle belongs to the clipboard once accepted; otherwise it is deleted
        // here.
        var handle = SetEnhMetaFileBits((uint)data.Length, data);
        if (handle != 0 && SetClipboardData(CF_ENHMETAFILE, handle) == 0)
            DeleteEnhMetaFile(handle);
    }

    private static void RestorePicture(byte[] data)
    {
        // The data always comes from CopyPicture, so it holds at least the 12-byte header.
        var size = data.Length - PictureHeader;
        var metafile = SetMetaFileBitsEx((uint)size, data.AsSpan(PictureHeader).ToArray());
        if (metafile == 0)
            return;

        var picture = new METAFILEPICT
        {
            mm = BitConverter.ToInt32(data, 0),
            xExt = BitConverter.ToInt32(data, 4),
            yExt = BitConverter.ToInt32(data, 8),
            hMF = metafile,
        };

        // The clipboard takes METAFILEPICT as a movable global block holding the struct.
        var handle = GlobalAlloc(GMEM_MOVEABLE, (nuint)Marshal.SizeOf<METAFILEPICT>());
        var pointer = handle == 0 ? 0 : GlobalLock(handle);
        if (pointer != 0)
        {
            Marshal.StructureToPtr(picture, pointer, false);
            GlobalUnlock(handle);

            // On success the clipboard owns both the block and the metafile; every other path
            // frees them below.
            if (SetClipboardData(CF_METAFILEPICT, handle) != 0)
                return;
        }

        if (handle != 0)
            GlobalFree(handle);

        DeleteMetaFile(metafile);
    }

    /// <summary>Drops native resources that are not handed to the clipboard.</summary>
    public void Clear()
    {
        // Overwrites the copied contents of the user's clipboard before releasing them.
        foreach (var (_, data) in _formats)
            Array.Clear(data);

        _formats.Clear();
        // Non-zero only if the bitmap was never handed to the clipboard.
        if (_bitmap != 0)
        {
            DeleteObject(_bitmap);
            _bitmap = 0;
        }
    }

    /// <summary>
    /// Owner-display and owner-bound formats carry no meaningful data: they
    /// refer back to the clipboard's owner window and cannot be restored.
    /// </summary>
    private static bool IsOwnerBound(uint format) =>
        format is >= CF_OWNERDISPLAY and <= CF_DSPENHMETAFILE or >= CF_PRIVATEFIRST and <= CF_GDIOBJLAST;
}
