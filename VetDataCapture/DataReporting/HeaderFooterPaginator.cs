/*
 * Wraps the flow document's own paginator and shrinks its page height by the header and footer
 * bands, so that each body page fits between them. Each output page is built from three visuals:
 * the header model laid out at the top, the body shifted down by the header height, and a new
 * footer model at the bottom. Page numbers count on from the given first number. One header
 * instance is renumbered for every page.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using VetDataCapture.Properties;

namespace VetDataCapture.DataReporting
{
	/// <summary>
	/// Pages a flow document with a header above and a footer below each page. Header and footer
	/// are drawn by the DataTemplates for their types in the application's resources.
	/// </summary>
	internal class HeaderFooterPaginator<THeader, TFooter> : DocumentPaginator
		where THeader : PageNumberModel
		where TFooter : FooterViewModel, new()
	{
		private const double _headerHeight = 110;
		private const double _footerHeight = 30;

		private readonly int _firstPageNumber;
		private readonly THeader _header;
		private readonly DocumentPaginator _paginator;
		private readonly Size _pageSize;

		public HeaderFooterPaginator(int firstPageNumber, FlowDocument document, THeader header)
		{
			_firstPageNumber = firstPageNumber;
			_header = header;
			_pageSize = new Size(document.PageWidth, document.PageHeight);
			_paginator = ((IDocumentPaginatorSource)document).DocumentPaginator;
			// This must be set before any page count is computed; for example, a page 1056 high
			// leaves 1056 − 110 − 30 = 916 for the body.
			_paginator.PageSize = new Size(_pageSize.Width, _pageSize.Height - _headerHeight - _footerHeight);
		}

		public override bool IsPageCountValid => _paginator.IsPageCountValid;

		public override int PageCount => _paginator.PageCount;

		public override Size PageSize
		{
			get => _pageSize;
			// Setting is ignored; the output size stays the document's width and height as read in
			// the constructor.
			set { }
		}

		public override IDocumentPaginatorSource Source => _paginator.Source;

		public override void ComputePageCount()
		{
			_paginator.ComputePageCount();
		}

		public override DocumentPage GetPage(int pageNumber)
		{
			if (!_paginator.IsPageCountValid)
			{
				_paginator.ComputePageCount();
			}

			var page = _paginator.GetPage(pageNumber);
			if (page == DocumentPage.Missing)
			{
				return page;
			}
			var number = _firstPageNumber + pageNumber;
			// This is set before Present lays out the header, so that its template shows this
			// page's number.
			_header.PageNumber = number;
			var footer = new TFooter
			{
				PageNumber = number,
				PageNumberText = string.Format(Resources.PageNumberOfTotal, number, _firstPageNumber + _paginator.PageCount - 1)
			};

			var body = new ContainerVisual { Transform = new TranslateTransform(0, _headerHeight) };
			body.Children.Add(page.Visual);

			var visual = new ContainerVisual();
			visual.Children.Add(Present(_header, 0, _headerHeight));
			visual.Children.Add(body);
			visual.Children.Add(Present(footer, _pageSize.Height - _footerHeight, _footerHeight));
			// The content box covers only the body band, leaving the header and footer bands out.
			return new DocumentPage(visual, _pageSize, new Rect(_pageSize), new Rect(0, _headerHeight, _pageSize.Width, _pageSize.Height - _headerHeight - _footerHeight));
		}

		/// <summary>
		/// Lays out the model's template in a band of the page.
		/// </summary>
		private Visual Present(object model, double top, double height)
		{
			var presenter = new ContentPresenter { Content = model };
			presenter.Measure(new Size(_pageSize.Width, height));
			presenter.Arrange(new Rect(0, top, _pageSize.Width, height));
			// The presenter is in no window, so its layout is forced here, before it becomes part
			// of the page visual.
			presenter.UpdateLayout();
			return presenter;
		}
	}
}
