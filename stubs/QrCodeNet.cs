// Stand-in for the QrCode.Net package (Gma.QrCodeNet.Encoding), which no registry here serves.
// Only the members DirectConnect calls; the encoding is handed on to the QRCoder package.
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using QRCoder;

namespace Gma.QrCodeNet.Encoding
{
    public enum ErrorCorrectionLevel { L, M, Q, H }

    public class QrCode
    {
        /// <summary>The modules without quiet zone, true for dark.</summary>
        public bool[,] Matrix { get; internal set; }
    }

    public class QrEncoder
    {
        private readonly ErrorCorrectionLevel _level;

        public QrEncoder(ErrorCorrectionLevel level)
        {
            _level = level;
        }

        public bool TryEncode(string content, out QrCode qrCode)
        {
            qrCode = new QrCode();
            QRCodeData data;
            try
            {
                data = new QRCodeGenerator().CreateQrCode(content, (QRCodeGenerator.ECCLevel)_level);
            }
            catch (System.Exception)
            {
                return false;
            }
            // QRCoder's matrix carries a quiet zone of four modules on each side.
            int size = data.ModuleMatrix.Count - 8;
            qrCode.Matrix = new bool[size, size];
            for (int row = 0; row < size; row++)
                for (int col = 0; col < size; col++)
                    qrCode.Matrix[row, col] = data.ModuleMatrix[row + 4][col + 4];
            return true;
        }
    }
}

namespace Gma.QrCodeNet.Encoding.Windows.Render
{
    /// <summary>
    /// Only Zero is defined here, so the renderer never draws a quiet zone; QrCode.Net's enum also
    /// offers wider zones.
    /// </summary>
    public enum QuietZoneModules { Zero = 0 }

    public class FixedCodeSize
    {
        public FixedCodeSize(int qrCodeWidth, QuietZoneModules quietZoneModules)
        {
            QrCodeWidth = qrCodeWidth;
            QuietZoneModules = quietZoneModules;
        }

        internal int QrCodeWidth { get; }
        internal QuietZoneModules QuietZoneModules { get; }
    }

    public class GraphicsRenderer
    {
        private readonly FixedCodeSize _size;
        private readonly Brush _darkBrush;
        private readonly Brush _lightBrush;

        public GraphicsRenderer(FixedCodeSize size, Brush darkBrush, Brush lightBrush)
        {
            _size = size;
            _darkBrush = darkBrush;
            _lightBrush = lightBrush;
        }

        /// <summary>Draws the code at the fixed width, the quiet zone included, and writes the image.</summary>
        public void WriteToStream(bool[,] matrix, ImageFormat imageFormat, Stream stream)
        {
            int width = _size.QrCodeWidth;
            int quiet = (int)_size.QuietZoneModules;
            int modules = matrix.GetLength(0) + 2 * quiet;
            using var bitmap = new Bitmap(width, width);
            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.FillRectangle(_lightBrush, 0, 0, width, width);
                for (int row = 0; row < matrix.GetLength(0); row++)
                    for (int col = 0; col < matrix.GetLength(1); col++)
                        if (matrix[row, col])
                        {
                            int x = (col + quiet) * width / modules, y = (row + quiet) * width / modules;
                            graphics.FillRectangle(_darkBrush, x, y,
                                (col + quiet + 1) * width / modules - x, (row + quiet + 1) * width / modules - y);
                        }
            }
            bitmap.Save(stream, imageFormat);
        }
    }
}
