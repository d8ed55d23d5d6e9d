/*
 * Loads photos as WPF bitmaps turned upright. Orientation comes from EXIF metadata, a TIFF scan of
 * RAW bytes, or a per-path manual rotation applied on top. RAW files are shown through a JPEG
 * preview: the largest embedded JPEG is pulled from the RAW and cached on disk under a name hashed
 * from the file's path, size and write time. Three static locks guard shared state: Gate for both
 * orientation caches, RawGate for preview extraction, and ManualGate for manual rotations. Each
 * returned bitmap is frozen so any thread can use it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PhotoCull
{
    public static class ImageLoader
    {
        /// <summary>
        /// Empties the manual rotation table under its lock, so later loads show every file with
        /// only its metadata orientation.
        /// </summary>
        public static void ClearManualRotations()
        {
            lock (ManualGate)
            {
                ManualRotations.Clear();
            }
        }

        /// <summary>
        /// Normalises the angle into 0..359. Any value that is not a multiple of 90 becomes 0,
        /// which removes the entry. Null or empty paths are ignored.
        /// </summary>
        public static void SetManualRotation(string path, int degrees)
        {
            if (string.IsNullOrEmpty(path)) return;
            degrees %= 360;
            // C# % keeps the sign of the dividend. So -90 stays -90 after the modulo and becomes
            // 270 here, while 450 becomes 90.
            if (degrees < 0) degrees += 360;
            switch (degrees)
            {
                case 0: case 90: case 180: case 270: break;
                // An angle such as 45 falls through to 0 and clears any earlier rotation for the
                // path.
                default: degrees = 0; break;
            }
            lock (ManualGate)
            {
                // Zero is stored as "no entry", so GetManualRotation's default of 0 and an
                // explicit 0 behave the same.
                if (degrees == 0)
                    ManualRotations.Remove(path);
                else
                    ManualRotations[path] = degrees;
            }
        }

        /// <summary>Clockwise manual rotation in degrees: 0, 90, 180 or 270.</summary>
        public static int GetManualRotation(string path)
        {
            if (string.IsNullOrEmpty(path)) return 0;
            lock (ManualGate)
            {
                int value;
                return ManualRotations.TryGetValue(path, out value) ? value : 0;
            }
        }

        /// <summary>
        /// Guards both OrientationCache and RawOrientationCache. Lookups and stores each take it
        /// briefly, and file reads happen outside it.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Holds results from the WIC metadata reader, keyed case-insensitively by the decoded
        /// file's path. Misses are cached too (Found false, Value 1), so a file without a tag is
        /// read only once.
        /// </summary>
        private static readonly Dictionary<string, OrientationInfo> OrientationCache =
            new Dictionary<string, OrientationInfo>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds results from the TIFF byte scan of RAW files. GetRawPreviewFile can fill it ahead
        /// of time through CacheRawOrientation.
        /// </summary>
        private static readonly Dictionary<string, OrientationInfo> RawOrientationCache =
            new Dictionary<string, OrientationInfo>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Serialises RAW preview extraction, so two callers cannot extract and write the same
        /// cache file at once.
        /// </summary>
        private static readonly object RawGate = new object();
        private static readonly object ManualGate = new object();
        /// <summary>
        /// Maps a path, case-insensitively, to a clockwise angle of 90, 180 or 270. Paths without
        /// an entry mean 0.
        /// </summary>
        private static readonly Dictionary<string, int> ManualRotations =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Found tells a missing tag apart from a real tag value. Value defaults to 1, the upright
        /// orientation.
        /// </summary>
        private class OrientationInfo
        {
            public int Value;
            public bool Found;
        }

        /// <summary>
        /// Returns the JPEG thumbnail embedded in the EXIF (APP1) segment of a JPEG, or null.
        /// Used for instant placeholders. RAW files are skipped.
        /// </summary>
        public static BitmapSource TryGetEmbeddedThumbnail(string path, int decodeWidth)
        {
            if (String.IsNullOrEmpty(path)) return null;
            if (PhotoLibrary.IsRaw(path)) return null;
            try
            {
                long length;
                // Only the first 256 KB are read, so an EXIF thumbnail further into the file is
                // not found.
                byte[] data = ReadPrefix(path, 256 * 1024, out length);
                byte[] jpeg = FindExifThumbnail(data);
                if (jpeg == null || jpeg.Length < 1024) return null;
                // Anything under 1 KB is treated as a corrupt blob.
                var bmp = new BitmapImage();
                using (var ms = new MemoryStream(jpeg))
                {
                    bmp.BeginInit();
                    bmp.StreamSource = ms;
                    // OnLoad decodes everything during EndInit. That is required here because the
                    // MemoryStream is disposed when the using block ends.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                    if (decodeWidth > 0) bmp.DecodePixelWidth = decodeWidth;
                    bmp.EndInit();
                }
                bmp.Freeze();
                // Decoded images under 40 pixels on a side are treated as unusable and rejected.
                if (bmp.PixelWidth < 40 || bmp.PixelHeight < 40) return null;
                // Apply the file's own orientation tag to the embedded thumbnail.
                bool found;
                int o = GetOrientation(path, out found);
                // The metadata orientation is applied first and the manual rotation second, the
                // same order Load uses, so placeholder and full image match.
                return ApplyManualRotation(ApplyOrientation(bmp, found ? o : 1), path);
            }
            catch (Exception ex)
            {
                // Every failure is logged and turned into null, so callers can simply fall back to
                // a full load.
                AppLog.Error("exif-thumb:" + path, ex);
                return null;
            }
        }

        // Reads the 0xFF 0xE1 "Exif" APP1 segment of a JPEG and returns its embedded
        // thumbnail JPEG stream if present.
        private static byte[] FindExifThumbnail(byte[] data)
        {
            if (data == null || data.Length < 4) return null;
            // Every JPEG starts with the SOI marker pair. Any other start means the data is not a
            // JPEG.
            if (data[0] != 0xFF || data[1] != 0xD8) return null; // JPEG SOI
            int p = 2;
            while (p + 4 <= data.Length)
            {
                // Marker segments
                if (data[p] != 0xFF) return null;
                byte marker = data[p + 1];
                // These markers have no length field, so only the two marker bytes are skipped.
                if (marker == 0xD8 || marker == 0x01 || (marker >= 0xD0 && marker <= 0xD7))
                {
                    p += 2; // standalone markers
                    continue;
                }
                // Past the start of scan the bytes are entropy-coded data with no segment
                // structure, so the walk stops there.
                if (marker == 0xD9 || marker == 0xDA) return null; // EOI / SOS
                // The big-endian length counts its own two bytes but not the marker. Bytes 0x00
                // 0x10 give 16, so the next marker sits at p + 2 + 16.
                int len = (data[p + 2] << 8) | data[p + 3];
                if (len < 2) return null;
                int segEnd = p + 2 + len;
                // Clamped so that a segment running past the bytes read is still searched as far
                // as they go.
                if (segEnd > data.Length) segEnd = data.Length;

                // APP1 Exif
                if (marker == 0xE1 && len > 10 && data[p + 4] == 0x45 && data[p + 5] == 0x78 &&
                    data[p + 6] == 0x69 && data[p + 7] == 0x66)
                {
                    // The search starts at the identifier bytes, so the SOI of a thumbnail inside
                    // the segment is within range.
                    byte[] found = FindLargestJpegInRange(data, p + 4, segEnd);
                    if (found != null) return found;
                }

                // Segments that are not Exif, or Exif segments without a thumbnail, are skipped
                // whole.
                p = segEnd;
            }
            return null;
        }

        /// <summary>
        /// Looks for SOI followed by 0xFF within [start, end). Each start is paired with the first
        /// EOI after it, and the longest such span is copied out.
        /// </summary>
        private static byte[] FindLargestJpegInRange(byte[] data, int start, int end)
        {
            if (end > data.Length) end = data.Length;
            int bestStart = -1;
            int bestLen = 0;
            int p = start;
            while (p + 3 < end)
            {
                if (data[p] == 0xFF && data[p + 1] == 0xD8 && data[p + 2] == 0xFF)
                {
                    int stop = -1;
                    // Takes the first EOI with no nesting count, unlike FindLargestJpeg.
                    for (int k = p + 3; k + 1 < end; k++)
                    {
                        if (data[k] == 0xFF && data[k + 1] == 0xD9) { stop = k; break; }
                    }
                    if (stop > 0)
                    {
                        int len = (stop + 2) - p;
                        if (len > bestLen) { bestLen = len; bestStart = p; }
                        // Scanning resumes after the matched EOI, so starts inside an accepted
                        // span are not tried.
                        p = stop + 2;
                        continue;
                    }
                }
                p++;
            }
            // bestLen < 4 can only come from no match at all, since a matched span holds at least
            // SOI, one byte and EOI.
            if (bestStart < 0 || bestLen < 4) return null;
            byte[] result = new byte[bestLen];
            Buffer.BlockCopy(data, bestStart, result, 0, bestLen);
            return result;
        }

        /// <summary>
        /// Decodes a photo and turns it upright. RAW files go through their cached JPEG preview
        /// when one can be made. Decode errors are not caught here and reach the caller.
        /// </summary>
        public static BitmapSource Load(string path, int decodeWidth)
        {
            if (String.IsNullOrEmpty(path)) return null;
            bool isRaw = PhotoLibrary.IsRaw(path);
            string loadPath = path;
            if (isRaw)
            {
                var preview = GetRawPreviewFile(path);
                // If extraction fails, loadPath stays the RAW path and WIC must decode the RAW
                // itself.
                if (!String.IsNullOrEmpty(preview)) loadPath = preview;
            }
            var src = Decode(loadPath, decodeWidth);
            int orientation = 1;
            if (isRaw)
            {
                bool previewFound;
                // Read from whichever file is decoded: the preview JPEG or, without one, the RAW
                // itself.
                int previewOrientation = GetOrientation(loadPath, out previewFound);
                bool rawFound;
                int rawOrientation = GetRawOrientation(path, out rawFound);
                // True only when a preview file is being decoded instead of the RAW.
                bool rawPreview = !String.Equals(loadPath, path, StringComparison.OrdinalIgnoreCase);
                if (rawPreview)
                {
                    orientation = ChooseRawOrientation(previewFound, previewOrientation,
                        rawFound, rawOrientation, src.PixelWidth, src.PixelHeight);
                }
                else
                {
                    // When the RAW is decoded directly, its WIC metadata is preferred over the
                    // byte scan, and upright is the last resort.
                    orientation = previewFound ? previewOrientation : rawFound ? rawOrientation : 1;
                }
            }
            else
            {
                bool found;
                orientation = GetOrientation(path, out found);
            }
            // Metadata orientation first, then manual rotation, so a manual 90 turns the
            // already-upright image.
            var applied = ApplyOrientation(src, orientation);
            applied = ApplyManualRotation(applied, path);
            return applied;
        }

        // Picks the orientation for an extracted RAW preview. A non-default tag on the preview
        // itself wins; otherwise the RAW's own tag is used, with a quarter-turn tag (5..8) only
        // applied when the rendered preview is wider than tall. A manual rotation
        // (ApplyManualRotation) is applied on top afterwards.
        private static int ChooseRawOrientation(bool previewFound, int previewOrientation,
            bool rawFound, int rawOrientation, int width, int height)
        {
            // Tracing the branches: a preview tag of 3 returns 3. With no preview tag, a RAW tag
            // of 6 on a 6000x4000 preview returns 6, but on 4000x6000 it returns 1. A RAW tag of 3
            // is returned only when the preview has no tag.
            if (previewFound && previewOrientation != 1) return previewOrientation;
            if (rawFound)
            {
                // A quarter-turn tag on a preview that is already portrait needs no rotation.
                if (rawOrientation >= 5 && rawOrientation <= 8) return width > height ? rawOrientation : 1;
                // Without a preview tag the RAW tag is the only orientation source.
                if (!previewFound) return rawOrientation;
            }
            // Reached with a preview tag of 1, or with neither tag. For example, preview tag 1
            // with RAW tag 3 gives 1.
            if (!previewFound) return 1;
            return previewOrientation;
        }

        /// <summary>
        /// Decodes a file fully into memory and freezes it. Errors from opening or decoding are
        /// thrown to the caller.
        /// </summary>
        private static BitmapSource Decode(string path, int decodeWidth)
        {
            var bmp = new BitmapImage();
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                bmp.BeginInit();
                bmp.StreamSource = fs;
                // OnLoad is needed because the FileStream is closed as soon as EndInit returns.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                // The width limit applies before orientation. For a quarter-turn image it
                // therefore caps what ends up as the displayed height.
                if (decodeWidth > 0) bmp.DecodePixelWidth = decodeWidth;
                bmp.EndInit();
            }
            // Freezing makes the bitmap read-only, so WPF lets other threads use it.
            bmp.Freeze();
            return bmp;
        }

        /// <summary>
        /// Returns the source unchanged for 1 or any value outside 2..8.
        /// </summary>
        private static BitmapSource ApplyOrientation(BitmapSource source, int orientation)
        {
            var t = OrientationTransform(orientation);
            if (t == null) return source;
            var tb = new TransformedBitmap(source, t);
            tb.Freeze();
            return tb;
        }

        private static BitmapSource ApplyManualRotation(BitmapSource source, string path)
        {
            int degrees = GetManualRotation(path);
            if (degrees == 0) return source;
            // WPF rotation angles are clockwise, which matches the stored manual angle.
            var rotated = new TransformedBitmap(source, new RotateTransform(degrees));
            rotated.Freeze();
            return rotated;
        }

        /// <summary>
        /// Public form for callers that only need the value. A file with no tag still gives 1.
        /// </summary>
        public static int GetOrientation(string path)
        {
            bool unused;
            return GetOrientation(path, out unused);
        }

        /// <summary>
        /// Returns the cached result when present. Otherwise it opens the file through WIC, reads
        /// only the first frame's metadata, and caches whatever it finds, including a miss.
        /// </summary>
        private static int GetOrientation(string path, out bool found)
        {
            found = false;
            OrientationInfo cached;
            lock (Gate)
            {
                if (OrientationCache.TryGetValue(path, out cached))
                {
                    found = cached.Found;
                    return cached.Value;
                }
            }
            int value = 1;
            bool foundValue = false;
            try
            {
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    var decoder = BitmapDecoder.Create(fs, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.None);
                    if (decoder.Frames.Count > 0)
                    {
                        var meta = decoder.Frames[0].Metadata as BitmapMetadata;
                        if (meta != null)
                        {
                            // Tag 274 is the EXIF Orientation tag in the APP1 IFD. The JPEG form
                            // of the path is tried first.
                            object orientation = meta.GetQuery("/app1/ifd/{ushort=274}");
                            if (orientation != null)
                            {
                                value = Convert.ToInt32(orientation);
                                foundValue = true;
                            }
                            else
                            {
                                // The photo-property name covers formats whose metadata is not
                                // laid out as JPEG APP1.
                                object legacy = meta.GetQuery("System.Photo.Orientation");
                                if (legacy != null)
                                {
                                    value = Convert.ToInt32(legacy);
                                    foundValue = true;
                                }
                            }
                        }
                    }
                }
            }
            catch { }
            // Any failure to open or parse lands here as value 1, not found, and is cached, so the
            // file is not retried.
            var info = new OrientationInfo { Value = value, Found = foundValue };
            lock (Gate) { OrientationCache[path] = info; }
            found = foundValue;
            return value;
        }

        /// <summary>
        /// Same caching pattern as GetOrientation, but the value comes from scanning raw bytes for
        /// a TIFF structure rather than from WIC.
        /// </summary>
        private static int GetRawOrientation(string rawPath, out bool found)
        {
            found = false;
            OrientationInfo cached;
            lock (Gate)
            {
                if (RawOrientationCache.TryGetValue(rawPath, out cached))
                {
                    found = cached.Found;
                    return cached.Value;
                }
            }
            int value = 1;
            bool foundValue = false;
            try
            {
                long length;
                // Up to 8 MB is scanned, which is more than the 6 MB GetRawPreviewFile reads.
                byte[] data = ReadPrefix(rawPath, 8 * 1024 * 1024, out length);
                value = ParseRawOrientationFromData(data, out foundValue);
            }
            catch { }
            var info = new OrientationInfo { Value = value, Found = foundValue };
            lock (Gate) { RawOrientationCache[rawPath] = info; }
            found = foundValue;
            return value;
        }

        // Reads the last `count` bytes of a file. Used when a RAW's preview JPEG is not
        // within the prefix already read - see GetRawPreviewFile().
        private static byte[] ReadTail(string path, int count)
        {
            // A zero or negative count yields an empty array without opening the file.
            if (count <= 0) return new byte[0];
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // Clamped so the seek from the end cannot go before the start of the file.
                if (count > fs.Length) count = (int)fs.Length;
                fs.Seek(-count, SeekOrigin.End);
                byte[] data = new byte[count];
                int read = 0;
                while (read < count)
                {
                    int n = fs.Read(data, read, count - read);
                    if (n <= 0) break;
                    read += n;
                }
                // Trimmed if the file shrank while being read, so callers never see unfilled zero
                // bytes.
                if (read < count) Array.Resize(ref data, read);
                return data;
            }
        }

        // Reads at most `maxBytes` from the start of the file, so metadata can be searched
        // without loading the whole RAW into memory.
        private static byte[] ReadPrefix(string path, int maxBytes, out long fileLength)
        {
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                fileLength = fs.Length;
                // The int cast is safe because the minimum is at most maxBytes.
                int count = (int)Math.Min(maxBytes, fileLength);
                byte[] data = new byte[count];
                int read = 0;
                while (read < count)
                {
                    int n = fs.Read(data, read, count - read);
                    if (n <= 0) break;
                    read += n;
                }
                if (read < count) Array.Resize(ref data, read);
                return data;
            }
        }

        /// <summary>
        /// Tries every byte offset that begins a TIFF byte-order header and returns the first
        /// orientation tag found. A header inside an embedded JPEG's EXIF block can supply the
        /// value as well.
        /// </summary>
        private static int ParseRawOrientationFromData(byte[] data, out bool found)
        {
            found = false;
            if (data == null) return 1;
            // i + 8 ensures the 4-byte header and the 4-byte IFD offset both fit.
            for (int i = 0; i + 8 <= data.Length; i++)
            {
                bool little;
                if (data[i] == 0x49 && data[i + 1] == 0x49 && data[i + 2] == 0x2A && data[i + 3] == 0x00)
                    little = true;
                else if (data[i] == 0x4D && data[i + 1] == 0x4D && data[i + 2] == 0x00 && data[i + 3] == 0x2A)
                    little = false;
                else
                    continue;
                // A header without the tag is passed over and the scan moves on to later offsets.
                int value = ParseTiffOrientation(data, i, little, out found);
                if (found) return value;
            }
            return 1;
        }

        /// <summary>
        /// Stores a scanned orientation so a later GetRawOrientation for the same RAW hits the
        /// cache instead of reading 8 MB.
        /// </summary>
        private static void CacheRawOrientation(string path, int value, bool found)
        {
            var info = new OrientationInfo { Value = value, Found = found };
            lock (Gate) { RawOrientationCache[path] = info; }
        }

        /// <summary>
        /// Reads only the first IFD of the TIFF block at start, with offsets relative to that
        /// header. A tag present with a type other than SHORT counts as found with value 1.
        /// </summary>
        private static int ParseTiffOrientation(byte[] data, int start, bool little, out bool found)
        {
            found = false;
            try
            {
                if (start + 8 > data.Length) return 1;
                long ifdOffset = ReadU32(data, start + 4, little);
                // For a header at 100 with IFD offset 8, the directory is at 108, and entry i is
                // at 110 + 12 * i.
                long dir = start + ifdOffset;
                if (dir < 0 || dir + 2 > data.Length) return 1;
                int count = ReadU16(data, (int)dir, little);
                for (int i = 0; i < count; i++)
                {
                    long entry = dir + 2 + i * 12;
                    if (entry + 12 > data.Length) break;
                    int tag = ReadU16(data, (int)entry, little);
                    if (tag == 0x0112)
                    {
                        int type = ReadU16(data, (int)entry + 2, little);
                        long cnt = ReadU32(data, (int)entry + 4, little);
                        // Type 3 is a 16-bit SHORT, stored inline in the first two bytes of the
                        // value field at entry + 8.
                        if (type != 3 || cnt < 1) { found = true; return 1; }
                        found = true;
                        return ReadU16(data, (int)entry + 8, little);
                    }
                }
            }
            catch { }
            return 1;
        }

        private static int ReadU16(byte[] data, int offset, bool little)
        {
            // Out-of-range reads return 0 instead of throwing. A bad IFD pointer therefore yields
            // count 0 and an empty loop.
            if (offset < 0 || offset + 2 > data.Length) return 0;
            return little ? data[offset] | (data[offset + 1] << 8) : (data[offset] << 8) | data[offset + 1];
        }

        /// <summary>
        /// Returns long so that offsets of 2^31 or more stay positive. The bounds check on dir then
        /// rejects them.
        /// </summary>
        private static long ReadU32(byte[] data, int offset, bool little)
        {
            if (offset < 0 || offset + 4 > data.Length) return 0;
            return little
                ? data[offset] | ((long)data[offset + 1] << 8) | ((long)data[offset + 2] << 16) | ((long)data[offset + 3] << 24)
                : ((long)data[offset] << 24) | ((long)data[offset + 1] << 16) | ((long)data[offset + 2] << 8) | data[offset + 3];
        }

        /// <summary>
        /// Only looks up an existing preview and never extracts one. The key must be built exactly
        /// as in GetRawPreviewFile, or the lookups miss.
        /// </summary>
        public static string GetCachedRawPreviewFile(string rawPath)
        {
            try
            {
                if (String.IsNullOrEmpty(rawPath)) return null;
                var fi = new FileInfo(rawPath);
                if (!fi.Exists) return null;
                // Size and write ticks are part of the key, so editing or replacing the RAW
                // produces a new cache name.
                string key = fi.FullName + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks;
                string cacheDir = RawPreviewDirectory;
                string cacheFile = Path.Combine(cacheDir, Hash(key) + ".jpg");
                return File.Exists(cacheFile) ? cacheFile : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns the path of a cached JPEG preview for a RAW, extracting it when missing: prefix
        /// first, then the tail, then the whole file. Any failure is logged and gives null.
        /// </summary>
        public static string GetRawPreviewFile(string rawPath)
        {
            try
            {
                var fi = new FileInfo(rawPath);
                if (!fi.Exists) return null;
                string key = fi.FullName + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks;
                string cacheDir = RawPreviewDirectory;
                Directory.CreateDirectory(cacheDir);
                string cacheFile = Path.Combine(cacheDir, Hash(key) + ".jpg");
                // Fast path without the lock. An empty file is not accepted as a finished preview.
                if (File.Exists(cacheFile) && new FileInfo(cacheFile).Length > 0) return cacheFile;

                lock (RawGate)
                {
                    // Checked again under the lock, because another thread may have written the
                    // preview while this one waited.
                    if (File.Exists(cacheFile) && new FileInfo(cacheFile).Length > 0) return cacheFile;
                    byte[] data;
                    long totalLength;
                    try { data = ReadPrefix(rawPath, 6 * 1024 * 1024, out totalLength); }
                    catch (Exception ex) { AppLog.Error("raw-read:" + rawPath, ex); return null; }
                    bool found;
                    int orientation = ParseRawOrientationFromData(data, out found);
                    // Caches the orientation found in the prefix, so Load's GetRawOrientation does
                    // not reread the file.
                    if (found) CacheRawOrientation(rawPath, orientation, true);
                    // The largest JPEG is taken as the full-size preview, not the smaller
                    // thumbnails.
                    byte[] jpeg = FindLargestJpeg(data);
                    // Some formats store the embedded JPEG near the end of the file, beyond
                    // the prefix, so check up to 12 MB of the tail before giving up.
                    if (jpeg == null && data.Length < totalLength)
                    {
                        try
                        {
                            // For a 30 MB file, the prefix covers the first 6 MB and the tail read
                            // covers the last 12 MB. For 10 MB, the tail is the 4 MB not yet read.
                            int tailBytes = (int)Math.Min(12L * 1024 * 1024, totalLength - data.Length);
                            byte[] tail = ReadTail(rawPath, tailBytes);
                            jpeg = FindLargestJpeg(tail);
                        }
                        catch (Exception te) { AppLog.Error("raw-read-tail:" + rawPath, te); }
                    }
                    // Last resort: read the whole file when neither the prefix nor the tail
                    // contained a preview JPEG.
                    if (jpeg == null && data.Length < totalLength)
                    {
                        try
                        {
                            // The whole file replaces the prefix, so both the JPEG search and the
                            // orientation scan below see every byte.
                            data = File.ReadAllBytes(rawPath);
                        }
                        catch (Exception ae) { AppLog.Error("raw-read-full:" + rawPath, ae); return null; }
                        jpeg = FindLargestJpeg(data);
                        // Rescanned only when the prefix had no tag, since an earlier result is
                        // already cached.
                        if (!found)
                        {
                            orientation = ParseRawOrientationFromData(data, out found);
                            if (found) CacheRawOrientation(rawPath, orientation, true);
                        }
                    }
                    // JPEGs under 4 KB are taken to be thumbnails, not a usable preview.
                    if (jpeg == null || jpeg.Length < 4096) return null;
                    try
                    {
                        // 先写临时文件再换名：锁外的检查不会读到写了一半的预览
                        string tempFile = cacheFile + ".tmp";
                        File.WriteAllBytes(tempFile, jpeg);
                        // File.Move fails if the target exists, so any earlier copy is removed
                        // first.
                        if (File.Exists(cacheFile)) File.Delete(cacheFile);
                        File.Move(tempFile, cacheFile);
                    }
                    catch (Exception we)
                    {
                        AppLog.Error("raw-preview-write:" + rawPath, we);
                        return null;
                    }
                }
                // Reached on a successful write. A cache hit returns earlier.
                return cacheFile;
            }
            catch (Exception ex)
            {
                AppLog.Error("raw-preview:" + rawPath, ex);
                return null;
            }
        }

        /// <summary>
        /// Per-user local application data folder. GetRawPreviewFile creates it before use.
        /// </summary>
        private static string RawPreviewDirectory
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PhotoCull", "rawpreviews"); }
        }

        /// <summary>
        /// Hex MD5 of the key, 32 lowercase characters, used only as a fixed-length file name.
        /// </summary>
        private static string Hash(string text)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                byte[] bytes = md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(text));
                var sb = new System.Text.StringBuilder(bytes.Length * 2);
                for (int i = 0; i < bytes.Length; i++) sb.Append(bytes[i].ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Like FindLargestJpegInRange but over the whole array, and it counts nested SOI/EOI pairs
        /// so an outer JPEG is not cut off at its thumbnail's EOI.
        /// </summary>
        private static byte[] FindLargestJpeg(byte[] data)
        {
            int bestStart = -1, bestLen = 0;
            int p = 0;
            while (p + 3 < data.Length)
            {
                if (data[p] == 0xFF && data[p + 1] == 0xD8 && data[p + 2] == 0xFF)
                {
                    int stop = -1;
                    // Previews whose EXIF carries a thumbnail (RAF, RW2) nest a second SOI/EOI pair.
                    int depth = 0;
                    for (int k = p + 3; k + 1 < data.Length; k++)
                    {
                        // For SOI, SOI, EOI, EOI, depth goes 0 to 1 and back to 0 at the inner
                        // EOI, so the outer EOI ends the span.
                        if (data[k] == 0xFF && data[k + 1] == 0xD8 && k + 2 < data.Length && data[k + 2] == 0xFF) depth++;
                        else if (data[k] == 0xFF && data[k + 1] == 0xD9) { if (depth == 0) { stop = k; break; } depth--; }
                    }
                    if (stop > 0)
                    {
                        int len = (stop + 2) - p;
                        if (len > bestLen) { bestLen = len; bestStart = p; }
                        p = stop + 2;
                        continue;
                    }
                }
                // A start with no matching EOI is abandoned, and the scan tries the next byte.
                p++;
            }
            if (bestStart < 0 || bestLen < 4) return null;
            byte[] result = new byte[bestLen];
            Buffer.BlockCopy(data, bestStart, result, 0, bestLen);
            return result;
        }

        /// <summary>
        /// Maps EXIF orientation 2..8 to the WPF transform that turns the stored pixels upright. 1
        /// and unknown values return null.
        /// </summary>
        private static Transform OrientationTransform(int orientation)
        {
            switch (orientation)
            {
                case 2: return new ScaleTransform(-1, 1);
                case 3: return new RotateTransform(180);
                case 4: return new ScaleTransform(1, -1);
                // Orientation 5 is a 90-degree turn plus a horizontal mirror. Orientation 7 is the
                // same with 270 degrees.
                case 5: return new TransformGroup { Children = { new RotateTransform(90), new ScaleTransform(-1, 1) } };
                case 6: return new RotateTransform(90);
                case 7: return new TransformGroup { Children = { new RotateTransform(270), new ScaleTransform(-1, 1) } };
                case 8: return new RotateTransform(270);
                default: return null;
            }
        }
    }
}
