// Stand-in for the MsHtmHstInterop and mshtml interop assemblies of the IE web browser control,
// which is COM and can't run here: only the shapes ReportBrowserForm uses.
using System;

namespace MsHtmHstInterop
{
	public interface IDocHostUIHandler
	{
		void ShowContextMenu( uint dwID, ref tagPOINT ppt, object pcmdtReserved, object pdispReserved );
		void GetHostInfo( ref _DOCHOSTUIINFO pInfo );
		void ShowUI( uint dwID, IOleInPlaceActiveObject pActiveObject, IOleCommandTarget pCommandTarget, IOleInPlaceFrame pFrame, IOleInPlaceUIWindow pDoc );
		void HideUI();
		void UpdateUI();
		void EnableModeless( int fEnable );
		void OnDocWindowActivate( int fActivate );
		void OnFrameWindowActivate( int fActivate );
		void ResizeBorder( ref tagRECT prcBorder, IOleInPlaceUIWindow pUIWindow, int fRameWindow );
		void TranslateAccelerator( ref tagMSG lpmsg, ref Guid pguidCmdGroup, uint nCmdID );
		void GetOptionKeyPath( out string pchKey, uint dw );
		void GetDropTarget( IDropTarget pDropTarget, out IDropTarget ppDropTarget );
		void GetExternal( out object ppDispatch );
		void TranslateUrl( uint dwTranslate, string pchURLIn, out string ppchURLOut );
		void FilterDataObject( IDataObject pDO, out IDataObject ppDORet );
	}

	public interface ICustomDoc
	{
		void SetUIHandler( IDocHostUIHandler pUIHandler );
	}

	public interface IDataObject { }
	public interface IOleInPlaceActiveObject { }
	public interface IOleCommandTarget { }
	public interface IOleInPlaceFrame { }
	public interface IOleInPlaceUIWindow { }
	public interface IDropTarget { }

	public struct tagPOINT
	{
		public int x;
		public int y;
	}

	public struct tagRECT
	{
		public int left;
		public int top;
		public int right;
		public int bottom;
	}

	/// <summary>
	/// Only hwnd and message are here; the Win32 MSG also carries wParam, lParam, time and pt.
	/// </summary>
	public struct tagMSG
	{
		public IntPtr hwnd;
		public uint message;
	}

	public struct _DOCHOSTUIINFO
	{
		public uint cbSize;
		public uint dwFlags;
		public uint dwDoubleClick;
	}
}

namespace mshtml
{
	public interface IHTMLElement { }

	public interface IHTMLElement2
	{
		int scrollTop { get; set; }
		int scrollLeft { get; set; }
	}

	public interface IHTMLDocument2
	{
		IHTMLElement body { get; }
	}
}
