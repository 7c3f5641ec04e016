/*
 * A QR code over the Net.Codecrete.QrCodeGenerator package: the module grid the UI paints pixel by
 * pixel (Size, IsDark), and an inline SVG sized in millimetres for the printed counselling
 * handout, with its quiet zone.
 */
using System.Globalization;
using System.Text;
using Generator = Net.Codecrete.QrCodeGenerator;

namespace QuavaNex.Core
{
    /// <summary>
    /// One encoded QR code: a square of dark and light modules.
    /// </summary>
    public sealed class QrCode
    {
        private readonly Generator.QrCode code;

        private QrCode(Generator.QrCode code)
        {
            this.code = code;
        }

        /// <summary>
        /// Encodes the text (UTF-8) at low error correction, raised where the size allows, so a long
        /// handout still fits. version -1 takes the smallest that fits; 1 to 40 asks for that one.
        /// </summary>
        public static QrCode Encode(string text, int version = -1)
        {
            int min = version > 0 ? version : 1, max = version > 0 ? version : 40;
            return new QrCode(Generator.QrCode.EncodeTextAdvanced(text ?? "", Generator.QrCode.Ecc.Low, true, min, max,
                null, null, Generator.KanjiStrategy.Disabled, null));
        }

        /// <summary>Modules on each side, without a quiet zone.</summary>
        public int Size { get { return code.Size; } }

        /// <summary>Whether the module at column x, row y (from the top left) is dark.</summary>
        public bool IsDark(int x, int y)
        {
            return code.GetModule(x, y);
        }

        /// <summary>
        /// Inline SVG markup, sizeMm millimetres square, with quiet modules of light border on each
        /// side.
        /// </summary>
        public string ToSvg(int sizeMm, int quiet)
        {
            int n = Size + 2 * quiet;
            StringBuilder svg = new StringBuilder();
            svg.AppendFormat(CultureInfo.InvariantCulture,
                "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{0}mm\" height=\"{0}mm\" viewBox=\"0 0 {1} {1}\" shape-rendering=\"crispEdges\">"
                + "<rect width=\"{1}\" height=\"{1}\" fill=\"#fff\"/><path fill=\"#000\" d=\"", sizeMm, n);
            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++)
                {
                    if (IsDark(x, y)) svg.AppendFormat(CultureInfo.InvariantCulture, "M{0},{1}h1v1h-1z", x + quiet, y + quiet);
                }
            }
            return svg.Append("\"/></svg>").ToString();
        }
    }
}
