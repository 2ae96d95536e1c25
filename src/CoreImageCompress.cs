/*
 * Recompresses an image file at a chosen quality and writes the result into a target folder under
 * a suffixed name. The public CompressionImage checks the source, makes sure the target folder
 * exists and builds the output path. It then calls the private overload, which decodes the file
 * and re-encodes it with the codec matching the source's own format and a single Quality
 * parameter, and returns the encoded bytes. Those bytes are decoded once more from memory, which
 * checks them, and written to the target path as they are.
 */
using System;
using System.Linq;
using System.Text;
using System.Drawing;
using System.Drawing.Imaging;

namespace MiriDor
{
    public class CoreImageCompress
    {
        /// <summary>
        /// 按指定图片质量压缩图片
        /// </summary>
        /// <param name="imagePath">图片路径</param>
        /// <param name="targetFolder">目标文件夹</param>
        /// <param name="quality">压缩比 0 到 100</param>
        /// <param name="fileSuffix">文件压缩后缀</param>
        public static bool CompressionImage( string imagePath, string targetFolder,
            long quality = 100, string fileSuffix = "compress" )
        {
            // Any exception is swallowed and reported as false, so callers get no reason for a
            // failure. This includes the FileNotFoundException thrown below and any I/O or GDI+
            // error.
            try
            {
                if( !System.IO.File.Exists( imagePath ) )
                {
                    throw new System.IO.FileNotFoundException();
                }

                if( !System.IO.Directory.Exists( targetFolder ) )
                {
                    System.IO.Directory.CreateDirectory( targetFolder );
                }

                System.IO.FileInfo fileInfo = new System.IO.FileInfo( imagePath );
                string fileName = System.IO.Path.GetFileNameWithoutExtension( fileInfo.Name );
                // Example: "C:\a\photo.jpg" with targetFolder "out" and the default suffix gives
                // "out\photo_compress.jpg", keeping the original extension.
                string targetPath = System.IO.Path.Combine( targetFolder ?? "", fileName + "_" + fileSuffix + fileInfo.Extension );
                Byte[] bytes = CompressionImage( imagePath, quality );

                // The compressed bytes are decoded again from memory and then written to targetPath
                // unchanged, so the file keeps the requested quality.
                using( System.IO.MemoryStream ms = new System.IO.MemoryStream( bytes ) )
                {
                    using( Image result = Image.FromStream( ms ) )
                    {
                        System.IO.File.WriteAllBytes( targetPath, bytes );
                        result.Dispose();
                    }
                    ms.Close();
                    ms.Dispose();
                }

                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// 根据压缩比压缩图片
        /// </summary>
        /// <param name="imagePath">图片路径</param>
        /// <param name="quality">压缩比</param>
        /// <returns></returns>
        private static byte[] CompressionImage( string imagePath, long quality )
        {
            // The file stream stays open while result is in use, because an Image loaded from a
            // stream needs that stream for its lifetime.
            using( System.IO.FileStream infoImage = new System.IO.FileStream( imagePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read ) )
            {
                using( Image result = Image.FromStream( infoImage ) )
                {
                    // Encoding works from this Bitmap copy of the decoded pixels rather than from
                    // the image still tied to the file stream.
                    using( Bitmap bitmap = new Bitmap( result ) )
                    {

                        // The codec follows the source's RawFormat, so a JPEG is re-encoded as
                        // JPEG. If nothing matches, codecInfo is null and Save throws, which the
                        // public overload turns into false.
                        ImageCodecInfo codecInfo = GetEncoder( result.RawFormat );
                        System.Drawing.Imaging.Encoder encoder = System.Drawing.Imaging.Encoder.Quality;
                        EncoderParameters encoderParameters = new EncoderParameters( 1 );
                        // The long overload is used, so the quality value reaches the encoder as a
                        // 64-bit number.
                        EncoderParameter encoderParameter = new EncoderParameter( encoder, quality );
                        encoderParameters.Param[ 0 ] = encoderParameter;


                        using( var stream = new System.IO.MemoryStream() )
                        {
                            bitmap.Save( stream, codecInfo, encoderParameters );

                            encoderParameters.Dispose();
                            encoderParameter.Dispose();

                            return stream.ToArray();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 查找相对应的 ImageCodecInfo
        /// </summary>
        /// <param name="format">图片格式</param>
        /// <returns></returns>
        private static ImageCodecInfo GetEncoder( ImageFormat format )
        {
            // Codecs are matched by FormatID against the format's Guid, and FirstOrDefault yields
            // null when there is no match.
            ImageCodecInfo[] codecs = ImageCodecInfo.GetImageDecoders();

            return codecs.FirstOrDefault( codec => codec.FormatID == format.Guid );
        }
    }
}
