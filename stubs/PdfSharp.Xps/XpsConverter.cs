// Stand-in for the PdfSharp.Xps renderer (outside code no registry here serves): reads the fixed
// pages of an XPS package and hands them on to PDFsharp, one PDF page per fixed page, with the
// text of each Glyphs element drawn at its origin. Paths, images and fonts other than the
// system's are not rendered.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Xml.Linq;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace PdfSharp.Xps
{
	public static class XpsConverter
	{
		// XPS measures in 1/96 inch, PDF in points.
		private const double PointsPerUnit = 72.0 / 96.0;

		static XpsConverter()
		{
			GlobalFontSettings.UseWindowsFontsUnderWindows = true;
		}

		public static void ConvertXpsToPdf(XpsModel.XpsDocument xpsDocument, string pdfFilename)
		{
			using (var pdf = new PdfDocument())
			{
				foreach (var fixedPage in xpsDocument.Pages)
				{
					var page = pdf.AddPage();
					page.Width = XUnit.FromPoint(fixedPage.Width * PointsPerUnit);
					page.Height = XUnit.FromPoint(fixedPage.Height * PointsPerUnit);
					using (var graphics = XGraphics.FromPdfPage(page))
					{
						foreach (var glyphs in fixedPage.Glyphs.Where(g => g.EmSize > 0 && !string.IsNullOrEmpty(g.Text)))
						{
							var font = new XFont("Arial", glyphs.EmSize * PointsPerUnit);
							graphics.DrawString(glyphs.Text, font, XBrushes.Black, glyphs.X * PointsPerUnit, glyphs.Y * PointsPerUnit);
						}
					}
				}
				pdf.Save(pdfFilename);
			}
		}
	}
}

namespace PdfSharp.Xps.XpsModel
{
	public sealed class XpsGlyphs
	{
		public double X;
		public double Y;
		public double EmSize;
		public string Text;
	}

	public sealed class XpsFixedPage
	{
		public double Width;
		public double Height;
		public List<XpsGlyphs> Glyphs = new List<XpsGlyphs>();
	}

	public sealed class XpsDocument
	{
		private const string FixedDocumentContentType = "application/vnd.ms-package.xps-fixeddocument+xml";

		public List<XpsFixedPage> Pages { get; } = new List<XpsFixedPage>();

		/// <summary>
		/// Reads the pages of the package's first fixed document, in order.
		/// </summary>
		public static XpsDocument Open(ZipPackage package)
		{
			var document = new XpsDocument();
			var fixedDocument = package.GetParts().First(p => p.ContentType == FixedDocumentContentType);
			foreach (var pageContent in Load(fixedDocument).Descendants().Where(e => e.Name.LocalName == "PageContent"))
			{
				var pageUri = PackUriHelper.ResolvePartUri(fixedDocument.Uri, new Uri((string)pageContent.Attribute("Source"), UriKind.Relative));
				var fixedPage = Load(package.GetPart(pageUri));
				var page = new XpsFixedPage { Width = Number(fixedPage, "Width", 816), Height = Number(fixedPage, "Height", 1056) };
				AddGlyphs(fixedPage, new[] { 1.0, 0, 0, 1, 0, 0 }, page.Glyphs);
				document.Pages.Add(page);
			}
			return document;
		}

		private static XElement Load(PackagePart part)
		{
			using (var stream = part.GetStream(FileMode.Open, FileAccess.Read))
			{
				return XElement.Load(stream);
			}
		}

		/// <summary>
		/// Walks the element tree, carrying each RenderTransform matrix down to the Glyphs inside.
		/// </summary>
		private static void AddGlyphs(XElement element, double[] matrix, List<XpsGlyphs> glyphs)
		{
			var transform = (string)element.Attribute("RenderTransform");
			if (transform != null && !transform.StartsWith("{", StringComparison.Ordinal))
			{
				var m = transform.Split(',').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
				matrix = new[]
				{
					m[0] * matrix[0] + m[1] * matrix[2], m[0] * matrix[1] + m[1] * matrix[3],
					m[2] * matrix[0] + m[3] * matrix[2], m[2] * matrix[1] + m[3] * matrix[3],
					m[4] * matrix[0] + m[5] * matrix[2] + matrix[4], m[4] * matrix[1] + m[5] * matrix[3] + matrix[5]
				};
			}
			if (element.Name.LocalName == "Glyphs")
			{
				var x = Number(element, "OriginX", 0);
				var y = Number(element, "OriginY", 0);
				glyphs.Add(new XpsGlyphs
				{
					X = x * matrix[0] + y * matrix[2] + matrix[4],
					Y = x * matrix[1] + y * matrix[3] + matrix[5],
					EmSize = Number(element, "FontRenderingEmSize", 0) * Math.Sqrt(Math.Abs(matrix[0] * matrix[3] - matrix[1] * matrix[2])),
					Text = (string)element.Attribute("UnicodeString")
				});
			}
			foreach (var child in element.Elements())
			{
				AddGlyphs(child, matrix, glyphs);
			}
		}

		private static double Number(XElement element, string attribute, double fallback)
		{
			var value = (string)element.Attribute(attribute);
			return value == null ? fallback : double.Parse(value, CultureInfo.InvariantCulture);
		}
	}
}
