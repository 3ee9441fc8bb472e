/*
 * Renders a read-only SharePoint editor panel with fixed product credit text and links, plus the
 * text of SytaRen.licenseInfo when it is not empty. The panel has no input fields, so nothing is
 * loaded into it or saved from it.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using System.Xml.Serialization;

namespace EvtaRen
{
	public class MyEditor : EditorPart
	{

		protected override void RenderContents(HtmlTextWriter writer)
		{
			writer.Write("Currency Rates Web Part<br>&nbsp;&copy; 2022 <a href='http://www.vendor.example/sharepoint' title='Example Vendor Sharepoint Homepage'>EXAMPLE VENDOR LTD</a>");
			writer.Write("<br><span style='color:gray'>Version 2.0.5</span>");
			writer.Write("&nbsp;<a href='http://www.vendor.example/apps/page.asp?Q=5744' target=_blank>(Details..)</a>");
			// The license line is added only when licenseInfo holds text.
			if ( SytaRen.licenseInfo!="")
			{
				writer.Write("<br/>&nbsp;<font color=green>"+SytaRen.licenseInfo+"</font>");
			}
		}

		public override void SyncChanges()
		{
		}

		public override bool ApplyChanges()
		{
			// Returning true tells the web part framework that applying succeeded, even though no
			// property is changed.
			return true;
		}

	}
}
