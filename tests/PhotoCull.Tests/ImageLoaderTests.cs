/*
 * Tests for RAW preview extraction. Fake RAW files are byte arrays with synthetic JPEG blocks at
 * chosen offsets, and the tests check which bytes GetRawPreviewFile writes to its cache file.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace PhotoCull.Tests
{
    public class ImageLoaderTests
    {
        /// <summary>
        /// Builds a fake JPEG of the given length: FF D8 FF start bytes and FF D9 end bytes around
        /// 0x11 filler.
        /// </summary>
        static byte[] Jpeg(int length)
        {
            var data = Enumerable.Repeat((byte)0x11, length).ToArray();
            data[0] = 0xFF; data[1] = 0xD8; data[2] = 0xFF;
            data[length - 2] = 0xFF; data[length - 1] = 0xD9;
            return data;
        }

        // RAW 预览：取 RAW 里最大的一段内嵌 JPEG，缓存到 %LocalAppData%\PhotoCull\rawpreviews
        [Fact]
        public void RawPreviewIsTheLargestEmbeddedJpeg()
        {
            using (var t = new TempFolder())
            {
                byte[] small = Jpeg(5000);
                byte[] large = Jpeg(20000);
                string raw = t.File("A.CR2", new byte[300].Concat(small).Concat(new byte[100]).Concat(large).Concat(new byte[50]).ToArray());

                string preview = ImageLoader.GetRawPreviewFile(raw);

                // The cache lands under Home/data because TempFolder points XDG_DATA_HOME there.
                Assert.StartsWith(Path.Combine(TempFolder.Home, "data", "PhotoCull", "rawpreviews"), preview);
                Assert.Equal(large, File.ReadAllBytes(preview));
                Assert.Equal(preview, ImageLoader.GetCachedRawPreviewFile(raw));

                // 预览 JPEG 的 EXIF 里带着缩略图（RAF、RW2）：取整张预览，不在缩略图的结束标记处截断
                byte[] outer = Jpeg(20000);
                // The inner block's end marker sits at offsets 5098–5099, well before the outer
                // one at 19998–19999, yet the expected result is all 20000 outer bytes.
                Array.Copy(Jpeg(5000), 0, outer, 100, 5000);
                string nested = t.File("D.RAF", new byte[300].Concat(outer).Concat(new byte[50]).ToArray());
                Assert.Equal(outer, File.ReadAllBytes(ImageLoader.GetRawPreviewFile(nested)));
            }
        }

        // 前 6 MB 里没有 JPEG 时从文件尾部找；整份文件都没有时返回 null
        [Fact]
        public void RawPreviewIsFoundInTheTailOrIsNull()
        {
            using (var t = new TempFolder())
            {
                byte[] jpeg = Jpeg(8000);
                // Seven MB of zeros push the only JPEG past the 6 MB head scan, so only the tail
                // search can find it.
                string tail = t.File("B.NEF", new byte[7 * 1024 * 1024].Concat(jpeg).ToArray());
                string none = t.File("C.NEF", new byte[10000]);

                Assert.Equal(jpeg, File.ReadAllBytes(ImageLoader.GetRawPreviewFile(tail)));
                Assert.Null(ImageLoader.GetRawPreviewFile(none));
            }
        }
    }
}
