// Stand-in for the Web Parts framework of the host (SharePoint / ASP.NET), whose Mono version is
// unfinished: only what EvtaRen and the stand-in page call. Personalization, kept by SharePoint in
// its content database, lives here in App_Data/<part ID>.txt, one Name=Value a line, invariant culture.
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace System.Web.UI.WebControls.WebParts
{
    public class WebPartManager : Control
    {
        public static WebPartManager GetCurrentWebPartManager(Page page)
        {
            return (WebPartManager)page.Items[typeof(WebPartManager)];
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            Page.Items[typeof(WebPartManager)] = this;
        }

        string StorePath(WebPart part)
        {
            return Page.Server.MapPath("~/App_Data/" + part.ID + ".txt");
        }

        internal void Apply(WebPart part)
        {
            if (!File.Exists(StorePath(part))) return;
            PropertyDescriptorCollection properties = TypeDescriptor.GetProperties(part);
            foreach (string line in File.ReadAllLines(StorePath(part)))
            {
                int eq = line.IndexOf('=');
                PropertyDescriptor p = eq > 0 ? properties[line.Substring(0, eq)] : null;
                if (p != null) p.SetValue(part, p.Converter.ConvertFromInvariantString(line.Substring(eq + 1)));
            }
        }

        internal void Save(WebPart part)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StorePath(part)));
            using (StreamWriter w = new StreamWriter(StorePath(part)))
                foreach (PropertyDescriptor p in TypeDescriptor.GetProperties(part, new Attribute[] { PersonalizableAttribute.Personalizable }))
                    w.WriteLine(p.Name + "=" + p.Converter.ConvertToInvariantString(p.GetValue(part)));
        }
    }

    public class WebPart : Panel
    {
        string title = "";

        [Personalizable]
        public string Title
        {
            get { return title; }
            set { title = value; }
        }

        public virtual EditorPartCollection CreateEditorParts()
        {
            return new EditorPartCollection(new ArrayList());
        }

        // Saved values are applied before the part pre-renders.
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            WebPartManager manager = WebPartManager.GetCurrentWebPartManager(Page);
            if (manager != null) manager.Apply(this);
        }

        protected void SetPersonalizationDirty()
        {
            // Writes the part's personalizable properties to its App_Data file straight away; in
            // ASP.NET this call only marks the part's personalization as changed, and the
            // framework does the saving later.
            WebPartManager.GetCurrentWebPartManager(Page).Save(this);
        }
    }

    public abstract class EditorPart : Panel
    {
        public abstract bool ApplyChanges();

        public abstract void SyncChanges();
    }

    public class EditorPartCollection : ReadOnlyCollectionBase
    {
        public EditorPartCollection(ICollection editorParts)
        {
            InnerList.AddRange(editorParts);
        }
    }
}
