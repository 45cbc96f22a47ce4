namespace BELRENO
{
    public partial class Default
    {
        protected global::System.Web.UI.WebControls.Panel Panel1;

        protected global::System.Web.UI.HtmlControls.HtmlForm form1;

        protected global::System.Web.UI.WebControls.Button btnRefresh;

        protected global::System.Web.UI.WebControls.TextBox dpMonthYear;

        protected global::System.Web.UI.WebControls.Panel Panel3;

        protected global::System.Web.UI.WebControls.Label lblNoData;

        protected global::System.Web.UI.WebControls.GridView dataMonthly;

        protected global::System.Web.UI.WebControls.Panel Panel4;

        protected global::System.Web.UI.WebControls.DropDownList cmbCustomers;
    }
}
