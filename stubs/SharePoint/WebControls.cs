// Stand-in for SharePoint's web controls (Microsoft.SharePoint.WebControls), net48 only: each renders
// and posts back as the ASP.NET control it is built on.
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint.WebControls
{
    public class LayoutsPageBase : Page { }

    public class InputFormTextBox : TextBox { }

    public class InputFormCustomValidator : CustomValidator { }

    public class InputFormRegularExpressionValidator : RegularExpressionValidator { }

    public class EncodedLiteral : Literal
    {
        public EncodedLiteral() { Mode = LiteralMode.Encode; }
    }

    /// <summary>A section of an input form: its children are the controls declared inside it.</summary>
    [ParseChildren(false)]
    public class InputFormSection : UserControl { }

    /// <summary>Keeps the schedule given to it across postbacks and shows it.</summary>
    public class SchedulePicker : UserControl
    {
        public SPSchedule Schedule
        {
            get
            {
                string xml = ViewState["Schedule"] as string;
                return xml == null ? null : SPSchedule.FromXml(XElement.Parse(xml));
            }
            set { ViewState["Schedule"] = value == null ? null : value.ToXml().ToString(); }
        }

        protected override void Render(HtmlTextWriter writer)
        {
            writer.Write("<span id=\"" + ClientID + "\">" + HttpUtility.HtmlEncode(Schedule) + "</span>");
        }
    }
}
